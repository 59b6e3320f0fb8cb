/*
 * Contract for a configured ADS device with both an AmsNetId and a string NetID, a port, a timeout
 * and a connection type, plus an object ID and change notification.
 */
using System.ComponentModel;
using TwinCAT.Ads;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    public interface IADSDevice : I_DBSrvObject, INotifyPropertyChanged
    {
        string Name { get; set; }
        AmsNetId DeviceNetID { get; set; }
        string NetID { get; set; }
        uint DevicePort { get; set; }
        int Timeout { get; set; }
        E_ConnectionType ConnectionType { get; set; }
        bool Temporary { get; set; }

        void Copy(IADSDevice adsDev);
    }
}
