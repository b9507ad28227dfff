/*
 * Declares the XML-RPC contract that the backup client calls on a device, plus the structs carried
 * over it. Apart from protoVersion and preparePairing, each call passes the client's guid. A
 * backup runs between beginBackup and endBackup, and a restore runs between beginRestore and
 * endRestore. Comments and medicine entries are read from a start index, so a caller can page
 * through them. Each result wrapper pairs a success flag with a data array.
 */
using System;
using CookComputing.XmlRpc;

namespace Med_Log_Backup {
    /// <summary>
    /// UseIntTag and UseStringTag make the proxy write explicit int and string type tags in its
    /// requests.
    /// </summary>
    [XmlRpcService(UseIntTag = true, UseStringTag=true)]
    public interface IMedLogBackupProto  {
        /// <summary>
        /// The strings in XmlRpcMethod are the names sent to the device and must match it exactly,
        /// including case and colons. The C# method names are not sent.
        /// </summary>
        [XmlRpcMethod("protoVersion")]
        int protoVersion();
        [XmlRpcMethod("preparePairing")]
        bool preparePairing();
        [XmlRpcMethod("pairWithMe:myUnique:")]
        bool pairWithme(int code, string guid);
        [XmlRpcMethod("areYouPairedWIthMe:")]
        bool areYouPaired(string guid);
        [XmlRpcMethod("beginBackup:")]
        bool beginBackup(string guid);
        [XmlRpcMethod("getUnits:")]
        UnitsStruct getUnits(string guid);
        [XmlRpcMethod("getComments:startAt:")]
        CommentsStruct getComments(string guid, int startindex);
        [XmlRpcMethod("getMedicines:")]
        MedicinesStruct getMedicines(string guid);
        [XmlRpcMethod("getMedicineData:medicine:startAt:")]
        MedDatasStruct getMedicineData(string guid, int medicine, int startindex);
        [XmlRpcMethod("endBackup:")]
        bool endBackup(string guid);
        [XmlRpcMethod("beginRestore:withMedicines:")]
        bool beginRestore(string guid, MedicineStruct[] medicines);
        [XmlRpcMethod("RestoreEntries:forMedicine:entries:")]
        bool restoreEntries(string guid, int medicine, MedDataStruct[] entries);
        [XmlRpcMethod("RestoreComments:comments:")]
        bool restoreComments(string guid, CommentStruct[] comments);
        [XmlRpcMethod("endRestore:")]
        bool endRestore(string guid);
    }
    public struct MedicinesStruct
    {
        public bool success;
        /// <summary>
        /// Unlike the other wrappers, data is untyped here. MainForm casts each element to
        /// XmlRpcStruct and converts its fields by key name.
        /// </summary>
        public object[] data;
    }
    public struct CommentsStruct
    {
        public bool success;
        public CommentStruct[] data;
    }
    public struct MedDatasStruct
    {
        public bool success;
        public MedDataStruct[] data;
    }
    public struct UnitsStruct
    {
        public bool success;
        public UnitStruct[] data;
    }

    /// <summary>
    /// Serializable is what lets BinaryFormatter write these structs into a backup file. Renaming a
    /// field changes the file layout.
    /// </summary>
    [Serializable]
    public struct MedicineStruct {
        public double defaultDosis;
        public string name;
        public bool inactive;
        public string comment;
        public string unit;
        public int numEntries;
    }
    [Serializable]
    public struct MedDataStruct {
        public DateTime date;
        public double amount;
        public int isregular;
    }
    [Serializable]
    public struct CommentStruct {
        public DateTime date;
        public string comment;
    }
    [Serializable]
    public struct UnitStruct {
        public string unitName;
        public int allowsFloatValues;
    }
}
