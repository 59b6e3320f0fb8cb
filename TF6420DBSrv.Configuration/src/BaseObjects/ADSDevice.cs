using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TwinCAT.Ads;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// Class describes an ADS Device, incl. ADS environment
    /// </summary>
    public class ADSDevice : IADSDevice
    {
        /// <summary>
        /// ADS Device Name
        /// </summary>
        private String _Name = "";

        /// <summary>
        /// the device's ADS NetID
        /// </summary>
        private AmsNetId _DeviceNetID = new AmsNetId("127.0.0.1.1.1");

        /// <summary>
        /// the device's ADS NetID as string
        /// </summary>
        private String _NetID = String.Empty;

        /// <summary>
        /// the device's ADS port
        /// </summary>
        private UInt32 _DevicePort = 851;

        /// <summary>
        /// ADS timeouot in ms
        /// </summary>
        private Int32 _Timeout = 2000;

        /// <summary>
        /// connection type
        /// </summary>
        private E_ConnectionType _ConnType = E_ConnectionType.bySymbolName;

        /// <summary>
        /// ADS device ID
        /// </summary>
        private uint _ID;

        /// <summary>
        /// Temporary setting - temporary config entries can not be written to DB.
        /// </summary>
        private bool _Temporary;

        /// <summary>
        /// Gets/Sets the ADS device ID
        /// </summary>
        public uint ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        /// <summary>
        /// Gets/Sets the Device Name
        /// </summary>
        public String Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
                this.NotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets/Sets the server object as <see cref="AmsNetId">AmsNetID</see>
        /// </summary>
        public AmsNetId DeviceNetID
        {
            get
            {
                return _DeviceNetID;
            }
            set
            {
                _DeviceNetID = value;
                if (value != null)
                {
                    _NetID = value.ToString();
                }
                this.NotifyPropertyChanged("DeviceNetID");
            }
        }

        /// <summary>
        /// Gets/Sets the AmsNetID
        /// </summary>
        public String NetID
        {
            get { return _NetID; }
            set
            {
                _NetID = value;
                NotifyPropertyChanged("NetID");
                AmsNetId devId;
                if (AmsNetId.TryParse(_NetID, out devId))
                {
                    DeviceNetID = devId;
                }
            }
        }

        /// <summary>
        /// Gets/Sets the AMS port
        /// </summary>
        public UInt32 DevicePort
        {
            get
            {
                return _DevicePort;
            }
            set
            {
                _DevicePort = value;
                this.NotifyPropertyChanged("DevicePort");
            }
        }

        /// <summary>
        /// Gets/Sets the ADS timeout
        /// </summary>
        public Int32 Timeout
        {
            get
            {
                return _Timeout;
            }
            set
            {
                _Timeout = value;
                this.NotifyPropertyChanged("Timeout");
            }
        }

        /// <summary>
        /// Gets/Sets the connection type
        /// </summary>
        public E_ConnectionType ConnectionType
        {
            get
            {
                return _ConnType;
            }
            set
            {
                _ConnType = value;
                this.NotifyPropertyChanged("ConnectionType");
            }
        }

        /// <summary>
        /// Gets/Sets teh Temporary setting
        /// </summary>
        public bool Temporary
        {
            get { return _Temporary; }
            set { _Temporary = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the ADS Object type
        /// </summary>
        public E_DBSrvObjType Type
        {
            get { return E_DBSrvObjType.ADSDevice; }
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Create a new ADS client instance connected to the device's NetID and port.
        /// </summary>
        public AdsClient CreateTcClient()
        {
            AdsClientSettings settings = AdsClientSettings.Default;
            AdsClient client = new AdsClient(settings);
            client.Connect(this._DeviceNetID, (int)_DevicePort);
            client.Timeout = Timeout;
            return client;
        }

        /// <summary>
        /// String representation of the class with Name and ID
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} (\"ID={1}\")", Name, ID);
        }

        /// <summary>
        /// Copies the sources's public fields to a destination object
        /// </summary>
        public void Copy(IADSDevice adsDev)
        {
            if (adsDev != null)
            {
                adsDev.ConnectionType = ConnectionType;
                adsDev.DeviceNetID = DeviceNetID;
                adsDev.DevicePort = DevicePort;
                adsDev.ID = ID;
                adsDev.Name = Name;
                adsDev.Temporary = Temporary;
                adsDev.Timeout = Timeout;
            }
        }

        /// <summary>
        /// Determination of equality between two ADS devices.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && ((obj.GetType() == typeof(IADSDevice)) || (obj.GetType() == typeof(ADSDevice))))
            {
                IADSDevice adsDev = obj as IADSDevice;
                if (NetID != adsDev.NetID)
                    return false;
                if (DevicePort != adsDev.DevicePort)
                    return false;
                if (ConnectionType != adsDev.ConnectionType)
                    return false;
                if (Timeout != adsDev.Timeout)
                    return false;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Determination of equality between two ADS devices.
        /// </summary>
        public bool Equals(IADSDevice adsDev)
        {
            if (NetID != adsDev.NetID)
                return false;
            if (DevicePort != adsDev.DevicePort)
                return false;
            if (ConnectionType != adsDev.ConnectionType)
                return false;
            if (Timeout != adsDev.Timeout)
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement("ADSDevice");
            while (!reader.EOF)
            {
                if (reader.IsStartElement("ID"))
                {
                    ID = UInt32.Parse(reader.ReadElementString());
                }    

                else if (reader.IsStartElement("Name"))
                {
                    this.Name = reader.ReadElementString();
                }
                else if (reader.IsStartElement("NetID"))
                {
                    this.NetID = reader.ReadElementString();
                }
                else if (reader.IsStartElement("DevicePort"))
                {
                    this.DevicePort = UInt32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("Timeout"))
                {
                    this.Timeout = Int32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("ConnectionType"))
                {
                    this.ConnectionType = (E_ConnectionType)Enum.Parse(typeof(E_ConnectionType), reader.ReadElementString(), true);
                }
                else if (reader.IsStartElement("Temporary"))
                {
                    this.Temporary = Boolean.Parse(reader.ReadElementString());
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    reader.ReadEndElement();
                    break;
                }
                else
                {
                    reader.Skip();
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ID", this.ID.ToString());
            writer.WriteElementString("Name", this.Name);
            writer.WriteElementString("NetID", this.NetID);
            writer.WriteElementString("DevicePort", this.DevicePort.ToString());
            writer.WriteElementString("Timeout", this.Timeout.ToString());
            writer.WriteElementString("ConnectionType", this.ConnectionType.ToString());
            writer.WriteElementString("Temporary", this.Temporary.ToString());
        }

        public XmlSchema GetSchema()
        {
            return null;
        }
    }
}
