using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Med_Log_Backup
{
    /// <summary>
    /// This computer's identity for pairing, and the backup folder chosen for each device name.
    /// Kept with BinaryFormatter in the user's application-data folder.
    /// </summary>
    [Serializable]
    public class MyConfigurationData
    {
        static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Med Log Backup", "config.bin");
        static MyConfigurationData data;

        public string guid = Guid.NewGuid().ToString();
        public Dictionary<string, string> paths = new Dictionary<string, string>();

        /// <summary>
        /// Loaded on first use; a new guid is made only when there is no file yet.
        /// </summary>
        public static MyConfigurationData Data {
            get {
                if (data == null) {
                    if (File.Exists(file)) {
                        using (FileStream fs = new FileStream(file, FileMode.Open)) {
                            data = (MyConfigurationData)new BinaryFormatter().Deserialize(fs);
                        }
                    } else {
                        data = new MyConfigurationData();
                    }
                }
                return data;
            }
        }

        public void Store() {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (FileStream fs = new FileStream(file, FileMode.Create)) {
                new BinaryFormatter().Serialize(fs, this);
            }
        }
    }
}
