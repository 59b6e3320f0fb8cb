using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// Class describes an Auto Log Group including all configuration details
    /// </summary>
    public class AutoLogGroup : IAutoLogGroup
    {
        /// <summary>
        /// Auto Log group name
        /// </summary>
        private String _Name;

        /// <summary>
        /// Auto Log group ID
        /// </summary>
        private UInt32 _ID;

        /// <summary>
        /// Write direction
        /// </summary>
        private E_WriteDirection _WriteDirection;

        /// <summary>
        /// Write Mode
        /// </summary>
        private E_WriteMode _WriteMode = E_WriteMode.APPEND;

        /// <summary>
        /// Start Mode of the auto log group
        /// </summary>
        private E_StartMode _StartMode;

        /// <summary>
        /// AUto Log data log mode -> linear | cyclic
        /// </summary>
        private E_LogMode _LogMode = E_LogMode.cyclic;

        /// <summary>
        /// [ms] logging cycle time
        /// </summary>
        private UInt32 _CycleTime = 500;

        /// <summary>
        /// RingBuffer parameter, resembles either log cycles or distinct memory size in bytes
        /// </summary>
        private UInt32 _RingBuffParameter;

        /// <summary>
        /// Ringbuffer parameter unit, either Byte or Cycles.
        /// </summary>
        private RingBuffParaUnit _RingbufferParameterUnit;

        /// <summary>
        /// the logging DB ID
        /// </summary>
        private UInt32 _DBID;

        /// <summary>
        /// the logging DB table ID
        /// </summary>
        private UInt32 _DBTableID;

        /// <summary>
        /// table ID for failover logging. Used when the log DB device is not available, if greater 0.
        /// </summary>
        private UInt32 _FailOverDBTableID;

        /// <summary>
       /// the source ADS device's ID
       /// </summary>
        private UInt32 _ADSDevID;

        /// <summary>
        /// the symbol list ID for this log group
        /// </summary>
        private UInt32 _SymbolListID;

        /// <summary>
        /// true if this auto log group is explicitly temporary. Otherwise always 'false'
        /// </summary>
        private Boolean _Temporary;

        /// <summary>
        /// Disabled control. When set, the log group is not started on service start-up
        /// </summary>
        private bool _Disabled;

        /// <summary>
        /// Gets/Sets the Log group name
        /// </summary>
        public String Name
        {
            get
            {
                return _Name;
            }
            set
            {
                if (_Name == value)
                {
                    return;
                }

                _Name = value;
                NotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets/sets the log group ID
        /// </summary>
        public UInt32 ID
        {
            get
            {
                return _ID;
            }
            set
            {
                if (_ID == value)
                {
                    return;
                }

                _ID = value;
                NotifyPropertyChanged("ID");
            }
        }


        /// <summary>
        /// Gets/Sets the Write direction
        /// </summary>
        public E_WriteDirection WriteDirection
        {
            get
            {
                return _WriteDirection;
            }
            set
            {
                if (_WriteDirection == value)
                {
                    return;
                }

                _WriteDirection = value;
                NotifyPropertyChanged("WriteDirection");
            }
        }

        /// <summary>
        /// Gets / Sets the Log group's Write mode
        /// </summary>
        public E_WriteMode WriteMode
        {
            get
            {
                return _WriteMode;
            }
            set
            {
                if (_WriteMode == value)
                {
                    return;
                }

                _WriteMode = value;
                NotifyPropertyChanged("WriteMode");
            }
        }

        /// <summary>
        /// Gets/Sets the Log group start mode
        /// </summary>
        public E_StartMode StartMode
        {
            get
            {
                return _StartMode;
            }
            set
            {
                if (_StartMode == value)
                {
                    return;
                }

                _StartMode = value;
                NotifyPropertyChanged("StartMode");
            }
        }

        /// <summary>
        /// Gets/Sets the Log mode -> linear | cyclic
        /// </summary>
        public E_LogMode LogMode
        {
            get
            {
                return _LogMode;
            }
            set
            {
                if (_LogMode == value)
                {
                    return;
                }

                _LogMode = value;
                NotifyPropertyChanged("LogMode");
            }
        }

        /// <summary>
        /// Gets/Sets the Ring Buffer parameter
        /// </summary>
        public UInt32 RingBuffParameter
        {
            get
            {
                return _RingBuffParameter;
            }
            set
            {
                if (_RingBuffParameter == value)
                {
                    return;
                }

                _RingBuffParameter = value;
                NotifyPropertyChanged("RingBuffParameter");
            }
        }

        /// <summary>
        /// Gets/Sets the Ring Buffer parameter unit; Bytes | Cycles
        /// </summary>
        public RingBuffParaUnit RingBuffParameterUnit
        {
            get
            {
                return _RingbufferParameterUnit;
            }
            set
            {
                if (_RingbufferParameterUnit == value)
                {
                    return;
                }

                _RingbufferParameterUnit = value;
                NotifyPropertyChanged("RingBuffParameterUnit");
            }
        }

        /// <summary>
        /// Gets/Sets the Log group cycle time [ms]
        /// </summary>
        public UInt32 CycleTime
        {
            get
            {
                return _CycleTime;
            }
            set
            {
                if (_CycleTime == value)
                {
                    return;
                }

                _CycleTime = value;
                NotifyPropertyChanged("CycleTime");
            }
        }

        /// <summary>
        /// Gets/Sets the data base ID
        /// </summary>
        public UInt32 DBID
        {
            get
            {
                return _DBID;
            }
            set
            {
                if (_DBID == value)
                {
                    return;
                }

                _DBID = value;
                NotifyPropertyChanged("DBID");
            }
        }

        /// <summary>
        /// Gets/Sets the data base's table ID
        /// </summary>
        public UInt32 DBTableID
        {
            get
            {
                return _DBTableID;
            }
            set
            {
                if (_DBTableID == value)
                {
                    return;
                }

                _DBTableID = value;
                NotifyPropertyChanged("DBTableID");
            }
        }

        /// <summary>
        /// Gets/Sets the DB's failover table id
        /// </summary>
        public UInt32 FailOverDBTableID
        {
            get
            {
                return _FailOverDBTableID;
            }
            set
            {
                if (_FailOverDBTableID == value)
                {
                    return;
                }

                _FailOverDBTableID = value;
                NotifyPropertyChanged("FailOverDBTableID");
            }
        }

        /// <summary>
        /// Gets/Sets the ADS device ID
        /// </summary>
        public UInt32 ADSDevID
        {
            get
            {
                return _ADSDevID;
            }
            set
            {
                if (_ADSDevID == value)
                {
                    return;
                }

                _ADSDevID = value;
                NotifyPropertyChanged("ADSDevID");
            }
        }

        /// <summary>
        /// Gets/Sets the Symbol List ID
        /// </summary>
        public UInt32 SymbolListID
        {
            get
            {
                return _SymbolListID;
            }
            set
            {
                if (_SymbolListID == value)
                {
                    return;
                }

                _SymbolListID = value;
                NotifyPropertyChanged("SymbolListID");
            }
        }

        /// <summary>
        /// Gets/Sets the Temporary setting
        /// </summary>
        public Boolean Temporary
        {
            get { return _Temporary; }
            set
            {
                if (_Temporary == value)
                {
                    return;
                }

                _Temporary = value;
                NotifyPropertyChanged("Temporary");
            }
        }

        /// <summary>
        /// Gets/Sets the Disabled control. When Disabled is true, the Auto Log Group is not started on service start-up.
        /// </summary>
        public bool Disabled
        {
            get { return _Disabled; }
            set
            {
                if (_Disabled == value)
                {
                    return;
                }

                _Disabled = value;
                NotifyPropertyChanged("Disabled");
            }
        }

        /// <summary>
        /// Returns the Object type = AutoLogGroup
        /// </summary>
        public E_DBSrvObjType Type
        {
            get { return E_DBSrvObjType.AutoLogGroup; }
        }

        public void Copy(IAutoLogGroup group)
        {
            group.ADSDevID = this.ADSDevID;
            group.CycleTime = this.CycleTime;
            group.DBID = this.DBID;
            group.DBTableID = this.DBTableID;
            group.FailOverDBTableID = this.FailOverDBTableID;
            group.ID = this.ID;
            group.LogMode = this.LogMode;
            group.Name = this.Name;
            group.RingBuffParameter = this.RingBuffParameter;
            group.RingBuffParameterUnit = this.RingBuffParameterUnit;
            group.StartMode = this.StartMode;
            group.SymbolListID = this.SymbolListID;
            group.Temporary = this.Temporary;
            group.Disabled = this.Disabled;
            group.WriteDirection = this.WriteDirection;
            group.WriteMode = this.WriteMode;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement("AutoLogGroup");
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
                else if (reader.IsStartElement("WriteDirection"))
                {                   
                    this.WriteDirection = (E_WriteDirection)Enum.Parse(typeof(E_WriteDirection), reader.ReadElementString(), true); 
                }
                else if (reader.IsStartElement("WriteMode"))
                {
                    this.WriteMode = (E_WriteMode)Enum.Parse(typeof(E_WriteMode), reader.ReadElementString(), true);
                }
                else if (reader.IsStartElement("StartMode"))
                {
                    this.StartMode = (E_StartMode)Enum.Parse(typeof(E_StartMode), reader.ReadElementString(), true);
                }
                else if (reader.IsStartElement("LogMode"))
                {
                    this.LogMode = (E_LogMode)Enum.Parse(typeof(E_LogMode), reader.ReadElementString(), true);
                }
                else if (reader.IsStartElement("RingBuffParameter"))
                {
                    this.RingBuffParameter = UInt32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("RingBuffParameterUnit"))
                {
                    this.RingBuffParameterUnit = (RingBuffParaUnit)Enum.Parse(typeof(RingBuffParaUnit), reader.ReadElementString(), true);
                }
                else if (reader.IsStartElement("CycleTime"))
                {
                    this.CycleTime = UInt32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("DBID"))
                {
                    this.DBID = UInt32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("DBTableID"))
                {
                    this.DBTableID = UInt32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("FailOverDBTableID"))
                {
                    this.FailOverDBTableID = UInt32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("ADSDevID"))
                {
                    this.ADSDevID = UInt32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("SymbolListID"))
                {
                    this.SymbolListID = UInt32.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("Temporary"))
                {
                    this.Temporary = Boolean.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("Disabled"))
                {
                    this.Disabled = Boolean.Parse(reader.ReadElementString());
                }
                else
                {
                    reader.ReadEndElement();
                    break;
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ID", this.ID.ToString());
            writer.WriteElementString("Name", this.Name);
            writer.WriteElementString("WriteDirection", this.WriteDirection.ToString());
            writer.WriteElementString("WriteMode", this.WriteMode.ToString());
            writer.WriteElementString("StartMode", this.StartMode.ToString());
            writer.WriteElementString("LogMode", this.LogMode.ToString());
            writer.WriteElementString("RingBuffParameter", this.RingBuffParameter.ToString());
            writer.WriteElementString("RingBuffParameterUnit", this.RingBuffParameterUnit.ToString());
            writer.WriteElementString("CycleTime", this.CycleTime.ToString());
            writer.WriteElementString("DBID", this.DBID.ToString());
            writer.WriteElementString("DBTableID", this.DBTableID.ToString());
            writer.WriteElementString("FailOverDBTableID", this.FailOverDBTableID.ToString());
            writer.WriteElementString("ADSDevID", this.ADSDevID.ToString());
            writer.WriteElementString("SymbolListID", this.SymbolListID.ToString());
            writer.WriteElementString("Temporary", this.Temporary.ToString());
            writer.WriteElementString("Disabled", this.Disabled.ToString());
        }

        public XmlSchema GetSchema()
        {
            return null;
        }
    }
}
