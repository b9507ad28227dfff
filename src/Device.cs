using CookComputing.XmlRpc;
using ZeroconfService;

namespace Med_Log_Backup
{
    /// <summary>
    /// A resolved phone. RemoteObj is also used from the backup and restore threads; the list
    /// shows the device by its service name.
    /// </summary>
    public class Device
    {
        public NetService Service;
        public IMedLogBackupProto RemoteObj;

        public Device(NetService service) {
            Service = service;
            RemoteObj = XmlRpcProxyGen.Create<IMedLogBackupProto>();
            ((IXmlRpcProxy)RemoteObj).Url = "http://" + service.HostName + ":" + service.Port + "/";
        }

        public bool isPaired {
            get {
                return RemoteObj.areYouPaired(MyConfigurationData.Data.guid);
            }
        }

        public override string ToString() {
            return Service.Name;
        }
    }
}
