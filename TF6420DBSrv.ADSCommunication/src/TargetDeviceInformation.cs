using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TwinCAT.Ads;
namespace TF6420DBSrv.ADSCommunication
{
    #region structs

    /// <summary>
    /// TwinCAT version information of the targeted device:
    /// Version of TwinCAT System
    /// Revision number of TwinCAT System
    /// Version build of TwinCAT System
    /// </summary>
    public struct ST_TCTargetVersion
    {
        /// <summary>
        /// All three parts are kept as strings, just as read from the target XML, and are never
        /// parsed as numbers.
        /// </summary>
        public string Version;
        public string Revision;
        public string Build;

        public ST_TCTargetVersion(string v, string r, string b)
        {
            Version = v;
            Revision = r;
            Build = b;
        }

        /// <summary>
        /// The bool argument is ignored. The only purpose of this constructor is to give an
        /// instance with empty strings instead of nulls, so ToString yields "..".
        /// </summary>
        public ST_TCTargetVersion(bool reset)
        {
            this.Version  = string.Empty;
            this.Revision = string.Empty;
            this.Build    = string.Empty;
        }

        /// <summary>
        /// Joins with dots, for example "3", "1", "4024" gives "3.1.4024". Empty parts stay empty.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}.{1}.{2}", Version, Revision, Build);
        }
    }

    /// <summary>
    /// Hardware information of the targeted device:
    /// Model nummer like CX-...
    /// Series number
    /// CPU version
    /// Year of production
    /// CPU Architecture
    /// </summary>
    public struct ST_TargetHardware
    {
        public string Model;
        public string SerialNo;
        public string CPUVersion;
        public string Date;
        public string CPUArchitecture;

        public ST_TargetHardware(string m, string s, string cV, string d, string cA)
        {
            Model = m;
            SerialNo = s;
            CPUVersion = cV;
            Date = d;
            CPUArchitecture = cA;
        }

        /// <summary>
        /// The argument is ignored; every field is set to an empty string so callers never see
        /// null.
        /// </summary>
        public ST_TargetHardware(bool reset)
        {
            this.Model = string.Empty;
            this.SerialNo = string.Empty;
            this.CPUVersion = string.Empty;
            this.Date = string.Empty;
            this.CPUArchitecture = string.Empty;
        }
    }

    /// <summary>
    /// Operation System information:
    /// Image device (= [OS_DRIVE]:\...)
    /// Image version (e.g. 3.1)
    /// Image level (e.g. MUI)
    /// OS name (e.g. CE 5.0)
    /// OS version (e.g. 5.0.11830)
    /// </summary>
    public struct ST_OsImage
    {
        public string ImageDevice;
        public string ImageVersion;
        public string ImageLevel;
        public string OsName;
        public string OsVersion;

        public ST_OsImage(string iD, string iV, string iL, string oN, string oV)
        {
            ImageDevice = iD;
            ImageVersion = iV;
            ImageLevel = iL;
            OsName = oN;
            OsVersion = oV;
        }

        /// <summary>
        /// The argument is ignored; every field is set to an empty string. IsCEDevice depends on
        /// OsName never being null here.
        /// </summary>
        public ST_OsImage(bool reset)
        {
            this.ImageDevice = string.Empty;
            this.ImageVersion = string.Empty;
            this.ImageLevel = string.Empty;
            this.OsName = string.Empty;
            this.OsVersion = string.Empty;
        }
    }

    #endregion

    #region public class TargetDeviceInfo

    /// <summary>
    /// Collected information to select a target system
    /// </summary>
    public class TargetDeviceInfo
    {
        #region Properties

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public string TargetDeviceName { get; private set; }
        public AmsNetId TargetNetID { get; private set; }

        /// <summary>
        /// Set from outside after construction; the constructor does not fill it.
        /// </summary>
        public DeviceInfo TargetSystemDevInfo { get; set; }
        public StateInfo TargetSystemStateInfo { get; set; }

        /// <summary>
        /// Stays null when the description string is null or empty. Every getter that reads from it
        /// falls back to empty values in that case.
        /// </summary>
        private XmlDocument _TargetXmlDoc;
        public bool Available { get; set; }

        /// <summary>
        /// Flag to determint if a target system has a TcDBSrv or not
        /// </summary>
        public bool TcDBSrvAvailable
        {
            // Set by the constructor from the tcdbsrv argument, and writable afterwards.
            get;
            set;
        }

        /// <summary>
        /// Flag to determint if a target system is a CE system. Used for the decission making while deployment.
        /// </summary>
        public bool IsCEDevice { get { return (OsImage.OsName.ToUpper() == "WINDOWS CE"); } }

        /// <summary>
        /// Flag if the target is a TcBSD based device.
        /// </summary>
        public bool IsTcBSD { get { return this.TargetType == "TC/BSD-OS"; } }

        /// <summary>
        /// Property to get wether the targeted device is a Linux device or not.
        /// </summary>
        public bool IsLinux { get { return this.TargetType.StartsWith("LINUX"); } }

        /// <summary>
        /// The target system information as XML data. Read from the system 
        /// </summary>
        public string XmlTargetDescription
        {
            // Returns an empty string, not null, when no description was loaded.
            get 
            {
                if (this._TargetXmlDoc != null)
                {
                    return this._TargetXmlDoc.OuterXml;
                }
                return string.Empty; ; 
            }
        }

        /// <summary>
        /// Target operation system type (e.g. TwinCAT/CX-Operation System, TC/BSD-OS)
        /// </summary>
        public string TargetType
        {
            // Reads the TcTargetDesc/TargetType node. It returns an empty string when there is no
            // document or no such node, so IsTcBSD and IsLinux are false rather than throwing.
            get
            {
                if (this._TargetXmlDoc != null)
                {
                    XmlNode typeNode = this._TargetXmlDoc.SelectSingleNode("TcTargetDesc/TargetType");
                    if (typeNode != null)
                    {
                        return typeNode.InnerText;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Installed TwinCAT version on the arget device
        /// </summary>
        public ST_TCTargetVersion TCTargetVersion
        {
            // The XML is parsed again on every access and a new struct is built each time; cache
            // the result if it is read often.
            get
            {
                if (this._TargetXmlDoc != null)
                {
                    XmlNode taggetVerNode = this._TargetXmlDoc.SelectSingleNode("TcTargetDesc/TargetVersion");
                    if (taggetVerNode != null)
                    {
                        XmlNode va = taggetVerNode.SelectSingleNode("Version");
                        XmlNode reva = taggetVerNode.SelectSingleNode("Revision");
                        XmlNode bva = taggetVerNode.SelectSingleNode("Build");

                        return new ST_TCTargetVersion(this.NodeNullValue(va), this.NodeNullValue(reva), this.NodeNullValue(bva));
                    }
                }
                return new ST_TCTargetVersion(true);
            }
        }

        /// <summary>
        /// Target device hardware specifications.
        /// </summary>
        public ST_TargetHardware TargetHardware
        {
            // A missing Hardware node gives all empty fields. A missing child node gives an empty
            // string for that field only.
            get
            {
                if (this._TargetXmlDoc != null)
                {
                    XmlNode _HardwareNode = this._TargetXmlDoc.SelectSingleNode("TcTargetDesc/Hardware");
                    if (_HardwareNode != null)
                    {
                        XmlNode nmode = _HardwareNode.SelectSingleNode("Model");
                        XmlNode nsn = _HardwareNode.SelectSingleNode("SerialNo");
                        XmlNode ncpu = _HardwareNode.SelectSingleNode("CPUVersion");
                        XmlNode ndate = _HardwareNode.SelectSingleNode("Date");
                        XmlNode ncarch = _HardwareNode.SelectSingleNode("CPUArchitecture");

                        return new ST_TargetHardware(this.NodeNullValue(nmode), this.NodeNullValue(nsn),
                            this.NodeNullValue(ncpu), this.NodeNullValue(ndate), this.NodeNullValue(ncarch)
                            );
                    }
                }
                return new ST_TargetHardware(true);
            }
        }

        /// <summary>
        /// Target device operation system informations
        /// </summary>
        public ST_OsImage OsImage
        {
            // A missing node gives empty strings, which keeps the ToUpper call in IsCEDevice from
            // failing on null.
            get
            {
                if (this._TargetXmlDoc != null)
                {
                    XmlNode _ImageNode = this._TargetXmlDoc.SelectSingleNode("TcTargetDesc/OsImage");
                    if (_ImageNode != null)
                    {
                        XmlNode nvn = _ImageNode.SelectSingleNode("ImageDevice");
                        XmlNode nv = _ImageNode.SelectSingleNode("ImageVersion");
                        XmlNode nlvl = _ImageNode.SelectSingleNode("ImageLevel");
                        XmlNode non = _ImageNode.SelectSingleNode("OsName");
                        XmlNode nov = _ImageNode.SelectSingleNode("OsVersion");

                        return new ST_OsImage(this.NodeNullValue(nvn), this.NodeNullValue(nv),
                            this.NodeNullValue(nlvl), this.NodeNullValue(non), this.NodeNullValue(nov)
                            );
                    }
                }
                return new ST_OsImage(true);
            }
        }
        #endregion

        #region Ctor

        /// <summary>
        /// The AmsNetId constructor parses the netid string, so a malformed id fails here, before
        /// anything else is set.
        /// </summary>
        public TargetDeviceInfo(string name, string netid, string xmlTargetDesc, bool availabel, bool tcdbsrv)
            : this(name, new AmsNetId(netid), xmlTargetDesc, availabel, tcdbsrv)
        { }

        /// <summary>
        /// LoadXml throws on malformed XML, and the exception propagates out of the constructor. An
        /// empty or null description is skipped and leaves the document null.
        /// </summary>
        public TargetDeviceInfo(string name, AmsNetId netid, string xmlTargetDesc, bool availabel, bool tcdbsrv)
        {
            this.TargetDeviceName = name;
            this.TargetNetID = netid;
            if (!string.IsNullOrEmpty(xmlTargetDesc))
            {
                this._TargetXmlDoc = new XmlDocument();
                this._TargetXmlDoc.LoadXml(xmlTargetDesc);
            }
            this.Available = availabel;
            this.TcDBSrvAvailable = tcdbsrv;
        }
        #endregion

        /// <summary>
        /// "&lt;Local&gt;" is shown by its name only. Other available targets are shown as "name
        /// (netid)", and unavailable ones as "name (ERROR)".
        /// </summary>
        public override string ToString()
        {
            if (this.Available)
            {
                if (this.TargetDeviceName != "<Local>")
                { return string.Format("{1} ({0})", this.TargetNetID.ToString(), this.TargetDeviceName); }
                else
                { return this.TargetDeviceName; }
            }
            else
            { return string.Format("{0} (ERROR)", this.TargetDeviceName); }

        }
        #region Tools
        /// <summary>
        /// Check is a node is null and return a empty string in the case.
        /// </summary>
        /// <param name="node">The node to be checked</param>
        /// <returns>Node value as string</returns>
        private string NodeNullValue(XmlNode node)
        {
            // Returns InnerText, so nested markup is flattened to its text content.
            if (node == null)
            { return string.Empty; }
            else
            { return node.InnerText; }
        }

        /// <summary>
        /// MemberwiseClone is shallow. The clone shares the same XmlDocument and the same
        /// DeviceInfo and StateInfo references as the original.
        /// </summary>
        public TargetDeviceInfo Clone()
        {
            return (TargetDeviceInfo)this.MemberwiseClone();
        }

        #endregion
    }
    #endregion

    #region public class TargetDeviceInfoList

    /// <summary>
    /// Lookups match by the string form of the AmsNetId. If there are duplicates, the first match
    /// wins.
    /// </summary>
    public class TargetDeviceInfoList : BindingList<TargetDeviceInfo>
    {
        /// <summary>
        /// Search a TargetDeviceInfo struct in this list based on its unqiue NetID. 
        /// </summary>
        /// <param name="index">The NetID to search for</param>
        /// <returns>Element or null</returns>
        public TargetDeviceInfo this[string index]
        {
            get
            {
                // Returns null when no entry matches.
                return this.FirstOrDefault<TargetDeviceInfo>(t => t.TargetNetID.ToString() == index);
            }
        }

        /// <summary>
        /// Check if an NetID is available in the list of target devices.
        /// </summary>
        /// <param name="netID">The NetID to check</param>
        /// <returns>True or false: True = NetID available</returns>
        public bool ContainsNetID(AmsNetId netID)
        {
            return this.ContainsNetID(netID.ToString());
        }

        public bool ContainsNetID(string netID)
        {
            // Compares string forms, so the result depends on how AmsNetId.ToString formats the
            // id.
            return this.FirstOrDefault<TargetDeviceInfo>(t => t.TargetNetID.ToString() == netID) != null ? true : false;
        }

        public bool UpdateInProcess { get; private set; }

        private bool changesMade;
        /// <summary>
        /// Tell the rows to queue value-changed notifications until EndUpdate
        /// is called.
        /// </summary>
        public void BeginUpdate()
        {
            // UpdateInProcess is only set here and cleared in EndUpdate; this class does not check
            // it anywhere else.
            this.UpdateInProcess = true;
            this.changesMade = false;
        }

        /// <summary>
        /// Values changed after a call to BeginUpdate can now be sent.
        /// </summary>
        public void EndUpdate()
        {
            this.UpdateInProcess = false;
            if (this.changesMade)
            {
                // A single Reset notification stands in for all the changes made while the update
                // was in progress. No Reset is sent if nothing changed.
                this.OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
            }
            this.changesMade = false;
        }

        /// <summary>
        /// Overwrited Add with an changesMade update.
        /// </summary>
        /// <param name="target">The to be added targetDeviceInfo</param>
        public void Add(TargetDeviceInfo target)
        {
            // This hides BindingList.Add rather than overriding it. Calls made through a
            // Collection or IList reference skip the changesMade flag.
            base.Add(target);
            this.changesMade = true;
        }

        /// <summary>
        /// Replace a TargetDeviceInfo struct in the list by the target NetID
        /// </summary>
        /// <param name="targetNetID">The NetID to identfy the target</param>
        /// <param name="target">The TargetDeviceInfo instance to be set as new element</param>
        public void Replace(string targetNetID, TargetDeviceInfo target)
        {
            // Only the first entry with this NetID is removed. The new target is added at the end
            // of the list, not in the old position.
            if (this.ContainsNetID(targetNetID))
            {
                this.Remove(this[targetNetID]);
            }
            this.Add(target);
            this.changesMade = true;
        }
    }
    #endregion
}
