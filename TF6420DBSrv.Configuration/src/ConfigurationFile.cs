/*
 * Reads, holds and writes an XML configuration in one of two layouts, and does the same for
 * piece-wise transfers of that file. ReadConfigXML loads the file at ConfigPath, or first creates
 * a version 2.1 file when it is missing, and reads the Header's FileVersion. It then hands the
 * document to a version 1.0 or a 2.x reader, and both fill the shared TF6420ConfigData in _Config.
 * WriteConfigXML rebuilds a whole document from _Config in the layout chosen by _FileVersion, or
 * failing that by ConfigFileType. The Add and Delete methods patch the file on disk directly and
 * choose element names by ConfigFileType, so that value must match the file. UploadConfigXML and
 * DownloadConfigXML keep their transfer state in instance fields from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Encryption;
using TF6420DBSrv.Errors;
using TwinCAT.Ads;

namespace TF6420DBSrv.Configuration
{
    /// <summary>
    /// One instance holds the parsed configuration, the header values and the transfer state. Every
    /// call of an upload or download sequence must therefore go to the same instance, because the
    /// pieces received or the open stream live in its fields between calls.
    /// </summary>
    public class ConfigurationFile
    {
        IConfigurationSection _ConfigurationFileSettings;

        /// <summary>
        /// Bound from the "Old_Configuration" section in the constructor. The private properties
        /// below wrap it, and only the version 1.0 reader uses them, to fill limits and timeouts
        /// that a 1.0 file does not carry.
        /// </summary>
        private GlobalConfiguration _OldConfigurationSettings = new GlobalConfiguration();
        /// <summary>
        /// Bound from the "AppSettings" section. It is exposed read-only through
        /// ApplicationSettings, which hands out this object itself.
        /// </summary>
        private AppSettings         _appSettings              = new AppSettings();

        /// <summary>
        /// The path used by the parameterless read and write overloads, by every Add/Delete method,
        /// and by the upload and download steps. It stays empty until the constructor, the property
        /// setter or a non-empty argument to ReadConfigXML(string) sets it.
        /// </summary>
        private string _ConfigPath = "";
        /// <summary>
        /// Filled from the ConfigPwd entry inside the encrypted password block, but only when that
        /// entry has non-empty text. A file with an empty ConfigPwd therefore leaves the value from
        /// an earlier read in place. Both writers put it back into the block.
        /// </summary>
        private string _ConfigPwd = string.Empty;
        /// <summary>
        /// The Header values are set only by the matching Header child elements. When a Header
        /// lacks one of them, the value from the previous read stays unchanged.
        /// </summary>
        private string _CreatedBy = "";
        private DateTime _CreatedAt;
        /// <summary>
        /// "1.0", "2.0" and "2.1" select a layout when reading and writing. Any other text,
        /// including the initial empty string, makes WriteConfigXML fall back to ConfigFileType
        /// instead.
        /// </summary>
        private string _FileVersion = "";
        /// <summary>
        /// Overwritten by every WriteConfigXML call with the net ID passed in, or with the fixed
        /// default string when the parameterless overload is used.
        /// </summary>
        private string _TargetSystem = "";
        /// <summary>
        /// Set by both the readers and the writer. CreateDatabaseNode, CreateADSDeviceNode,
        /// CreatePassword and the Add methods branch on it to choose element names and XPath paths,
        /// so it has to describe the layout of the file at ConfigPath before they run.
        /// </summary>
        private ConfigurationFileType _ConfigFileType;

        /// <summary>
        /// The stream that DownloadConfigXML opens at step 0, reads at step 1 and closes at step 2.
        /// It stays open across those calls.
        /// </summary>
        private FileStream configFile = null;
        /// <summary>
        /// Every reader fills this object and the writers serialize it. ReadConfigXML(XmlDocument)
        /// calls Clean on it before any reader adds entries.
        /// </summary>
        private TF6420ConfigData _Config = new TF6420ConfigData();
        /// <summary>
        /// Collects the text of the upload pieces sent at step 0 until step 1 writes it to
        /// ConfigPath. It is emptied after that write and after any failure.
        /// </summary>
        private string XML_CONFIG_STRING = string.Empty;
        /// <summary>
        /// Bind only sets the properties whose keys are present, so any value missing from the
        /// sections keeps whatever the GlobalConfiguration and AppSettings constructors set.
        /// GetSection returns an empty section rather than null when a key is absent.
        /// </summary>
        public ConfigurationFile(IConfiguration configuration)
        {
            _ConfigurationFileSettings = configuration.GetSection("ConfigurationFile");
            configuration.GetSection("Old_Configuration").Bind    (_OldConfigurationSettings);
            configuration.GetSection("AppSettings").Bind           (_appSettings);
        }

        /// <summary>
        /// Runs the section binding of the first constructor and then only stores the path. Nothing
        /// is read from disk until ReadConfigXML is called.
        /// </summary>
        public ConfigurationFile(IConfiguration configuration, String configPath) : this(configuration)
        {
            this._ConfigPath = configPath;

        }

        #region Properties

        public string ConfigPath
        {
            get { return _ConfigPath; }
            set { _ConfigPath = value; }
        }

        /// <summary>
        /// The configuration password written into the encrypted block. It is taken from the file
        /// only when the file's entry is non-empty.
        /// </summary>
        public string ConfigPwd
        {
            get { return _ConfigPwd; }
            set { _ConfigPwd = value; }
        }

        public string CreatedBy
        {
            get { return _CreatedBy; }
            set { _CreatedBy = value; }
        }

        public DateTime CreatedAt
        {
            get { return _CreatedAt; }
            set { _CreatedAt = value; }
        }

        /// <summary>
        /// Setting this to "1.0", "2.0" or "2.1" before WriteConfigXML chooses the output layout
        /// directly, without regard to ConfigFileType.
        /// </summary>
        public string FileVersion
        {
            get { return _FileVersion; }
            set { _FileVersion = value; }
        }

        /// <summary>
        /// The net ID recorded in the Header. Writing replaces it with the net ID passed to
        /// WriteConfigXML.
        /// </summary>
        public string TargetSystem
        {
            get { return _TargetSystem; }
            set { _TargetSystem = value; }
        }
        /// <summary>
        /// Unspecified, the enum's zero value, is the state of a new instance until a read, a write
        /// or CreateEmptyConfig sets it.
        /// </summary>
        public ConfigurationFileType ConfigFileType
        {
            get { return this._ConfigFileType; }
            set { this._ConfigFileType = value; }
        }

        /// <summary>
        /// The setter replaces the whole data object. The readers add into whatever object is set
        /// here, after Clean.
        /// </summary>
        public TF6420ConfigData Config
        {
            get { return _Config; }
            set { _Config = value; }
        }

        /// <summary>
        /// Returns the bound object itself, so changes a caller makes to it are seen by this
        /// instance.
        /// </summary>
        public AppSettings ApplicationSettings
        {
            get { return _appSettings;}
        }

        /// <summary>
        /// These wrappers reach into _OldConfigurationSettings. ReadConfigXML_V1_0 copies their
        /// values into DBSrvSettings, because a 1.0 file has no elements for them.
        /// </summary>
        private int MaxByteArrayLength
        {
            get { return _OldConfigurationSettings.MaxByteArrayLength;}
            set { _OldConfigurationSettings.MaxByteArrayLength = value; }
        }

        private int MaxStringLength
        {
            get { return _OldConfigurationSettings.MaxStringLength;}
            set { _OldConfigurationSettings.MaxStringLength = value; }
        }

        private bool DBNullAllowed
        {
            get { return _OldConfigurationSettings.DBNullAllowed;}
            set { _OldConfigurationSettings.DBNullAllowed = value; }
        }

        private int DBConnectionTimeout
        {
            get { return _OldConfigurationSettings.DBConnectionTimeout;}
            set { _OldConfigurationSettings.DBConnectionTimeout = value;}
        }

        private int DBCommandTimeout
        {
            get { return _OldConfigurationSettings.DBCommandTimeout;}
            set { _OldConfigurationSettings.DBCommandTimeout = value;}
        }
        #endregion

        


        #region Methods

        /// <summary>
        /// Read XML-Config based on Path
        /// </summary>
        /// <returns></returns>
        public bool ReadConfigXML()
        {
            // Passes the stored path. If that path is empty, the argument check below ignores it
            // and the file check fails. The empty-config write then cannot open a file, so the
            // call returns false.
            return this.ReadConfigXML(this.ConfigPath);
        }

        /// <summary>
        /// Read XML-Config based on specified Path
        /// </summary>
        /// <param name="configPath">Path to the Configuration File</param>
        /// <returns></returns>
        public bool ReadConfigXML(String configPath)
        {
            XmlDocument xmldoc = new XmlDocument();

            try
            {
                // Only a non-empty argument replaces ConfigPath. Null or "" means "use the path
                // already stored".
                if (!string.IsNullOrEmpty(configPath))
                {
                    this.ConfigPath = configPath;
                }

                // For a missing file, CreateEmptyConfig writes a fresh version 2.1 file from the
                // current _Config first. That file is then loaded below like any other, so the
                // header fields end up taken from it.
                if(!System.IO.File.Exists(this.ConfigPath))
                {
                    if(!this.CreateEmptyConfig())
                    {
                        return false;
                    }
                }
                
                // Load throws on malformed XML or an unreadable file. The catch below turns that,
                // and any failure inside the readers' callers, into a false result.
                xmldoc.Load(this.ConfigPath);
                return this.ReadConfigXML(xmldoc);
            }
            catch
            {
                return false;
            }
            finally
            {
                xmldoc = null;
            }
        }

        /// <summary>
        /// Read XML-Config based on XmlDocument
        /// </summary>
        /// <returns></returns>
        public bool ReadConfigXML(XmlDocument xmldoc)
        {
            // The readers add entries by ID with Dictionary.Add. Any IDs left from an earlier read
            // would therefore make a second read fail, which is why Clean runs first. The header
            // fields are not reset here; only the Header elements present in the file overwrite
            // them.
            this._Config.Clean();

            // "//Header" matches the first Header anywhere in the document. Without one, the file
            // is treated as version 1.0 and given the default header values below.
            XmlNode XmlHeader = xmldoc.SelectSingleNode("//Header");

            if (XmlHeader != null)
            {
                foreach (XmlNode child in XmlHeader.ChildNodes)
                {
                    switch (child.Name)
                    {
                        case "Configurator":
                            this._CreatedBy = child.InnerText;
                            break;
                        case "Timestamp":
                            // DateTime.Parse uses the current culture. Text it cannot parse throws
                            // here, and this overload has no catch. Callers of
                            // ReadConfigXML(XmlDocument) see the exception, while callers of
                            // ReadConfigXML(string) get false.
                            this._CreatedAt = DateTime.Parse(child.InnerText);
                            break;
                        case "FileVersion":
                            this._FileVersion = child.InnerText;
                            break;
                        case "TargetSystemNetID":
                            this._TargetSystem = child.InnerText;
                            break;
                    }
                }
            }
            else 
            {
                this._CreatedBy = "Twincat Database Server Configurator";
                this._CreatedAt = DateTime.Now;
                this._FileVersion = "1.0";
                this._TargetSystem = "";
            }
            
            // "1.0" goes to the 1.0 reader. "2.0" and "2.1" share one reader and both set
            // FileType2_0, while _FileVersion keeps its exact text, so a file read as "2.1" is
            // written back as "2.1". Any other version sets Unspecified and returns false, leaving
            // _Config empty after Clean.
            switch (this._FileVersion)
            {
                case "1.0":
                    this.ConfigFileType = ConfigurationFileType.FileType1_0;
                    return this.ReadConfigXML_V1_0(xmldoc);
                case "2.0":
                case "2.1":
                    this.ConfigFileType = ConfigurationFileType.FileType2_0;
                    return this.ReadConfigXML_V2_0(xmldoc);
                default:
                    this.ConfigFileType = ConfigurationFileType.Unspecified;
                    return false;
            }
        }

        #region Read File Version 2.0
        /// <summary>
        /// Reads the GlobalConfig entries first, keeping the decrypted password fragment aside.
        /// Databases come next, and each one looks up its passwords in that fragment. Devices go
        /// only into a local dictionary, to serve as templates for the groups. Each AutoLogGroup
        /// then builds its own device, table and symbol list in _Config. Any exception returns
        /// false, and the entries added before the failure remain in _Config.
        /// </summary>
        private bool ReadConfigXML_V2_0(XmlDocument xmldoc)
        {
            try
            {
                //read Global settings
                XmlNodeList xmlGlobalConfigNodeList = xmldoc.SelectNodes("//GlobalConfig/GCfg");

                //Generate PWD File Section (Password is stored in Hex-Format-String)
                XmlDocumentFragment xmlFrag = null;

                // Replacing DBSrvSettings means any setting absent from GlobalConfig gets the
                // value chosen by that constructor, not a value left from a previous read.
                _Config.DBSrvSettings = new ServerSettings(false);
                // Records whether an AdsStringEncoding entry was present, because the fallback can
                // only be decided after all entries have been seen.
                bool stringEncodingRead = false;

                foreach (XmlNode node in xmlGlobalConfigNodeList)
                {
                    // A GCfg element without a Name attribute makes .Value throw, which fails the
                    // whole read. Names the switch does not know are ignored.
                    switch (node.Attributes["Name"].Value)
                    {
                        case "LogMode":
                            // Int32.Parse throws on non-numeric text, for example "ten". This
                            // applies to every numeric setting here, and a throw fails the whole
                            // read.
                            this._Config.DBSrvSettings.LogMode = Int32.Parse(node.InnerText);
                            break;
                        case "LogPath":
                            this._Config.DBSrvSettings.LogPath = node.InnerText;
                            break;
                        case "MaxLogFileSize":
                            this._Config.DBSrvSettings.LogMaxLength = Int32.Parse(node.InnerText);
                            break;
                        case "Impersonate":
                            // Impersonate is true only for the exact text "1", so "true" reads as
                            // false. The writer emits "1" or "0" for it.
                            this._Config.DBSrvSettings.Impersonate = node.InnerText == "1";
                            break;
                        case "DBNULLAllowed":
                            // This comparison ignores case, so "True", "true" and "TRUE" all give
                            // true, while "1" gives false. The writer emits bool.ToString(), that
                            // is "True" or "False", so its output reads back unchanged.
                            this._Config.DBSrvSettings.DBNULLAllowed = node.InnerText.ToUpper() == "TRUE";
                            break;
                        case "DBConnectionTimeout":
                            this._Config.DBSrvSettings.DBConnectionTimeout = Int32.Parse(node.InnerText);
                            break;
                        case "DBCommandTimeout":
                            this._Config.DBSrvSettings.DBCommandTimeout = Int32.Parse(node.InnerText);
                            break;
                        case "MaxByteArrayLength":
                            this._Config.DBSrvSettings.MaxByteArrayLength = Int32.Parse(node.InnerText);
                            break;
                        case "MaxStringLength":
                            this._Config.DBSrvSettings.MaxStringLength = Int32.Parse(node.InnerText);
                            break;
                        case "WSTRINGSupportActive":
                            this._Config.DBSrvSettings.WSTRINGSupportActive = node.InnerText.ToUpper() == "TRUE";
                            break;
                        case "TimestampMode":
                            // Enum.Parse with ignoreCase accepts any casing of a member name, and
                            // an unknown name throws. The writer stores ToString(), which is the
                            // member name.
                            this._Config.DBSrvSettings.TimestampMode = (AutogeneratedTimestampMode)Enum.Parse(typeof(AutogeneratedTimestampMode), node.InnerText, true);
                            break;
                        case "AdsStringEncoding":
                            this._Config.DBSrvSettings.AdsStringEncoding = node.InnerText;
                            stringEncodingRead = true;
                            break;
                        case "PwdInfos": //Node with passwords is stored encrypted as a node
                            // The text is passed through EncryptionClass.DecryptString and the
                            // result is parsed as an XML fragment. Text that is not well-formed
                            // makes InnerXml throw and fails the read. The fragment is kept in
                            // xmlFrag for the per-database password lookup, which runs after this
                            // loop, so the entry's position among the GCfg elements does not
                            // matter.
                            String decryptStr = EncryptionClass.DecryptString(node.InnerText);
                            xmlFrag = xmldoc.CreateDocumentFragment();
                            xmlFrag.InnerXml = decryptStr;

                            XmlNode tmpCfgPwd;

                            // Only a non-empty ConfigPwd replaces _ConfigPwd, so an empty entry
                            // keeps the current value.
                            if ((tmpCfgPwd = xmlFrag.SelectSingleNode("//ConfigPwd")) != null)
                            {
                                if (tmpCfgPwd.InnerText != "")
                                {
                                    this._ConfigPwd = tmpCfgPwd.InnerText;
                                }
                            }
                            break;
                    }
                }

                if (!stringEncodingRead) //Default to WIN1252
                {
                    this._Config.DBSrvSettings.AdsStringEncoding = "Windows-1252";
                }

                try
                {
                    // SetEncoding runs on every version 2.x read. As a result, the static
                    // AdsProtocolEncoding.Encoding that UploadConfigXML uses to decode pieces
                    // follows the encoding of the file read most recently.
                    AdsProtocolEncoding.SetEncoding(this._Config.DBSrvSettings.AdsStringEncoding);
                } 
                catch(ArgumentException)
                {
                    //Argument Exception gets thrown if the encoding is not defined in AdsProtocolEncoding
                    //Since it just sets the encoding to DEF, it can be ignored
                }
                

                //read BaseConfig
                foreach (XmlNode dbNode in xmldoc.SelectNodes(".//BaseConfig/DataStores/Databases/Database"))
                {
                    // A Database element with no child nodes is skipped entirely and produces no
                    // entry.
                    if (dbNode.HasChildNodes)
                    {
                        Database newDB = new Database();

                        // Type holds a number. Enum.ToObject accepts values that no member defines
                        // without complaint, while a missing Type attribute or non-numeric text
                        // throws. A missing Name attribute also throws, so the name fallback
                        // further down is only reached for Name="".
                        newDB.DBType = (E_DatabaseType)Enum.ToObject(typeof(E_DatabaseType), int.Parse(dbNode.Attributes["Type"].InnerText));
                        newDB.Name   = dbNode.Attributes["Name"].Value;

                        foreach (XmlNode child in dbNode.ChildNodes)
                        {
                            switch (child.Name)
                            {
                                case "DBId":
                                    // A DBId that is negative or non-numeric throws. The ID is
                                    // also the key in DatabaseList and the value the password
                                    // lookup below matches on.
                                    newDB.ID = uint.Parse(child.InnerText);
                                    break;

                                case "DBServer":
                                    newDB.ServerName = child.InnerText;
                                    break;

                                case "DBProvider":
                                    newDB.Provider = child.InnerText;
                                    break;

                                case "DBDatabase":
                                    newDB.DatabaseName = child.InnerText;
                                    break;

                                case "DBSystemDB":
                                    newDB.SystemDB = child.InnerText;
                                    break;

                                case "DBUserId":
                                    newDB.UserID = child.InnerText;
                                    break;

                                // bool.TryParse accepts "True" or "false" in any case. For other
                                // text, continue just moves to the next child, as break would
                                // here, and Authentication keeps its earlier value. An
                                // AdditionalParameter containing "#PWD#" also sets Authentication
                                // to true, and because CreateDatabaseNode writes DBAuthentication
                                // before AdditionalParameter, that later setting wins for files it
                                // wrote.
                                case "DBAuthentication":
                                    bool authv = false;
                                    if (!bool.TryParse(child.InnerText, out authv))
                                    {
                                        continue;
                                    }

                                    newDB.Authentication = authv;
                                    break;
                                case "DBDriver":
                                    newDB.Driver = child.InnerText;
                                    break;

                                case "DBPort":
                                    {
                                        // An empty DBPort is skipped, so Port keeps its default.
                                        // CreateDatabaseNode in turn omits DBPort when Port is 0.
                                        if (string.IsNullOrEmpty(child.InnerText))
                                        {
                                            continue;
                                        }
                                        newDB.Port = uint.Parse(child.InnerText);
                                    }
                                    break;

                                case "DBProtocol":
                                    newDB.Protocol = child.InnerText;
                                    break;

                                case "DBScheme":
                                    newDB.Scheme = child.InnerText;
                                    break;

                                case "DBClientDll":
                                    newDB.FireBird_ClientDLLPath = child.InnerText;
                                    break;

                                case "DBSequence":
                                    newDB.Sequence = child.InnerText;
                                    break;

                                case "ASCIISeparator":
                                    {
                                        newDB.ASCIISeparator = child.InnerText;
                                        break;
                                    }

                                case "OLDASCIIFormat":
                                    {
                                        newDB.OLDASCIIFormat = bool.Parse(child.InnerText);
                                        break;
                                    }

                                case "DBValueType":
                                    {
                                        // Both the 1.0-style texts Double and Bytes and the member
                                        // names are accepted, in any case. Unknown text becomes
                                        // Alphanumeric here, whereas the 1.0 reader turns an
                                        // unknown ValueType into NONE.
                                        switch (child.InnerText.ToUpper())
                                        {
                                            case "ALPHANUMERIC":
                                            case "DOUBLE":
                                                {
                                                    newDB.DBValueType = E_ValueType.Alphanumeric;
                                                    break;
                                                }
                                            case "BYTESTREAM":
                                            case "BYTES":
                                                {
                                                    newDB.DBValueType = E_ValueType.ByteStream;
                                                    break;
                                                }
                                            default:
                                                {
                                                    newDB.DBValueType = E_ValueType.Alphanumeric;
                                                    break;
                                                }
                                        }
                                        break;
                                    }

                                case "DriverType":
                                    {
                                        // The enum name is matched ignoring case, and an unknown
                                        // name throws and fails the read. The same holds for
                                        // DBOdbcPredefinedType below.
                                        newDB.DriverType = (E_DriverType)Enum.Parse(typeof(E_DriverType), child.InnerText, true);
                                        break;
                                    }

                                case "DBOdbcPredefinedType":
                                    {
                                        newDB.OdbcSubType = (E_OdbcSubType)Enum.Parse(typeof(E_OdbcSubType), child.InnerText, true);
                                        break;
                                    }

                                case "FailOverDBID":
                                    {
                                        newDB.FailOverDBID = uint.Parse(child.InnerText);
                                        break;
                                    }


                                case "AuthenticationMechanism":
                                    {
                                        // Unlike the other enum reads, this one is case-sensitive,
                                        // so "ssl" would throw where "Ssl" parses. DBType comes
                                        // from the element's attribute before any child is read,
                                        // so the MS_Server check works whatever the order of the
                                        // child elements.
                                        newDB.AuthenticationMechanism = (E_AuthenticationMechanism)Enum.Parse(typeof(E_AuthenticationMechanism), child.InnerText);

                                        if (newDB.AuthenticationMechanism == E_AuthenticationMechanism.Ssl && newDB.DBType == E_DatabaseType.MS_Server)
                                        {
                                            newDB.AuthenticationMechanism = E_AuthenticationMechanism.UserNamePassword;
                                        }
                                        break;
                                    }

                                case "SslCa":
                                    {
                                        newDB.SslCa = child.InnerText;
                                        break;
                                    }

                                case "SslCertificateFilePath":
                                    {
                                        newDB.SslCertFilePath = child.InnerText;
                                        break;
                                    }

                                case "SslCertPassword":
                                    {
                                        // The stored strings go into the Encrypted* properties
                                        // unchanged, and CreateDatabaseNode writes those same
                                        // properties back. The text therefore passes through a
                                        // read and a write as it is.
                                        newDB.EncryptedSslCertPassword = child.InnerText;
                                        break;
                                    }

                                case "Token":
                                    {
                                        newDB.EncryptedToken = child.InnerText;
                                        break;
                                    }

                                case "ConnectionStringType":
                                {
                                    newDB.ConnectionStringType = child.InnerText;
                                    break;
                                }

                                case "Encrypt":
                                {
                                    // TryParse overwrites the initial value either way. On
                                    // unparsable text, continue skips the assignment and Encrypt
                                    // keeps its prior value. TrustServerCertificate below behaves
                                    // the same.
                                    bool encrypt = true;
                                    if (!bool.TryParse(child.InnerText, out encrypt))
                                    {
                                        continue;
                                    }
                                    
                                    newDB.Encrypt = encrypt;
                                    break;
                                }

                                case "TrustServerCertificate":
                                {
                                    bool trustServerCertificate = true;
                                    if(!bool.TryParse(child.InnerText, out trustServerCertificate))
                                    {
                                        continue;
                                    }

                                    newDB.TrustServerCertificate = trustServerCertificate;
                                    break;
                                }

                                // Every Parameter child needs both Name and Value attributes, or
                                // .Value throws. The value "#PWD#" marks a password kept in the
                                // encrypted block. Such a parameter is created with an empty value
                                // and the password type, and Authentication is set to true; the
                                // DBPwd lookup below fills the value in.
                                case "AdditionalParameter":
                                    foreach (XmlNode subChild in child.ChildNodes)
                                    {
                                        string paraName  = subChild.Attributes["Name"].Value;
                                        string paraValue = subChild.Attributes["Value"].Value;

                                        ConnStringParameter csp = null;
                                    
                                        if (paraValue == "#PWD#")
                                        {
                                            //Save, but leave the Password empty - this will be handled in the PWD-field
                                            csp = new ConnStringParameter(paraName, "", ConnStringParameter.ConnStringParameterType.password);
                                            newDB.Authentication = true;
                                        }
                                        else
                                        {
                                            csp = new ConnStringParameter(paraName, paraValue, ConnStringParameter.ConnStringParameterType.standard);
                                        }
                                        
                                        // IDs are numbered from 1 in order of appearance, because
                                        // Count is read before Add. For example, three Parameter
                                        // children get IDs 1, 2 and 3.
                                        csp.ID = newDB.ParameterList.Count + 1;

                                        newDB.ParameterList.Add(csp);
                                    }

                                    //Move USERID and PASSWORD to appropriate properties (not for Odbc, whose connection string is built from these parameters)

                                    if (newDB.DBType != E_DatabaseType.Database_Odbc)
                                        MigrateAdditionalParametersToProperties(newDB);

                                    //Odbc Connections save UID and USERID etc. in additional parameters which are being moved to DatabaseName and UserID
                                    if (newDB.DBType == E_DatabaseType.Database_Odbc)
                                    {
                                        // Slot 0 holds a DATABASE parameter and slot 1 a UID or
                                        // USERID one, with names matched ignoring case. When
                                        // several parameters match, the last one wins because the
                                        // loop keeps overwriting the slot. An empty value never
                                        // replaces DatabaseName or UserID.
                                        ConnStringParameter[] csps = new ConnStringParameter[2];
                                        foreach (TF6420DBSrv.Configuration.BaseObjects.ConnStringParameter para in newDB.ParameterList)
                                        {
                                            if (para.ParameterName.ToUpper() == "DATABASE")
                                            {
                                                csps[0] = para;
                                            }

                                            if (para.ParameterName.ToUpper() == "UID" || para.ParameterName.ToUpper() == "USERID")
                                            {
                                                csps[1] = para;
                                            }
                                        }

                                        if (csps[0] != null && !string.IsNullOrEmpty(csps[0].ParameterValue))
                                        {
                                            newDB.DatabaseName = csps[0].ParameterValue;
                                        }

                                        if (csps[1] != null && !string.IsNullOrEmpty(csps[1].ParameterValue))
                                        {
                                            newDB.UserID = csps[1].ParameterValue;
                                        }
                                    }
                                    
                                    break;

                            }
                        }


                        //Retrieve encrypted password
                        if (xmlFrag != null)
                        {
                            // The migration above runs before this lookup. Take a non-ODBC entry
                            // with parameter PWD="#PWD#": migration moves its empty value to
                            // Password and removes the parameter. The DBPwd with ParaName="PWD"
                            // then finds no matching parameter, so paraFound stays false and its
                            // text goes to Password. An entry without ParaName always goes to
                            // Password and sets Authentication.
                            XmlNodeList xmlPasswordNodes = xmlFrag.SelectNodes(string.Format("//DBPwd[@DBId='{0}']", newDB.ID));
                            if (xmlPasswordNodes != null)
                            {
                                if (xmlPasswordNodes.Count > 0)
                                {
                                    foreach (XmlNode node in xmlPasswordNodes)
                                    {
                                        if (node.Attributes["ParaName"] != null)
                                        {
                                            bool paraFound = false;
                                            foreach (ConnStringParameter csp in newDB.ParameterList)
                                            {
                                                // The parameter name must match the ParaName
                                                // attribute exactly, including case, and only
                                                // password-type parameters can receive the value.
                                                if (csp.ParameterType == ConnStringParameter.ConnStringParameterType.password && csp.ParameterName == node.Attributes["ParaName"].InnerText)
                                                {
                                                    csp.ParameterValue = node.InnerText;
                                                    paraFound = true;
                                                    break;
                                                }
                                            }
                                            if (!paraFound)
                                            {
                                                newDB.Password = node.InnerText;
                                            }
                                        }
                                        else
                                        {
                                           newDB.Password = node.InnerText;
                                           newDB.Authentication = true;
                                        }
                                    }
                                }
                            }
                        }
                        // Marks the entry as read from the file.
                        newDB.Temporary = false;

                        // The Name attribute itself is required (see above), so this fallback
                        // covers only Name="". For example, Name="" with DBId 3 gives "Database3"
                        // with no space, whereas AddDatabaseConfig uses "Database 3".
                        if (string.IsNullOrEmpty(newDB.Name))
                        {
                            newDB.Name = "Database" + newDB.ID;
                        }

                        // A duplicate DBId makes Dictionary.Add throw, and the whole read returns
                        // false.
                        this._Config.DatabaseList.Add(newDB.ID, newDB);
                    }
                }

                //Read ADS Devices in Devices
                XmlNodeList xmlADSDevs = xmldoc.SelectNodes(".//BaseConfig/Devices/AdsDevice");
                // Devices under Devices are templates only; nothing here enters
                // _Config.AdsDeviceList. Each group's Device section copies one of them into an
                // entry of its own.
                Dictionary<uint, IADSDevice> ADSDeviceDictionary = new Dictionary<uint, IADSDevice>();

                foreach (XmlNode ADSDev in xmlADSDevs)
                {
                    // Unlike the 1.0 reader, this loop has no HasChildNodes check. An empty
                    // AdsDevice still gets a default ID and the name "ADSDevice" followed by that
                    // ID, and a duplicate ID makes Add throw.
                    ADSDevice newADSDevice = new ADSDevice();

                    foreach (XmlNode child in ADSDev.ChildNodes)
                    {
                        switch (child.Name)
                        {
                            case "DeviceId":
                                newADSDevice.ID = uint.Parse(child.InnerText);
                                // The Name attribute is read only when a DeviceId child is met. A
                                // device without DeviceId therefore always falls back to the
                                // generated name. The inner break leaves the switch just like the
                                // outer one.
                                if (ADSDev.Attributes.Count > 0)
                                {
                                    if (ADSDev.Attributes["Name"] != null)
                                    {
                                        newADSDevice.Name = ADSDev.Attributes["Name"].Value;
                                        break;
                                    }
                                }
                                break;

                            case "NetID":
                                // An empty NetID gets the fixed default net ID string, so every
                                // device ends up with a DeviceNetID whenever the element is
                                // present.
                                if (child.InnerText != "")
                                {
                                    newADSDevice.DeviceNetID = new AmsNetId(child.InnerText);
                                }
                                else
                                {
                                    newADSDevice.DeviceNetID = new AmsNetId("127.0.0.1.1.1");
                                }
                                break;

                            case "Port":
                                // The 2.x writer does not emit Timeout inside a device; it stores
                                // it per group under Device instead, and that value is what the
                                // group reading uses.
                                newADSDevice.DevicePort = uint.Parse(child.InnerText);
                                break;

                            case "ADSReadWriteSetting":
                                newADSDevice.ConnectionType = (E_ConnectionType)Enum.ToObject(typeof(E_ConnectionType), int.Parse(child.InnerText));
                                break;

                            case "Timeout":
                                newADSDevice.Timeout = int.Parse(child.InnerText);
                                break;
                        }
                    }

                    if (string.IsNullOrEmpty(newADSDevice.Name))
                    {
                        newADSDevice.Name = "ADSDevice" + newADSDevice.ID;
                    }

                    ADSDeviceDictionary.Add(newADSDevice.ID, newADSDevice);
                }


                //Read AutoLogGroups
                XmlNodeList xmlASLs = xmldoc.SelectNodes(".//BaseConfig/AutoLogGroups/AutoLogGroup");

                foreach (XmlNode xmlASL in xmlASLs)
                {
                    // A group element without child nodes is skipped, and a missing Name attribute
                    // throws.
                    if (xmlASL.HasChildNodes)
                    {
                        AutoLogGroup ASL = new AutoLogGroup();

                        ASL.Name = xmlASL.Attributes["Name"].Value;

                        foreach (XmlNode xmlASLChild in xmlASL.ChildNodes)
                        {
                            switch (xmlASLChild.Name)
                            {
                                case "AutoLogGrpID":
                                    // Later sections use ASL.ID. The Device section gives the
                                    // copied device this ID, so AutoLogGrpID must come before
                                    // Device in the element order. The writer emits it first.
                                    ASL.ID = uint.Parse((xmlASLChild.InnerText));
                                    break;

                                case "StartUp":
                                    // Matched ignoring case, with unknown text becoming Invalid.
                                    // The writer emits the member name in upper case, for example
                                    // "AUTOSTART".
                                    switch (xmlASLChild.InnerText.ToUpper())
                                    {
                                        case "MANUAL":
                                            ASL.StartMode = E_StartMode.Manual;
                                            break;

                                        case "AUTOSTART":
                                            ASL.StartMode = E_StartMode.AutoStart;
                                            break;

                                        default:
                                            ASL.StartMode = E_StartMode.Invalid;
                                            break;
                                    }
                                    break;

                                case "Direction":
                                    // Both the 1.0-style texts and the member names are accepted,
                                    // matched with case. Unknown text leaves WriteDirection at its
                                    // default.
                                    switch (xmlASLChild.InnerText)
                                    {
                                        case "ADS_to_DB":
                                        case "DeviceAsSource":
                                            ASL.WriteDirection = E_WriteDirection.DeviceAsSource;
                                            break;

                                        case "DB_to_ADS":
                                        case "DeviceAsTarget":
                                            ASL.WriteDirection = E_WriteDirection.DeviceAsTarget;
                                            break;
                                        default:
                                            break;
                                    }
                                    break;

                                case "WriteSettings":
                                    foreach (XmlNode xmlWriteSettingsChildNode in xmlASLChild.ChildNodes)
                                    {
                                        switch (xmlWriteSettingsChildNode.Name)
                                        {
                                            case "WriteMode":
                                                // Exact-case member names are expected here. Unknown
                                                // text leaves WriteMode unchanged, and the
                                                // RingBuffPara elements are read whatever the mode.
                                                switch (xmlWriteSettingsChildNode.InnerText)
                                                {
                                                    case "APPEND":

                                                        ASL.WriteMode = E_WriteMode.APPEND;
                                                        break;

                                                    case "UPDATE":

                                                        ASL.WriteMode = E_WriteMode.UPDATE;
                                                        break;

                                                    case "RINGBUFFER_TIME":

                                                        ASL.WriteMode = E_WriteMode.RINGBUFFER_TIME;
                                                        break;

                                                    case "RINGBUFFER_COUNT":

                                                        ASL.WriteMode = E_WriteMode.RINGBUFFER_COUNT;
                                                        break;
                                                }
                                                break;

                                            case "RingBuffPara":
                                                ASL.RingBuffParameter = uint.Parse(xmlWriteSettingsChildNode.InnerText);
                                                break;

                                            case "RingBuffParaUnit":
                                                ASL.RingBuffParameterUnit = (RingBuffParaUnit)Enum.Parse(typeof(RingBuffParaUnit), xmlWriteSettingsChildNode.InnerText, true);
                                                break;
                                        }
                                    }
                                    break;

                                case "SamplingSettings":
                                    foreach (XmlNode xmlSamplingSettingsChildNode in xmlASLChild.ChildNodes)
                                    {
                                        switch (xmlSamplingSettingsChildNode.Name)
                                        {
                                            case "SamplingRate":
                                                ASL.CycleTime = uint.Parse(xmlSamplingSettingsChildNode.InnerText);
                                                break;

                                            case "SamplingMode":
                                                // "3" and "4" are passed to Enum.Parse, which
                                                // accepts numeric strings and gives the member with
                                                // that value. The names are compared in upper case,
                                                // so the writer's "cyclic" or "onChange" come back
                                                // correctly. Any other text leaves LogMode
                                                // unchanged.
                                                switch (xmlSamplingSettingsChildNode.InnerText.ToUpper())
                                                {
                                                    case "3":
                                                    case "4":
                                                        ASL.LogMode = (E_LogMode)Enum.Parse(typeof(E_LogMode), xmlSamplingSettingsChildNode.InnerText, true);
                                                        break;

                                                    case "CYCLIC":
                                                        ASL.LogMode = E_LogMode.cyclic;
                                                        break;

                                                    case "ONCHANGE":
                                                        ASL.LogMode = E_LogMode.onChange;
                                                        break;
                                                }

                                                break;
                                        }
                                    }
                                    break;

                                // For each DeviceId, the matching template's Copy is given a fresh
                                // device. The device then takes the group's ID, and the group
                                // points at that ID. Example: groups 1 and 2 both naming DeviceId
                                // 5 produce AdsDeviceList entries 1 and 2, each copied from device
                                // 5 and each with its group's timeout. An unknown DeviceId still
                                // adds a blank device, and a repeated group ID makes Add throw.
                                case "Device":
                                    foreach (XmlNode xmlDeviceChildNode in xmlASLChild.ChildNodes)
                                    {
                                        if (xmlDeviceChildNode.Name == "DeviceId")
                                        {
                                            ASL.ADSDevID = uint.Parse(xmlDeviceChildNode.InnerText);
                                            IADSDevice newDevice = new ADSDevice();
                                            
                                            if (ADSDeviceDictionary.ContainsKey(ASL.ADSDevID))
                                            {
                                                ADSDeviceDictionary[ASL.ADSDevID].Copy(newDevice);
                                            }
 
                                            newDevice.ID = ASL.ID;

                                            ASL.ADSDevID = newDevice.ID;
                                        
                                            // The timeout must be the element right after
                                            // DeviceId. Its name is compared ignoring case, and
                                            // the writer emits it in that position.
                                            if (xmlDeviceChildNode.NextSibling != null && xmlDeviceChildNode.NextSibling.Name.ToLower() == "timeout")
                                            {
                                                newDevice.Timeout = int.Parse(xmlDeviceChildNode.NextSibling.InnerText);
                                            }
                                            else
                                            {
                                                //Default to 2000ms, in case this parameter is missing
                                                newDevice.Timeout = 2000;
                                            }
                                           
                                            this._Config.AdsDeviceList.Add(newDevice.ID, newDevice);
                                        }
                                    }
                                    break;

                                // The ID child of DBTable sets ASL.DBTableID, and the table is
                                // keyed by that ID in TableList. Two groups naming the same table
                                // ID make Add throw and fail the read.
                                case "Database":
                                    foreach (XmlNode xmlDatabaseChildNode in xmlASLChild.ChildNodes)
                                    {
                                        switch (xmlDatabaseChildNode.Name)
                                        {
                                            case "DBId":
                                                ASL.DBID = uint.Parse(xmlDatabaseChildNode.InnerText);
                                                break;

                                            case "DBTable":

                                                Table newTable = new Table();

                                                newTable.TableName = xmlDatabaseChildNode.Attributes["Name"].Value;

                                                if (xmlDatabaseChildNode.HasChildNodes)
                                                {
                                                    foreach (XmlNode xmlTableChildNode in xmlDatabaseChildNode.ChildNodes)
                                                    {
                                                        switch (xmlTableChildNode.Name)
                                                        {
                                                            case "ID":
                                                                newTable.ID = uint.Parse(xmlTableChildNode.InnerText);
                                                                ASL.DBTableID = newTable.ID;
                                                                break;

                                                            case "TableMode":
                                                                switch (xmlTableChildNode.InnerText.ToUpper())
                                                                {
                                                                    case "STANDARD":
                                                                        newTable.TableMode = E_TableMode.STANDARD;
                                                                        break;

                                                                    case ("CUSTOM"):
                                                                        newTable.TableMode = E_TableMode.CUSTOM;
                                                                        break;
                                                                }
                                                                break;

                                                            case "Columns":
                                                                foreach (XmlNode xmlColumnNode in xmlTableChildNode.ChildNodes)
                                                                {
                                                                    Column newColumn = new Column();

                                                                    // Type is numeric, Mode is a member name matched
                                                                    // ignoring case, and SymbolID is a uint. A missing
                                                                    // attribute or bad text throws. The column name is
                                                                    // the element text.
                                                                    newColumn.Type                          = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), int.Parse(xmlColumnNode.Attributes["Type"].Value));
                                                                    newColumn.Mode                          = (E_ColumnMode)Enum.Parse(typeof(E_ColumnMode), xmlColumnNode.Attributes["Mode"].Value, true);
                                                                    newColumn.MappedSymbolID                = uint.Parse(xmlColumnNode.Attributes["SymbolID"].Value);
                                                                    newColumn.Name                          = xmlColumnNode.InnerText;

                                                                    newTable.Columns.Add(newColumn);
                                                                }
                                                                break;

                                                            case "AdditionalParameter":
                                                                foreach (XmlNode xmlParameterNode in xmlTableChildNode.ChildNodes)
                                                                {
                                                                    newTable.AdditionalSettings.Add(new AdditionalParameter(xmlParameterNode.Attributes["Name"].Value, xmlParameterNode.Attributes["Value"].Value));
                                                                }
                                                                break;

                                                            case "FailoverTableName":
                                                                newTable.FailOverTableName = xmlTableChildNode.InnerText;
                                                                break;
                                                        }
                                                    }

                                                }
                                                this._Config.TableList.Add(newTable.ID, newTable);
                                                break;

                                            case "FailOverDBTable":

                                                // Parsed exactly like DBTable, except that the ID is
                                                // stored as ASL.FailOverDBTableID. This table shares
                                                // TableList, and so its key space, with the normal
                                                // tables.
                                                Table failOverTable = new Table();

                                                failOverTable.TableName = xmlDatabaseChildNode.Attributes["Name"].Value;

                                                if (xmlDatabaseChildNode.HasChildNodes)
                                                {
                                                    foreach (XmlNode xmlTableChildNode in xmlDatabaseChildNode.ChildNodes)
                                                    {
                                                        switch (xmlTableChildNode.Name)
                                                        {
                                                            case "ID":
                                                                failOverTable.ID = uint.Parse(xmlTableChildNode.InnerText);
                                                                ASL.FailOverDBTableID = failOverTable.ID;
                                                                break;

                                                            case "TableMode":
                                                                switch (xmlTableChildNode.InnerText.ToUpper())
                                                                {
                                                                    case "STANDARD":
                                                                        failOverTable.TableMode = E_TableMode.STANDARD;
                                                                        break;

                                                                    case ("CUSTOM"):
                                                                        failOverTable.TableMode = E_TableMode.CUSTOM;
                                                                        break;
                                                                }
                                                                break;

                                                            case "Columns":
                                                                foreach (XmlNode xmlColumnNode in xmlTableChildNode.ChildNodes)
                                                                {
                                                                    Column newColumn = new Column();

                                                                    newColumn.Type                          = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), int.Parse(xmlColumnNode.Attributes["Type"].Value));
                                                                    newColumn.Mode                          = (E_ColumnMode)Enum.Parse(typeof(E_ColumnMode), xmlColumnNode.Attributes["Mode"].Value, true);
                                                                    newColumn.MappedSymbolID                = uint.Parse(xmlColumnNode.Attributes["SymbolID"].Value);
                                                                    newColumn.Name                          = xmlColumnNode.InnerText;

                                                                    failOverTable.Columns.Add(newColumn);
                                                                }
                                                                break;

                                                            case "AdditionalParameter":
                                                                foreach (XmlNode xmlParameterNode in xmlTableChildNode.ChildNodes)
                                                                {
                                                                    failOverTable.AdditionalSettings.Add(new AdditionalParameter(xmlParameterNode.Attributes["Name"].Value, xmlParameterNode.Attributes["Value"].Value));
                                                                }
                                                                break;

                                                            case "FailoverTableName":
                                                                failOverTable.FailOverTableName = xmlTableChildNode.InnerText;
                                                                break;
                                                        }
                                                    }

                                                }
                                                this._Config.TableList.Add(failOverTable.ID, failOverTable);
                                                break;

                                        }
                                    }
                                    break;

                                // Only AdsSymbol elements with exactly six attributes become
                                // symbols, so one with five or seven is skipped silently. The
                                // writer emits exactly six. An empty Symbols element still creates
                                // an empty list.
                                case "Symbols":
                                    XmlNodeList SymbolNodes = xmlASLChild.ChildNodes;

                                    SymbolList newSL = new SymbolList();

                                    foreach (XmlNode SymbolChildNode in SymbolNodes)
                                    {
                                        if (SymbolChildNode.Name == "AdsSymbol")
                                        {
                                            Symbol newSymbol = new Symbol();

                                            if (SymbolChildNode.Attributes.Count == 6)
                                            {
                                                newSymbol.ID = uint.Parse(SymbolChildNode.Attributes["ID"].Value);

                                                //Type as plain-text since the matching datasize for each IDataType has to be loaded.
                                                newSymbol.DataType = SymbolChildNode.Attributes["Type"].Value;

                                                newSymbol.IndexGroup = uint.Parse(SymbolChildNode.Attributes["IGroup"].Value);
                                                newSymbol.IndexOffset = uint.Parse(SymbolChildNode.Attributes["IOffset"].Value);
                                                newSymbol.BitSize = uint.Parse(SymbolChildNode.Attributes["BitSize"].Value);
                                                newSymbol.AllocationName = SymbolChildNode.Attributes["AllocationName"].Value;
                                                newSymbol.Name = SymbolChildNode.InnerText;
                                                


                                                newSL.Add(newSymbol);
                                            }
                                
                                        }

                                    }
                                    // List IDs count up in reading order, independent of the group
                                    // ID. For example, the third group read gets list 3 even when
                                    // its AutoLogGrpID is 10.
                                    newSL.ID = (uint) (_Config.SymbolsList.Count + 1);
                                    ASL.SymbolListID = newSL.ID;
                                    this._Config.SymbolsList.Add(newSL.ID, newSL);
                                    break;

                            }



                        }
                        ASL.Temporary = false;

                        // The Name attribute is required above, so this fallback covers only
                        // Name="". For example, group 4 becomes "AutoLogGrp4".
                        if (string.IsNullOrEmpty(ASL.Name))
                        {
                            ASL.Name = "AutoLogGrp" + ASL.ID;
                        }
                        
                        
                        // A duplicate group ID makes Add throw. The table, device and symbol list
                        // already added for it remain in _Config when the read returns false.
                        this._Config.AutoLogGroupList.Add(ASL.ID, ASL);
                    }
                }
                }
                catch
                {
                    // Any parse or lookup failure above ends up here. The entries added before the
                    // failure are not removed.
                    return false;
                }
                finally
                {
                    xmldoc = null;
                }
            

            return true;
        }
        #endregion

        #region Read File Version 1.0
        /// <summary>
        /// Reads the flat 1.0 layout, mostly with "//" queries that match at any depth. A single
        /// StartUp applies to every group. Databases carry type names instead of numbers, and
        /// devices go straight into AdsDeviceList under their own IDs. Each symbol group gets a
        /// generated STANDARD table named after its database's DBTable. Server limits that this
        /// layout lacks come from the bound "Old_Configuration" section.
        /// </summary>
        private bool ReadConfigXML_V1_0(XmlDocument xmldoc)
        {
            try
            {
                _Config.DBSrvSettings = new ServerSettings(false);

                XmlNode xmlNode = xmldoc.SelectSingleNode("//Log");
                int outMode = 0;

                if (xmlNode != null)
                {
                    // When Log is missing or its text is not numeric, LogMode ends up 0, because
                    // TryParse sets outMode to 0 on failure.
                    int.TryParse(xmlNode.InnerText, out outMode);
                }

                this._Config.DBSrvSettings.LogMode = outMode;


                XmlNode LogPathNode = xmldoc.SelectSingleNode("//LogPath");


                if (LogPathNode != null)
                {
                    this._Config.DBSrvSettings.LogPath = LogPathNode.InnerText;
                    XmlAttribute logMaxAttribute = LogPathNode.Attributes["MaxFileLength"];
                    if (logMaxAttribute != null)
                    {
                        // The MaxFileLength attribute is optional, but when present its text must
                        // be numeric or the read fails.
                        this._Config.DBSrvSettings.LogMaxLength = int.Parse(logMaxAttribute.Value);
                    }
                }

                // A 1.0 file has no elements for these values, so they come from the configuration
                // section bound in the constructor.
                this._Config.DBSrvSettings.DBNULLAllowed = DBNullAllowed;
                this._Config.DBSrvSettings.MaxByteArrayLength = MaxByteArrayLength;
                this._Config.DBSrvSettings.MaxStringLength = MaxStringLength;
                this._Config.DBSrvSettings.DBCommandTimeout = DBCommandTimeout;
                this._Config.DBSrvSettings.DBConnectionTimeout = DBConnectionTimeout;

                XmlNode xmlImpersonateNode = xmldoc.SelectSingleNode("//Impersonate");

                if (xmlImpersonateNode != null)
                {
                    _Config.DBSrvSettings.Impersonate = xmlImpersonateNode.InnerText == "1";     
                }
                else
                {
                    _Config.DBSrvSettings.Impersonate = false;
                }
                
                string startUp = "Manual";

                XmlNode xmlStartUpNode = xmldoc.SelectSingleNode("//StartUp");

                // One start mode is read for all groups and applied to each of them further down.
                // When StartUp is missing or is neither MANUAL nor AUTOSTART (in any case), every
                // group gets Invalid.
                E_StartMode startMode = E_StartMode.Invalid;

                if (xmlStartUpNode != null)
                {
                    startUp = xmlStartUpNode.InnerText.ToUpper();

                    switch (startUp)
                    {
                        case "MANUAL":
                            startMode = E_StartMode.Manual;
                            break;

                        case "AUTOSTART":
                            startMode = E_StartMode.AutoStart;
                            break;
                    }
                }
                else
                {
                    startMode = E_StartMode.Invalid;
                }
                //read Passwords

                XmlNode xmlPwdInfoNode = xmldoc.SelectSingleNode("//PwdInfos");

                if (xmlPwdInfoNode != null)
                {
                    // The DecryptString result replaces the node's content in the in-memory
                    // document only. This lets the later "//DBPwd[@Id=...]" queries on this node
                    // find the entries as plain XML.
                    string decryptStr = EncryptionClass.DecryptString(xmlPwdInfoNode.InnerText);

                    xmlPwdInfoNode.InnerXml = decryptStr;

                    if(xmlPwdInfoNode.SelectSingleNode("//ConfigPwd").InnerText != "")
                    {
                        _ConfigPwd = xmlPwdInfoNode.SelectSingleNode("//ConfigPwd").InnerText;
                    }
                }

                //read BaseConfig

                foreach (XmlNode node in xmldoc.SelectNodes(".//Databases/Database"))
                {
                    if (node.HasChildNodes)
                    {
                        Database newDB = new Database();

                        // An unknown type name leaves DBType at its default. ASCII also sets the
                        // old ASCII format and ";" as separator. Both spellings of the Oracle
                        // types are accepted, because CreateDatabaseNode writes "Oci_Oracle" and
                        // "Odp_Oracle" while the 1.0 writer writes "OCI_Oracle" and falls back to
                        // the member name "ODP_Oracle".
                        switch (node.Attributes["Type"].InnerText)
                        {
                            case "Mobile-Server":
                                newDB.DBType = E_DatabaseType.MS_Compact_Server;
                                break;

                            case "Access":
                                newDB.DBType = E_DatabaseType.MS_Access;
                                break;

                            case "Sequal-Server":
                                newDB.DBType = E_DatabaseType.MS_Server;
                                break;

                            case "ASCII":
                                newDB.DBType = E_DatabaseType.ASCII;
                                newDB.OLDASCIIFormat = true;
                                newDB.ASCIISeparator = ";";
                                break;

                            case "ODBC_MySQL":
                                newDB.DBType = E_DatabaseType.ODBC_MySQL;
                                break;

                            case "ODBC_PostgreSQL":
                                newDB.DBType = E_DatabaseType.ODBC_PostgreSQL;
                                break;

                            case "ODBC_Oracle":
                                newDB.DBType = E_DatabaseType.ODBC_Oracle;
                                break;

                            case "ODBC_DB2":
                                newDB.DBType = E_DatabaseType.ODBC_DB2;
                                break;

                            case "ODBC_InterBase":
                                newDB.DBType = E_DatabaseType.ODBC_InterBase;
                                break;

                            case "ODBC_Firebird":
                                newDB.DBType = E_DatabaseType.ODBC_Firebird;
                                break;

                            case "XML":
                                newDB.DBType = E_DatabaseType.XML;
                                break;

                            case "OCI_Oracle":
                            case "Oci_Oracle":
                                newDB.DBType = E_DatabaseType.OCI_Oracle;
                                break;

                            case "Odp_Oracle":
                            case "ODP_Oracle":
                                newDB.DBType = E_DatabaseType.ODP_Oracle;
                                break;

                            case "NET_MySQL":
                                newDB.DBType = E_DatabaseType.NET_MySQL;
                                break;

                            case "AzureSQL":
                                newDB.DBType = E_DatabaseType.AzureSQL;
                                break;

                            case "Excel":
                                newDB.DBType = E_DatabaseType.MS_Excel;
                                break;

                            case "OleDBConn":
                                newDB.DBType = E_DatabaseType.Database_OleDB;
                                break;

                            case "OdbcConn":
                                newDB.DBType = E_DatabaseType.Database_Odbc;
                                break;

                            case "ODBC_AS400ISeries":
                                newDB.DBType = E_DatabaseType.AS400ISeries;
                                break;

                            case "SQLite":
                                newDB.DBType = E_DatabaseType.SQLite;
                                break;

                        }

                        // The ValueType attribute must exist, or .InnerText on null throws. The
                        // value is compared in upper case, for example "Bytes" gives ByteStream.
                        switch (node.Attributes["ValueType"].InnerText.ToUpper())
                        {
                            case "DOUBLE":
                                newDB.DBValueType = E_ValueType.Alphanumeric;
                                break;

                            case "BYTES":
                                newDB.DBValueType = E_ValueType.ByteStream;
                                break;

                            default:
                                newDB.DBValueType = E_ValueType.NONE;
                                break;
                        }

                        foreach (XmlNode child in node.ChildNodes)
                        {
                            switch (child.Name)
                            {
                                case "DBId":
                                    // The Name attribute is optional in this layout, unlike in
                                    // 2.x. Without it, the name fallback after the loop applies.
                                    newDB.ID = uint.Parse(child.InnerText);
                                    if (node.Attributes.GetNamedItem("Name") != null)
                                    {
                                        newDB.Name = node.Attributes["Name"].Value;
                                    }
                                    break;

                                case "DBUrl":
                                    // DBType comes from the attribute, so it is known before any
                                    // child is read. For the file-based types DBUrl holds the
                                    // path, which goes to ServerName; for the others it holds the
                                    // database name. For XML the schema path is the same path with
                                    // the extension swapped, so "logs/data.xml" gives
                                    // "logs/data.xsd". A later DBScheme element overrides this.
                                    if (newDB.DBType == E_DatabaseType.ASCII ||
                                        newDB.DBType == E_DatabaseType.XML ||
                                        newDB.DBType == E_DatabaseType.MS_Compact_Server ||
                                        newDB.DBType == E_DatabaseType.MS_Access ||
                                        newDB.DBType == E_DatabaseType.MS_Excel ||
                                        newDB.DBType == E_DatabaseType.SQLite)
                                    {
                                        newDB.ServerName = child.InnerText;

                                        if (newDB.DBType == E_DatabaseType.XML)
                                        {
                                            //Scheme is not set in older files, infer from filename and location
                                            newDB.Scheme = Path.ChangeExtension(newDB.ServerName, ".xsd");
                                        }
                                    }
                                    else
                                    {
                                        newDB.DatabaseName = child.InnerText;
                                    }
                                    break;

                                case "DBServer":
                                    // The 1.0 writer puts DatabaseName into DBServer for XML data
                                    // stores, so the value is read back into the same property.
                                    if (newDB.DBType == E_DatabaseType.XML)
                                    {
                                        newDB.DatabaseName = child.InnerText;
                                    }
                                    else
                                    {
                                        newDB.ServerName = child.InnerText;
                                    }
                                    break;

                                case "DBProvider":
                                    newDB.Provider = child.InnerText;
                                    break;

                                case "DBDatabase":
                                    newDB.DatabaseName = child.InnerText;
                                    break;

                                case "DBSystemDB":
                                    newDB.SystemDB = child.InnerText;
                                    break;

                                case "DBUserId":
                                    newDB.UserID = child.InnerText;
                                    // A non-empty user ID turns on authentication, and a DBPwd
                                    // entry found below also turns it on.
                                    newDB.Authentication = !string.IsNullOrEmpty(newDB.UserID);
                                    break;

                                case "DBTable":
                                    // Kept on the database because each symbol group that refers
                                    // to this database builds its table from this name.
                                    newDB.TableName = child.InnerText;
                                    break;

                                case "DBDriver":
                                    newDB.Driver = child.InnerText;
                                    break;

                                case "DBPort":
                                    {
                                        if (string.IsNullOrEmpty(child.InnerText))
                                        {
                                            // Continue only moves on to the next child here, so an
                                            // empty port keeps its default.
                                            continue;
                                        }
                                        newDB.Port = uint.Parse(child.InnerText);
                                        break;
                                    }

                                case "DBProtocol":
                                    newDB.Protocol = child.InnerText;
                                    break;

                                case "DBScheme":
                                    newDB.Scheme = child.InnerText;
                                    break;

                                case "DBClientDll":
                                    newDB.FireBird_ClientDLLPath = child.InnerText;
                                    break;

                                case "DBSequence":
                                    newDB.Sequence = child.InnerText;
                                    break;

                                case "DBOldAsciiFormat":
                                    newDB.OLDASCIIFormat = Boolean.Parse(child.InnerText);
                                    break;

                                case "DBAsciiSeparator":
                                    {
                                        newDB.ASCIISeparator = child.InnerText;
                                    }
                                    break;

                                case "DBOdbcPredefinedType":
                                    {
                                        newDB.OdbcSubType = (E_OdbcSubType)Enum.Parse(typeof(E_OdbcSubType), child.InnerText, true);
                                        break;
                                    }

                                case "AuthenticationMechanism":
                                    {
                                        newDB.AuthenticationMechanism = (E_AuthenticationMechanism)Enum.Parse(typeof(E_AuthenticationMechanism), child.InnerText);
                                        break;
                                    }

                                case "SslCa":
                                    {
                                        newDB.SslCa = child.InnerText;
                                        break;
                                    }

                                case "SslCertificateFilePath":
                                    {
                                        newDB.SslCertFilePath = child.InnerText;
                                        break;
                                    }

                                case "SslCertificatePassword":
                                    {
                                        newDB.EncryptedSslCertPassword = child.InnerText;
                                        break;
                                    }
                            }
                        }

                        XmlNode pwdNode;
                        if (xmlPwdInfoNode != null)
                        {
                            // The 1.0 layout identifies password entries by an "Id" attribute,
                            // where 2.x uses "DBId". A match sets both Password and
                            // Authentication.
                            if ((pwdNode = xmlPwdInfoNode.SelectSingleNode(string.Format("//DBPwd[@Id='{0}']", newDB.ID))) != null)
                            {
                                newDB.Password = pwdNode.InnerText;
                                newDB.Authentication = true;
                            }
                        }

                        newDB.Temporary = false;

                        // Reached when there is no Name attribute or it is empty. For example, ID
                        // 2 becomes "Database2".
                        if (string.IsNullOrEmpty(newDB.Name))
                        {
                            newDB.Name = "Database" + newDB.ID;
                        }

                        this._Config.DatabaseList.Add(newDB.ID, newDB);
                    }
                }

                //Read ADS Devices

                foreach (XmlNode ADSDev in xmldoc.SelectNodes(".//AdsDevices/AdsDevice"))
                {
                    // Device elements without children are skipped.
                    if (ADSDev.HasChildNodes)
                    {
                        ADSDevice newADSDevice = new ADSDevice();

                        foreach (XmlNode child in ADSDev.ChildNodes)
                        {
                            switch (child.Name)
                            {
                                case "AdsId":
                                    newADSDevice.ID = uint.Parse(child.InnerText);
                                    // A Name attribute wins; otherwise the name is "ADSDevice "
                                    // with a space, followed by the ID.
                                    if (ADSDev.Attributes.GetNamedItem("Name") != null)
                                    {
                                        newADSDevice.Name = ADSDev.Attributes["Name"].Value;
                                    }
                                    else
                                    {
                                        newADSDevice.Name = "ADSDevice " + newADSDevice.ID;
                                    }
                                    break;

                                case "NetID":
                                    if (child.InnerText != "")
                                    {
                                        newADSDevice.DeviceNetID = new AmsNetId(child.InnerText);
                                    }
                                    else
                                    {
                                        newADSDevice.DeviceNetID = new AmsNetId("127.0.0.1.1.1");
                                    }
                                    break;

                                case "Port":
                                    newADSDevice.DevicePort = uint.Parse(child.InnerText);
                                    break;

                                case "Timeout":
                                    newADSDevice.Timeout = int.Parse(child.InnerText);
                                    break;

                                case "ADSReadWriteSetting":
                                    newADSDevice.ConnectionType = (E_ConnectionType)Enum.ToObject(typeof(E_ConnectionType), int.Parse(child.InnerText));
                                    break;
                            }
                        }

                        newADSDevice.Temporary = false;

                        // Reached only when no AdsId child set a name, or the Name attribute was
                        // empty. The fallback text is "AutoLogGrp" followed by the ID.
                        if (string.IsNullOrEmpty(newADSDevice.Name))
                        {
                            newADSDevice.Name = "AutoLogGrp" + newADSDevice.ID;
                        }

                        // Devices are keyed by their own AdsId here, whereas 2.x gives each group
                        // a copy keyed by the group ID. A duplicate AdsId throws.
                        this._Config.AdsDeviceList.Add(newADSDevice.ID, newADSDevice);
                    }

                }

                //Read SymbolGroups to get AutoLogGroups
                foreach (XmlNode SymGroup in xmldoc.SelectNodes(".//SymbolGroups/SymbolGroup"))
                {
                    if (SymGroup.HasChildNodes)
                    {
                        AutoLogGroup ASL = new AutoLogGroup();

                        foreach (XmlNode child in SymGroup.ChildNodes)
                        {
                            switch (child.Name)
                            {
                                case "Direction":
                                    // One text encodes both direction and write mode. For the ring
                                    // buffer, the first attribute decides: "Time" gives
                                    // RINGBUFFER_TIME and anything else gives RINGBUFFER_COUNT. A
                                    // ring-buffer Direction without attributes throws. Unknown
                                    // text leaves both values at their defaults.
                                    switch (child.InnerText)
                                    {
                                        case "ADS_to_DB":
                                        case "ADS_to_DB_APPEND":
                                            ASL.WriteDirection = E_WriteDirection.DeviceAsSource;
                                            ASL.WriteMode = E_WriteMode.APPEND;
                                            break;

                                        case "ADS_to_DB_UPDATE":
                                            ASL.WriteDirection = E_WriteDirection.DeviceAsSource;
                                            ASL.WriteMode = E_WriteMode.UPDATE;
                                            break;

                                        case "DB_to_ADS":
                                            ASL.WriteDirection = E_WriteDirection.DeviceAsTarget;
                                            ASL.WriteMode = E_WriteMode.APPEND;
                                            break;

                                        case "ADS_to_DB_RINGBUFFER":
                                            ASL.WriteDirection = E_WriteDirection.DeviceAsSource;

                                            if (child.Attributes[0].InnerText == "Time")
                                            {
                                                ASL.WriteMode = E_WriteMode.RINGBUFFER_TIME;
                                            }
                                            else
                                            {
                                                ASL.WriteMode = E_WriteMode.RINGBUFFER_COUNT;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    break;

                                case "SymGrpID":
                                    ASL.ID = uint.Parse(child.InnerText);
                                    if (SymGroup.Attributes.GetNamedItem("Name") != null)
                                    {
                                        ASL.Name = SymGroup.Attributes["Name"].Value;
                                    }
                                    else
                                    {
                                        ASL.Name = "SymbolGroup " + ASL.ID;
                                    }
                                    break;

                                case "RingBuffTime":
                                    {
                                        // The value is taken only when Direction has already set
                                        // the matching mode, so Direction has to come first in the
                                        // element order. The 1.0 writer emits Direction before
                                        // RingBuffTime and RingBuffCount.
                                        if (ASL.WriteMode != E_WriteMode.RINGBUFFER_TIME)
                                        {
                                            continue;
                                        }
                                        ASL.RingBuffParameter = uint.Parse(child.InnerText);
                                        break;
                                    }

                                case "RingBuffCount":
                                    {
                                        if (ASL.WriteMode != E_WriteMode.RINGBUFFER_COUNT)
                                        {
                                            continue;
                                        }
                                        ASL.RingBuffParameter = uint.Parse(child.InnerText);
                                    }
                                    break;

                                case "CycleTime":
                                    ASL.CycleTime = uint.Parse(child.InnerText);
                                    break;

                                case "AdsId":
                                    // Devices are read before groups, so any AdsId that exists in
                                    // the file is accepted. An unknown one is skipped and leaves
                                    // ADSDevID at its default.
                                    if (!this._Config.AdsDeviceList.ContainsKey(uint.Parse(child.InnerText)))
                                    {
                                        continue;
                                    }
                                    ASL.ADSDevID = uint.Parse(child.InnerText);
                                    break;

                                case "DBId":
                                    {
                                        // The ID is stored on the group before the existence
                                        // check, so an unknown ID stays on the group but gets no
                                        // table. For a known database, a STANDARD table named
                                        // after its DBTable is added under the lowest free ID
                                        // starting at 1. For example, if TableList holds 1 and 2,
                                        // the loop tries 1, 2 and 3 and uses 3.
                                        ASL.DBID = uint.Parse(child.InnerText);

                                        //could cause all kinds of problems, if the ID does not exist
                                        if (!this._Config.DatabaseList.ContainsKey(ASL.DBID))
                                        {
                                            continue;
                                        }

                                        Table NewTable = new Table();

                                        NewTable.TableName = this._Config.DatabaseList[ASL.DBID].TableName;
                                        NewTable.TableMode = E_TableMode.STANDARD;

                                        uint i = 1; //Initial ID

                                        while (this._Config.TableList.ContainsKey(i))
                                        {
                                            i++;
                                        }
                                        NewTable.ID = i;

                                        this._Config.TableList.Add(i, NewTable);
                                        ASL.DBTableID = i;

                                        break;
                                    }

                                case "Symbols":
                                    //Create empty Symbol Group
                                    XmlNodeList SMBL = child.ChildNodes;

                                    SymbolList newSL = new SymbolList();

                                    // Symbol elements without children are skipped. The rest get
                                    // IDs from 1 in order of appearance. A DBLogMode child sets
                                    // the mode of the whole group, so the last symbol carrying one
                                    // wins; the value is numeric and goes through Enum.ToObject.
                                    foreach (XmlNode newSMBL in SMBL)
                                    {
                                        Symbol Sym = new Symbol();

                                        if (newSMBL.HasChildNodes)
                                        {
                                            foreach (XmlNode SubChild in newSMBL.ChildNodes)
                                            {

                                                switch (SubChild.Name)
                                                {
                                                    case "DBName":
                                                        Sym.AllocationName = SubChild.InnerText;
                                                        break;

                                                    case "Name":
                                                        Sym.Name = SubChild.InnerText;
                                                        break;

                                                    case "Type":

                                                        Sym.DataType = SubChild.InnerText;
                                                        break;

                                                    case "IGroup":
                                                        Sym.IndexGroup = uint.Parse(SubChild.InnerText);
                                                        break;

                                                    case "IOffset":
                                                        Sym.IndexOffset = uint.Parse(SubChild.InnerText);
                                                        break;

                                                    case "BitSize":
                                                        Sym.BitSize = uint.Parse(SubChild.InnerText);
                                                        break;

                                                    case "DBLogMode":
                                                        ASL.LogMode = (E_LogMode)Enum.ToObject(typeof(E_LogMode), uint.Parse(SubChild.InnerText));
                                                        break;
                                                }
                                            }

                                            Sym.ID = (uint)(newSL.Count + 1);
                                            newSL.Add(Sym);
                                        }
                                    }
                                    // As in 2.x, symbol lists are numbered by how many already
                                    // exist, plus one.
                                    newSL.ID = (uint)(_Config.SymbolsList.Count + 1);
                                    ASL.SymbolListID = newSL.ID;
                                    this._Config.SymbolsList.Add(newSL.ID, newSL);
                                    break;

                            }
                        }

                        // Every group gets the single start mode read from the file's StartUp.
                        ASL.StartMode = startMode;

                        ASL.Temporary = false;

                        // SymGrpID always sets a name, so this fallback applies only when that
                        // child is missing or the Name attribute is empty. For example, it gives
                        // "SymbolGroup5" with no space, while the SymGrpID branch gives
                        // "SymbolGroup 5".
                        if (string.IsNullOrEmpty(ASL.Name))
                        {
                            ASL.Name = "SymbolGroup" + ASL.ID;
                        }

                        // A repeated SymGrpID makes Add throw, and the read returns false.
                        this._Config.AutoLogGroupList.Add(ASL.ID, ASL);
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                xmldoc = null;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Write the complete configuration to the File specified in the ConfigPath-Property
        /// </summary>
        /// <returns></returns>
        public bool WriteConfigXML()
        {
            // This overload always records the fixed default net ID in the Header. A file that was
            // read with another TargetSystemNetID is therefore written back with the default
            // unless the overload taking a net ID is used.
            return this.WriteConfigXML(this.ConfigPath, "127.0.0.1.1.1");
        }

        /// <summary>
        /// Write the complete configuration to the File specified in the ConfigPath-Property + sets a new targetSystemIP
        /// </summary>
        /// <returns></returns>
        public bool WriteConfigXML(string TargetSystemNetID)
        {
            return this.WriteConfigXML(this.ConfigPath, TargetSystemNetID);
        }

        /// <summary>
        /// Write the complete configuration to a File
        /// </summary>
        /// <returns></returns>
        public bool WriteConfigXML(String configPath, string TargetSystemNetID)
        {
            // The layout writers return true on failure, the opposite of this method's own result.
            bool hasError = false;
            System.Xml.XmlTextWriter xmlTextWriter = null;

            try
            {
                this._TargetSystem = TargetSystemNetID;

                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", "yes"));

                System.Xml.XmlNode cfgNode = xmlDoc.CreateElement("Configuration");

                // Example: with _FileVersion empty and ConfigFileType FileType2_0, the inner
                // switch sets the version to "2.1" and writes 2.x. With Unspecified, the method
                // returns false before any file is opened.
                switch (this._FileVersion)
                {
                    case "1.0":
                        this.ConfigFileType = ConfigurationFileType.FileType1_0;
                        hasError = this.WriteConfigXML_V1_0(cfgNode, xmlDoc);
                        break;
                    case "2.0":
                    case "2.1":
                        this.ConfigFileType = ConfigurationFileType.FileType2_0;
                        hasError = this.WriteConfigXML_V2_0(cfgNode, xmlDoc);
                        break;
                    default:
                        switch (this.ConfigFileType)
                        {
                            case ConfigurationFileType.FileType1_0:
                                _FileVersion = "1.0";
                                hasError = this.WriteConfigXML_V1_0(cfgNode, xmlDoc);
                                break;
                            case ConfigurationFileType.FileType2_0:
                                _FileVersion = "2.1";
                                hasError = this.WriteConfigXML_V2_0(cfgNode, xmlDoc);
                                break;
                            default:
                                this.ConfigFileType = ConfigurationFileType.Unspecified;
                                return false;
                        }  
                        break;
                }

                // The file is opened only after the document has been built completely in memory,
                // so a failure while building leaves the existing file untouched.
                if (!hasError)
                {
                    xmlDoc.AppendChild(cfgNode);
                    // Passing a null encoding makes XmlTextWriter write UTF-8. The constructor
                    // creates or truncates the file at configPath.
                    xmlTextWriter = new System.Xml.XmlTextWriter(configPath, null);
                    xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                    // Indents with one tab per nesting level.
                    xmlTextWriter.Indentation = 1;
                    xmlTextWriter.IndentChar = '\t';

                    xmlDoc.Save(xmlTextWriter);

                    if (xmlTextWriter != null)
                    {
                        xmlTextWriter.Close();
                    }
                }

                else
                {
                    return false;
                }

            }
            catch (Exception)
            {
                if (xmlTextWriter != null)
                {
                    xmlTextWriter.Close();
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Write Config XML to file (File Version 2.0)
        /// </summary>
        /// <param name="rootNode">Start-Node of Xml-File</param>
        /// <param name="xmlDoc">Xml-Document</param>
        /// <returns></returns>
        private bool WriteConfigXML_V2_0(XmlNode rootNode, XmlDocument xmlDoc)
        {
            // Builds the 2.x tree under rootNode in this order: Header, GlobalConfig with the
            // encrypted password block, then BaseConfig with databases, de-duplicated devices and
            // the groups. A group's table, device and symbol list are looked up by the IDs the
            // group holds. A missing key throws, is caught and is reported as true.
            bool hasError = false;

            try
            {
                // Declares the "xs" prefix for the XML Schema instance namespace, which the next
                // attribute needs for noNamespaceSchemaLocation.
                rootNode.Attributes.Append(xmlDoc.CreateAttribute("xmlns", "xs", "http://www.w3.org/2000/xmlns/")).Value = "http://www.w3.org/2001/XMLSchema-instance";
                rootNode.Attributes.Append(xmlDoc.CreateAttribute("xs", "noNamespaceSchemaLocation", "http://www.w3.org/2001/XMLSchema-instance")).Value = "CurrentConfigDataStores.xsd";
                
                XmlNode Header = xmlDoc.CreateElement("Header");

                Header.AppendChild(xmlDoc.CreateElement("Configurator")).InnerText  = "TF6420 Database Configurator 3.0";
                
                string strDate = DateTime.Now.ToString("o");
                // The round-trip "o" format adds seven fractional digits and, for local time, a
                // UTC offset. Cutting at the first '.' keeps the date and the time to whole
                // seconds, which DateTime.Parse accepts on reading.
                strDate = strDate.Substring(0, strDate.IndexOf("."));

                Header.AppendChild(xmlDoc.CreateElement("Timestamp")).InnerText = strDate;
                Header.AppendChild(xmlDoc.CreateElement("FileVersion")).InnerText = this._FileVersion;
                Header.AppendChild(xmlDoc.CreateElement("TargetSystemNetID")).InnerText = this.TargetSystem;

                rootNode.AppendChild(Header);

                XmlNode GlobalConfig = xmlDoc.CreateElement("GlobalConfig");

                XmlNode GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "LogMode";
                GCfgNode.InnerText = this.Config.DBSrvSettings.LogMode.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "LogPath";
                GCfgNode.InnerText = this.Config.DBSrvSettings.LogPath;
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "MaxLogFileSize";
                GCfgNode.InnerText = this.Config.DBSrvSettings.LogMaxLength.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "Impersonate";
                // Written as "1" or "0", because the reader treats only "1" as true.
                GCfgNode.InnerText = this.Config.DBSrvSettings.Impersonate ? "1" : "0";
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "DBNULLAllowed";
                // bool.ToString() gives "True" or "False", and the reader compares in upper case
                // against "TRUE". WSTRINGSupportActive below works the same way.
                GCfgNode.InnerText = this.Config.DBSrvSettings.DBNULLAllowed.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "DBConnectionTimeout";
                GCfgNode.InnerText = this.Config.DBSrvSettings.DBConnectionTimeout.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "DBCommandTimeout";
                GCfgNode.InnerText = this.Config.DBSrvSettings.DBCommandTimeout.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "MaxByteArrayLength";
                GCfgNode.InnerText = this.Config.DBSrvSettings.MaxByteArrayLength.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "MaxStringLength";
                GCfgNode.InnerText = this.Config.DBSrvSettings.MaxStringLength.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "WSTRINGSupportActive";
                GCfgNode.InnerText = this.Config.DBSrvSettings.WSTRINGSupportActive.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "TimestampMode";
                GCfgNode.InnerText = this.Config.DBSrvSettings.TimestampMode.ToString();
                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "AdsStringEncoding";
                GCfgNode.InnerText = this.Config.DBSrvSettings.AdsStringEncoding;

                //Password section (stored encrypted)

                GCfgNode = GlobalConfig.AppendChild(xmlDoc.CreateElement("GCfg"));
                GCfgNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = "PwdInfos";
                
                XmlNode pwdNode = xmlDoc.CreateElement("Pwd");
                // The block is a Pwd element holding ConfigPwd and, when needed, DBPwds. Its inner
                // XML, without the Pwd tag, is later passed through EncryptString and becomes the
                // GCfg text. The reader parses that inner XML as a fragment.
                pwdNode.AppendChild(xmlDoc.CreateElement("ConfigPwd")).InnerText = this.ConfigPwd;

                XmlNode pwdDB = xmlDoc.CreateElement("DBPwds");

                foreach (IDatabase db in this.Config.DatabaseList.Values)
                {
                    // A non-ODBC database with Authentication gets one entry carrying only DBId;
                    // the reader assigns such an entry to Password. For example, database 2 gives
                    // <DBPwd DBId="2">.
                    if (db.Authentication)
                    {
                        if (db.DBType != E_DatabaseType.Database_Odbc)
                        {
                            XmlNode pwdRecordNode = xmlDoc.CreateElement("DBPwd");
                            pwdRecordNode.Attributes.Append(xmlDoc.CreateAttribute("DBId")).Value = db.ID.ToString();
                            pwdRecordNode.InnerText = db.Password;
                            pwdDB.AppendChild(pwdRecordNode);
                        }                        
                    }

                    // Every password-type parameter of any database gets its own entry with
                    // ParaName. The reader matches it to the "#PWD#" parameter of the same name.
                    foreach (ConnStringParameter csp in db.ParameterList)
                    {
                        if (csp.ParameterType == ConnStringParameter.ConnStringParameterType.password)
                        {
                            XmlNode pwdRecordNode = xmlDoc.CreateElement("DBPwd");
                            pwdRecordNode.Attributes.Append(xmlDoc.CreateAttribute("DBId")).Value = db.ID.ToString();
                            pwdRecordNode.Attributes.Append(xmlDoc.CreateAttribute("ParaName")).Value = csp.ParameterName;
                            pwdRecordNode.InnerText = csp.ParameterValue;
                            pwdDB.AppendChild(pwdRecordNode);
                        }
                    }
                }

                // DBPwds is added only when it has entries. The reader's lookup simply finds
                // nothing when it is absent.
                if (pwdDB.ChildNodes.Count > 0)
                {
                    pwdNode.AppendChild(pwdDB);
                }

                GCfgNode.InnerText = EncryptionClass.EncryptString(pwdNode.InnerXml);

                rootNode.AppendChild(GlobalConfig);

                //start base config

                XmlNode BaseConfig = xmlDoc.CreateElement("BaseConfig");

                //Databases
                XmlNode DataStores = xmlDoc.CreateElement("DataStores");
                XmlNode Databases = xmlDoc.CreateElement("Databases");

                foreach (IDatabase db in this.Config.DatabaseList.Values)
                {
                    // _ConfigFileType is FileType2_0 at this point, so CreateDatabaseNode writes
                    // the numeric Type attribute.
                    XmlNode Database = this.CreateDatabaseNode(db, xmlDoc);

                    Databases.AppendChild(Database);
                }

                DataStores.AppendChild(Databases);
                BaseConfig.AppendChild(DataStores);

                //ADS-Devices
                XmlNode Devices = xmlDoc.CreateElement("Devices");
                // Devices that Equals reports as equal are written only once. Each written device
                // is renumbered 1, 2, 3 and so on in write order, and this changes the ID of the
                // object held in AdsDeviceList while its dictionary key stays as it was. Example:
                // group devices 1, 2 and 3, where 1 equals 3, are written as DeviceId 1 and 2.
                List<IADSDevice> TmpADSDeviceList = new List<IADSDevice>();
                foreach (IADSDevice ADSDev in this.Config.AdsDeviceList.Values)
                {
                    if (!TmpADSDeviceList.Exists(delegate(IADSDevice a) { return a.Equals(ADSDev); }))
                    {
                        ADSDev.ID = (uint)(TmpADSDeviceList.Count + 1);
                        
                        XmlNode ADSDevice = this.CreateADSDeviceNode(ADSDev, xmlDoc);

                        Devices.AppendChild(ADSDevice);

                        TmpADSDeviceList.Add(ADSDev);
                    }
                }

                BaseConfig.AppendChild(Devices);

                XmlNode AutoLogGroups = xmlDoc.CreateElement("AutoLogGroups");

                //AutoLogGroups

                foreach (AutoLogGroup AutoLogGrp in this.Config.AutoLogGroupList.Values)
                {
                    XmlNode AutoLogGroup = xmlDoc.CreateElement("AutoLogGroup");

                    AutoLogGroup.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = AutoLogGrp.Name;

                    AutoLogGroup.AppendChild(xmlDoc.CreateElement("AutoLogGrpID")).InnerText = AutoLogGrp.ID.ToString();
                    // Written as the member name in upper case, which the reader compares in upper
                    // case. A StartMode value that no member defines makes GetName return null,
                    // ToUpper throw, and the whole write fail.
                    AutoLogGroup.AppendChild(xmlDoc.CreateElement("StartUp")).InnerText = Enum.GetName(typeof(E_StartMode), AutoLogGrp.StartMode).ToUpper();
                    AutoLogGroup.AppendChild(xmlDoc.CreateElement("Direction")).InnerText = Enum.GetName(typeof(E_WriteDirection), AutoLogGrp.WriteDirection);

                    
                    XmlNode WriteSettings = xmlDoc.CreateElement("WriteSettings");

                    WriteSettings.AppendChild(xmlDoc.CreateElement("WriteMode")).InnerText = Enum.GetName(typeof(E_WriteMode), AutoLogGrp.WriteMode);

                    // The ring buffer value and unit are written only for the two ring-buffer
                    // modes. For other modes the reader keeps its defaults.
                    if (AutoLogGrp.WriteMode == E_WriteMode.RINGBUFFER_COUNT ||
                        AutoLogGrp.WriteMode == E_WriteMode.RINGBUFFER_TIME)
                    {
                        WriteSettings.AppendChild(xmlDoc.CreateElement("RingBuffPara")).InnerText = AutoLogGrp.RingBuffParameter.ToString();
                        WriteSettings.AppendChild(xmlDoc.CreateElement("RingBuffParaUnit")).InnerText = AutoLogGrp.RingBuffParameterUnit.ToString();
                    }
                
                    AutoLogGroup.AppendChild(WriteSettings);

                    XmlNode SamplingSettings = AutoLogGroup.AppendChild(xmlDoc.CreateElement("SamplingSettings"));

                    // The member name is written here, and the reader upper-cases it before
                    // comparing against CYCLIC and ONCHANGE.
                    SamplingSettings.AppendChild(xmlDoc.CreateElement("SamplingMode")).InnerText = Enum.GetName(typeof(E_LogMode), AutoLogGrp.LogMode);
                    SamplingSettings.AppendChild(xmlDoc.CreateElement("SamplingRate")).InnerText = AutoLogGrp.CycleTime.ToString();

                    XmlNode Database = xmlDoc.CreateElement("Database");

                    Database.AppendChild(xmlDoc.CreateElement("DBId")).InnerText = AutoLogGrp.DBID.ToString();

                    XmlNode DatabaseTable = Database.AppendChild(xmlDoc.CreateElement("DBTable"));

                    // Throws when the group's DBTableID is not in TableList, which makes the write
                    // fail.
                    ITable tbl = this.Config.TableList[AutoLogGrp.DBTableID];

                    DatabaseTable.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = tbl.TableName;

                    DatabaseTable.AppendChild(xmlDoc.CreateElement("ID")).InnerText = tbl.ID.ToString();

                    DatabaseTable.AppendChild(xmlDoc.CreateElement("TableMode")).InnerText = Enum.GetName(typeof(E_TableMode), tbl.TableMode);

                    DatabaseTable.AppendChild(xmlDoc.CreateElement("FailoverTableName")).InnerText = tbl.FailOverTableName;

                    // Only CUSTOM tables carry columns. A STANDARD table writes no Columns element
                    // even if its list has entries.
                    if (tbl.TableMode == E_TableMode.CUSTOM)
                    {
                        if (tbl.Columns != null)
                        {
                            XmlNode Columns = DatabaseTable.AppendChild(xmlDoc.CreateElement("Columns"));
                            foreach (IColumn clmn in tbl.Columns)
                            {
                                XmlNode Column = Columns.AppendChild(xmlDoc.CreateElement("Column"));

                                Column.Attributes.Append(xmlDoc.CreateAttribute("Type")).Value = ((int)clmn.Type).ToString();
                                Column.Attributes.Append(xmlDoc.CreateAttribute("Mode")).Value = clmn.Mode.ToString();
                                Column.Attributes.Append(xmlDoc.CreateAttribute("SymbolID")).Value = clmn.MappedSymbolID.ToString();

                                Column.InnerText = clmn.Name;
                            }
                        }
                    }

                    if (tbl.AdditionalSettings.Count > 0)
                    {
                        XmlNode Parameters = DatabaseTable.AppendChild(xmlDoc.CreateElement("AdditionalParameter"));

                        foreach (AdditionalParameter para in tbl.AdditionalSettings)
                        {
                            XmlNode Parameter = Parameters.AppendChild(xmlDoc.CreateElement("Parameter"));
                            Parameter.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = para.ParameterName;
                            Parameter.Attributes.Append(xmlDoc.CreateAttribute("Value")).Value = para.ParameterValue;
                        }
                    }
                    AutoLogGroup.AppendChild(Database);

                    XmlNode Device = xmlDoc.CreateElement("Device");

                    // The group's device is found again by Equals among the written devices. The
                    // DeviceId written is therefore the renumbered ID from above, and the Timeout
                    // comes from that first equal device.
                    IADSDevice ADSDev = TmpADSDeviceList.Find(delegate(IADSDevice a) { return a.Equals(Config.AdsDeviceList[AutoLogGrp.ADSDevID]); });
                    
                    Device.AppendChild(xmlDoc.CreateElement("DeviceId")).InnerText = ADSDev.ID.ToString();
                    Device.AppendChild(xmlDoc.CreateElement("Timeout")).InnerText = ADSDev.Timeout.ToString();
                    

                    AutoLogGroup.AppendChild(Device);
                    
                    XmlNode Symbols = xmlDoc.CreateElement("Symbols");
                    
                    // Throws when SymbolListID has no list. Each AdsSymbol gets exactly six
                    // attributes, which matches the reader's check on the attribute count.
                    foreach (ISymbol Symbol in this.Config.SymbolsList[AutoLogGrp.SymbolListID])
                    {
                        XmlNode Symb = xmlDoc.CreateElement("AdsSymbol");

                        Symb.Attributes.Append(xmlDoc.CreateAttribute("ID")).InnerText = Symbol.ID.ToString();
                        Symb.Attributes.Append(xmlDoc.CreateAttribute("Type")).InnerText = Symbol.DataType;
                        Symb.Attributes.Append(xmlDoc.CreateAttribute("IGroup")).InnerText = Symbol.IndexGroup.ToString();
                        Symb.Attributes.Append(xmlDoc.CreateAttribute("IOffset")).InnerText = Symbol.IndexOffset.ToString();
                        Symb.Attributes.Append(xmlDoc.CreateAttribute("BitSize")).InnerText = Symbol.BitSize.ToString();
                        Symb.Attributes.Append(xmlDoc.CreateAttribute("AllocationName")).Value = Symbol.AllocationName;

                        Symb.InnerText = Symbol.Name;

                        Symbols.AppendChild(Symb);
                    }

                    AutoLogGroup.AppendChild(Symbols);

                    AutoLogGroups.AppendChild(AutoLogGroup);
                }

                BaseConfig.AppendChild(AutoLogGroups);

                rootNode.AppendChild(BaseConfig);
                
            }
            catch
            {
                hasError = true;
            }
            // True means failure. WriteConfigXML then returns false without opening the file.
            return hasError;
        }

        /// <summary>
        /// Write Config XML to file (File Version 1.0)
        /// </summary>
        /// <param name="rootNode">Start-Node of Xml-File</param>
        /// <param name="xmlDoc">Xml-Document</param>
        /// <returns></returns>
        private bool WriteConfigXML_V1_0(System.Xml.XmlNode rootNode, System.Xml.XmlDocument xmlDoc)
        {
            // Builds the flat 1.0 tree: Log and LogPath, Impersonate, one StartUp, an optional
            // encrypted PwdInfos, then Databases, AdsDevices and SymbolGroups. Direction and write
            // mode are merged into one text, and the log mode is repeated on each symbol. Tables
            // are represented only by each database's DBTable name. Returns true on any failure.
            bool hasError = false;
            try
            {
                System.Xml.XmlNode tmpNode;
                bool PWDRequired = false;

                string stringVal;

                // A password block is needed as soon as any database uses authentication.
                foreach (IDatabase db in this.Config.DatabaseList.Values)
                {
                    if (db.Authentication)
                    {
                        PWDRequired = true;
                        break;
                    }
                }

                // Log and LogPath are written only when LogMode is above 0. A file written with
                // LogMode 0 reads back as 0, and its LogPath is not stored.
                if (this.Config.DBSrvSettings.LogMode > 0)
                {
                    rootNode.AppendChild(xmlDoc.CreateElement("Log")).InnerText = this.Config.DBSrvSettings.LogMode.ToString();
                    XmlNode Logpath = rootNode.AppendChild(xmlDoc.CreateElement("LogPath"));
                    Logpath.InnerText = this.Config.DBSrvSettings.LogPath;
                    Logpath.Attributes.Append(xmlDoc.CreateAttribute("MaxFileLength")).Value = this.Config.DBSrvSettings.LogMaxLength.ToString();
                }
                if (this.Config.DBSrvSettings.Impersonate)
                {
                    rootNode.AppendChild(xmlDoc.CreateElement("Impersonate")).InnerText = "1";
                }

                // The layout holds a single StartUp. If any group auto-starts, "AutoStart" is
                // written, and on the next read every group gets AutoStart. For example, groups A
                // (AutoStart) and B (Manual) both read back as AutoStart.
                stringVal = "Manual";
                if (this.Config.AutoLogGroupList.Count > 0)
                {
                    foreach (AutoLogGroup ASL in this.Config.AutoLogGroupList.Values)
                    {
                        if (ASL.StartMode == E_StartMode.AutoStart)
                        {
                            stringVal = "AutoStart";
                            break;
                        }
                    }
                }

                rootNode.AppendChild(xmlDoc.CreateElement("StartUp")).InnerText = stringVal;

                //PWDs
                System.Xml.XmlNode pwdNode = xmlDoc.CreateElement("PwdInfos");
                System.Xml.XmlNode DBPwdNodes = xmlDoc.CreateElement("DBPwds");
                System.Xml.XmlNode cryptNode = xmlDoc.CreateElement("Pwd");

                System.Xml.XmlNode DatabasesNode = xmlDoc.CreateElement("Databases");
                System.Xml.XmlNode AdsDevicesNode = xmlDoc.CreateElement("AdsDevices");
                System.Xml.XmlNode SymbolGroupsNode = xmlDoc.CreateElement("SymbolGroups");

                // ConfigPwd is written only under the same condition that adds the whole PwdInfos
                // element further down. With no authenticated database and an empty ConfigPwd, the
                // file has no PwdInfos at all.
                if (PWDRequired || this.ConfigPwd != "")
                {
                    cryptNode.AppendChild(xmlDoc.CreateElement("ConfigPwd")).InnerText = this.ConfigPwd;
                }

                //Databases
                foreach (IDatabase db in this.Config.DatabaseList.Values)
                {
                    if (db.Authentication)
                    {
                        tmpNode = xmlDoc.CreateElement("DBPwd");

                        // Password entries in this layout use the attribute "Id", which is what
                        // the 1.0 reader queries.
                        tmpNode.Attributes.Append(xmlDoc.CreateAttribute("Id")).Value = db.ID.ToString();
                        tmpNode.InnerText = db.Password;

                        DBPwdNodes.AppendChild(tmpNode);
                    }

                    System.Xml.XmlNode newDBNode = xmlDoc.CreateElement("Database");

                    stringVal = String.Empty;
                    // Types not listed fall back to the member name. ODP_Oracle, for example,
                    // becomes "ODP_Oracle", which the reader accepts.
                    switch (db.DBType)
                    {
                        case E_DatabaseType.MS_Compact_Server:
                            stringVal = "Mobile-Server";
                            break;
                        case E_DatabaseType.MS_Access:
                            stringVal = "Access";
                            break;
                        case E_DatabaseType.MS_Server:
                            stringVal = "Sequal-Server";
                            break;
                        case E_DatabaseType.MS_Excel:
                            stringVal = "Excel";
                            break;
                        case E_DatabaseType.AzureSQL:
                            stringVal = "AzureSQL";
                            break;
                        case E_DatabaseType.AS400ISeries:
                            stringVal = "ODBC_AS400ISeries";
                            break;
                        case E_DatabaseType.Database_OleDB:
                            stringVal = "OleDBConn";
                            break;
                        case E_DatabaseType.Database_Odbc:
                            stringVal = "OdbcConn";
                            break;
                        case E_DatabaseType.SQLite:
                            stringVal = "SQLite";
                            break;
                        case E_DatabaseType.ASCII:
                            stringVal = "ASCII";
                            break;
                        case E_DatabaseType.ODBC_MySQL:
                            stringVal = "ODBC_MySQL";
                            break;
                        case E_DatabaseType.ODBC_PostgreSQL:
                            stringVal = "ODBC_PostgreSQL";
                            break;
                        case E_DatabaseType.ODBC_Oracle:
                            stringVal = "ODBC_Oracle";
                            break;
                        case E_DatabaseType.ODBC_DB2:
                            stringVal = "ODBC_DB2";
                            break;
                        case E_DatabaseType.ODBC_InterBase:
                            stringVal = "ODBC_InterBase";
                            break;
                        case E_DatabaseType.ODBC_Firebird:
                            stringVal = "ODBC_Firebird";
                            break;
                        case E_DatabaseType.XML:
                            stringVal = "XML";
                            break;
                        case E_DatabaseType.OCI_Oracle:
                            stringVal = "OCI_Oracle";
                            break;
                        case E_DatabaseType.NET_MySQL:
                            stringVal = "NET_MySQL";
                            break;
                        default:
                            stringVal = Enum.GetName(typeof(E_DatabaseType), db.DBType);
                            break;
                    }
                    newDBNode.Attributes.Append(xmlDoc.CreateAttribute("Type")).Value = stringVal;
                    // NONE matches neither case, so no ValueType attribute is written for it.
                    switch (db.DBValueType)
                    {
                        case E_ValueType.Alphanumeric:
                            newDBNode.Attributes.Append(xmlDoc.CreateAttribute("ValueType")).Value = "Double";
                            break;

                        case E_ValueType.ByteStream:
                            newDBNode.Attributes.Append(xmlDoc.CreateAttribute("ValueType")).Value = "Bytes";
                            break;

                        default:
                            break;
                    }

                    newDBNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = db.Name;
                    // The element placement mirrors how the reader interprets DBUrl and DBServer.
                    // For MS_Server, DBServer holds ServerName and DBUrl holds DatabaseName, and
                    // the reader maps DBUrl back to DatabaseName for non-file types. File-based
                    // types put the path in DBUrl.
                    switch (db.DBType)
                    {
                        case E_DatabaseType.Database_OleDB:
                        case E_DatabaseType.Database_Odbc:
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBId")).InnerText = db.ID.ToString();
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBServer")).InnerText = "";
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBProvider")).InnerText = db.Provider;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBUrl")).InnerText = "";
                            break;
                        case E_DatabaseType.MS_Compact_Server:
                        case E_DatabaseType.ASCII:
                        case E_DatabaseType.XML:
                        case E_DatabaseType.SQLite:
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBId")).InnerText = db.ID.ToString();
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBServer")).InnerText = db.DatabaseName;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBProvider")).InnerText = db.Provider;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBUrl")).InnerText = db.ServerName;

                            // For SQLite the user ID is written only with authentication on, and
                            // the reader then turns authentication on again because the ID is
                            // non-empty.
                            if (db.DBType == E_DatabaseType.SQLite && db.Authentication)
                            {
                                    newDBNode.AppendChild(xmlDoc.CreateElement("DBUserId")).InnerText = db.UserID;
                            }
                            break;

                        case E_DatabaseType.MS_Server:
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBId")).InnerText = db.ID.ToString();
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBServer")).InnerText = db.ServerName;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBProvider")).InnerText = db.Provider;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBUrl")).InnerText = db.DatabaseName;

                            if (db.Authentication)
                            {
                                newDBNode.AppendChild(xmlDoc.CreateElement("DBSystemDB")).InnerText = db.SystemDB;
                                newDBNode.AppendChild(xmlDoc.CreateElement("DBUserId")).InnerText = db.UserID;
                            }

                            break;

                        case E_DatabaseType.MS_Access:
                        case E_DatabaseType.MS_Excel:
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBId")).InnerText = db.ID.ToString();
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBProvider")).InnerText = db.Provider;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBUrl")).InnerText = db.ServerName;

                            if (db.Authentication)
                            {
                                newDBNode.AppendChild(xmlDoc.CreateElement("DBSystemDB")).InnerText = db.SystemDB;
                                newDBNode.AppendChild(xmlDoc.CreateElement("DBUserId")).InnerText = db.UserID;
                            }
                            break;

                        case E_DatabaseType.ODBC_MySQL:
                        case E_DatabaseType.ODBC_PostgreSQL:
                        case E_DatabaseType.ODBC_Oracle:
                        case E_DatabaseType.ODBC_DB2:
                        case E_DatabaseType.ODBC_InterBase:
                        case E_DatabaseType.ODBC_Firebird:
                        case E_DatabaseType.OCI_Oracle:
                        case E_DatabaseType.NET_MySQL:
                        case E_DatabaseType.AzureSQL:
                        case E_DatabaseType.AS400ISeries:
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBId")).InnerText = db.ID.ToString();
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBServer")).InnerText = db.ServerName;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBDatabase")).InnerText = db.DatabaseName;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBDriver")).InnerText = db.Driver;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBUserId")).InnerText = db.UserID;
                            // Written for these types even when it is 0. The reader parses "0" and
                            // gives Port 0.
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBPort")).InnerText = db.Port.ToString();
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBProtocol")).InnerText = db.Protocol;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBScheme")).InnerText = db.Scheme;
                            newDBNode.AppendChild(xmlDoc.CreateElement("DBSequence")).InnerText = db.Sequence;
                            if (db.DBType == E_DatabaseType.ODBC_InterBase || db.DBType == E_DatabaseType.ODBC_Firebird)
                            {
                                newDBNode.AppendChild(xmlDoc.CreateElement("DBClientDll")).InnerText = db.FireBird_ClientDLLPath;
                            }
                            break;
                    }

                    // Every database carries DBTable, because the reader builds each symbol
                    // group's table from this name.
                    newDBNode.AppendChild(xmlDoc.CreateElement("DBTable")).InnerText = db.TableName;

                    DatabasesNode.AppendChild(newDBNode);
                }

                //ADS Devices
                foreach (IADSDevice ADSDev in this.Config.AdsDeviceList.Values)
                {
                    System.Xml.XmlNode ADSDevice = xmlDoc.CreateElement("AdsDevice");

                    ADSDevice.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = ADSDev.Name;

                    ADSDevice.AppendChild(xmlDoc.CreateElement("AdsId")).InnerText = ADSDev.ID.ToString();
                    ADSDevice.AppendChild(xmlDoc.CreateElement("NetID")).InnerText = ADSDev.DeviceNetID.ToString();
                    ADSDevice.AppendChild(xmlDoc.CreateElement("Port")).InnerText = ADSDev.DevicePort.ToString();
                    ADSDevice.AppendChild(xmlDoc.CreateElement("Timeout")).InnerText = ADSDev.Timeout.ToString();
                    ADSDevice.AppendChild(xmlDoc.CreateElement("ADSReadWriteSetting")).InnerText = ((int)ADSDev.ConnectionType).ToString();

                    AdsDevicesNode.AppendChild(ADSDevice);
                }

                //AutoLogGroups
                foreach (AutoLogGroup ASL in this.Config.AutoLogGroupList.Values)
                {
                    System.Xml.XmlNode AutoLogGroup = xmlDoc.CreateElement("SymbolGroup");

                    AutoLogGroup.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = ASL.Name;

                    //Direction

                    XmlNode LogGroupDirectionNode = AutoLogGroup.AppendChild(xmlDoc.CreateElement("Direction"));

                    // Example: DeviceAsSource with RINGBUFFER_TIME gives "ADS_to_DB_RINGBUFFER"
                    // with the single attribute RingBuffMode="Time", followed by a RingBuffTime
                    // element. The reader reads the first attribute and needs Direction to come
                    // first. DeviceAsTarget always gives "DB_to_ADS", and the reader sets APPEND
                    // for it.
                    if (ASL.WriteDirection == E_WriteDirection.DeviceAsSource)
                    {
                        switch (ASL.WriteMode)
                        {
                            case E_WriteMode.APPEND:
                                LogGroupDirectionNode.InnerText = "ADS_to_DB_APPEND";
                                break;

                            case E_WriteMode.UPDATE:
                                LogGroupDirectionNode.InnerText = "ADS_to_DB_UPDATE";
                                break;

                            case E_WriteMode.RINGBUFFER_COUNT:
                                LogGroupDirectionNode.InnerText = "ADS_to_DB_RINGBUFFER";
                                LogGroupDirectionNode.Attributes.Append(xmlDoc.CreateAttribute("RingBuffMode")).Value = "Count";
                                AutoLogGroup.AppendChild(xmlDoc.CreateElement("RingBuffCount")).InnerText = ASL.RingBuffParameter.ToString();
                                break;

                            case E_WriteMode.RINGBUFFER_TIME:
                                LogGroupDirectionNode.InnerText = "ADS_to_DB_RINGBUFFER";
                                LogGroupDirectionNode.Attributes.Append(xmlDoc.CreateAttribute("RingBuffMode")).Value = "Time";
                                AutoLogGroup.AppendChild(xmlDoc.CreateElement("RingBuffTime")).InnerText = ASL.RingBuffParameter.ToString();
                                break;
                        }
                    }
                    else if (ASL.WriteDirection == E_WriteDirection.DeviceAsTarget)
                    {
                        LogGroupDirectionNode.InnerText = "DB_to_ADS";
                    }

                    //SymbolGroupInfo

                    AutoLogGroup.AppendChild(xmlDoc.CreateElement("SymGrpID")).InnerText = ASL.ID.ToString();

                    AutoLogGroup.AppendChild(xmlDoc.CreateElement("CycleTime")).InnerText = ASL.CycleTime.ToString();

                    AutoLogGroup.AppendChild(xmlDoc.CreateElement("AdsId")).InnerText = ASL.ADSDevID.ToString();

                    // Only the database ID is stored. The table is rebuilt from that database's
                    // DBTable on reading, so custom columns and table parameters have no place in
                    // this layout.
                    AutoLogGroup.AppendChild(xmlDoc.CreateElement("DBId")).InnerText = ASL.DBID.ToString();

                    //Symbols

                    XmlNode AutoLogGroupSymbols = xmlDoc.CreateElement("Symbols");

                    foreach (ISymbol Symbol in this.Config.SymbolsList[ASL.SymbolListID])
                    {
                        XmlNode Symb = xmlDoc.CreateElement("Symbol");

                        Symb.AppendChild(xmlDoc.CreateElement("DBName")).InnerText = Symbol.AllocationName;

                        Symb.AppendChild(xmlDoc.CreateElement("Name")).InnerText = Symbol.Name;

                        Symb.AppendChild(xmlDoc.CreateElement("Type")).InnerText = Symbol.DataType;

                        Symb.AppendChild(xmlDoc.CreateElement("IGroup")).InnerText = Symbol.IndexGroup.ToString();

                        Symb.AppendChild(xmlDoc.CreateElement("IOffset")).InnerText = Symbol.IndexOffset.ToString();

                        Symb.AppendChild(xmlDoc.CreateElement("BitSize")).InnerText = Symbol.BitSize.ToString();

                        // The log mode is stored per symbol as "3" for cyclic and "4" for
                        // onChange. Other modes write no DBLogMode, and neither does a group
                        // without symbols.
                        switch (ASL.LogMode)
                        {
                            case E_LogMode.cyclic:
                                Symb.AppendChild(xmlDoc.CreateElement("DBLogMode")).InnerText = "3";
                                break;

                            case E_LogMode.onChange:
                                Symb.AppendChild(xmlDoc.CreateElement("DBLogMode")).InnerText = "4";
                                break;
                        }

                        AutoLogGroupSymbols.AppendChild(Symb);
                    }

                    AutoLogGroup.AppendChild(AutoLogGroupSymbols);

                    SymbolGroupsNode.AppendChild(AutoLogGroup);
                }

                if (PWDRequired || this.ConfigPwd != "")
                {
                    if (DBPwdNodes.ChildNodes.Count > 0)
                    {
                        cryptNode.AppendChild(DBPwdNodes);
                    }

                    // The inner XML of the Pwd element, meaning ConfigPwd and DBPwds, is passed
                    // through EncryptString and stored as the text of PwdInfos. The 1.0 reader
                    // reverses this with DecryptString.
                    pwdNode.InnerText = EncryptionClass.EncryptString(cryptNode.InnerXml);

                    rootNode.AppendChild(pwdNode);
                }

                rootNode.AppendChild(DatabasesNode);
                rootNode.AppendChild(AdsDevicesNode);
                rootNode.AppendChild(SymbolGroupsNode);

                xmlDoc.AppendChild(rootNode);
            }
            catch
            {
                hasError = true;
            }
            return hasError;
        }

        /// <summary>
        /// Creates new config file
        /// </summary>
        /// <returns>true in case of success</returns>
        private bool CreateEmptyConfig()
        {
            // Fixes the layout to 2.1 and builds server settings from the folder of the entry
            // assembly. It then writes whatever _Config currently holds through WriteConfigXML(),
            // to ConfigPath with the default net ID. Any exception here, for example when there is
            // no entry assembly, reaches the catch of ReadConfigXML(string), which returns false.
            this.FileVersion = "2.1";
            this.ConfigFileType = ConfigurationFileType.FileType2_0;

            DirectoryInfo tmpDir = new DirectoryInfo(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));

            this.Config.DBSrvSettings = new ServerSettings(true, tmpDir.FullName);

            return this.WriteConfigXML();
        }

        /// <summary>
        /// Adds a database configuration temporarily, including name of the configuration
        /// </summary>
        /// <param name="db">Database to add</param>
        /// <returns></returns>
        public bool AddDatabaseConfig(Database db)
        {
            // Only fills an empty name, for example "Database 4" with a space, and then delegates.
            if (String.IsNullOrEmpty(db.Name))
            {
                db.Name = "Database " + db.ID;
            }

            return this.AddDatabaseConfig(db, db.Name);
        }

        /// <summary>
        /// Adds a database configuration temporarily
        /// </summary>
        /// <param name="db">Databaseconfiguration</param>
        /// <param name="DBConnectionName">database-settings name</param>
        /// <returns></returns>
        public bool AddDatabaseConfig(Database db, string DBConnectionName)
        {
            // Edits the file on disk directly and leaves _Config.DatabaseList unchanged. It loads
            // ConfigPath, appends a node built for the current layout, writes any password entries
            // into the encrypted block and saves. There is no catch, so a missing file or
            // container node lets the exception reach the caller.
            db.Name = DBConnectionName;
            XmlDocument xmldoc = new XmlDocument();

            xmldoc.Load(this.ConfigPath);

            XmlNode databaseNode;

            if (this._ConfigFileType == ConfigurationFileType.FileType1_0) //File Version 1.0
            {
                // Version 1.0 keeps databases in the first Databases element found anywhere in the
                // document, while 2.x nests them under BaseConfig/DataStores.
                databaseNode = xmldoc.SelectSingleNode("//Databases");
            }
            else //File Version 2.0, 2.1
            {
                databaseNode = xmldoc.SelectSingleNode("//BaseConfig/DataStores/Databases");
            }
            
            XmlNode tmpNode = this.CreateDatabaseNode(db, xmldoc);

            databaseNode.AppendChild(tmpNode);

            bool AddPwdPara = false;

            //Check AdditionalParameterList for password-Parameter
            foreach(ConnStringParameter csp in db.ParameterList)
            {
                if(csp.ParameterType == ConnStringParameter.ConnStringParameterType.password)
                {
                    AddPwdPara = true;
                    break;
                }
            }

            // Passwords are stored either for an authenticated non-ODBC database or when any
            // parameter is of the password type. When a database has both, CreatePassword receives
            // true and writes only the per-parameter entries.
            if ((db.Authentication && db.DBType != E_DatabaseType.Database_Odbc) || AddPwdPara)
            {
                this.CreatePassword(db, AddPwdPara, xmldoc);
            }

            xmldoc.Save(this.ConfigPath);

            return false;
        }

        /// <summary>
        /// Deletes a Database-Configuration from the Configuration file
        /// </summary>
        /// <param name="id">ID of the Configuration</param>
        public void DeleteDatabase(uint id)
        {
            // Acts only on IDs present in _Config. The XPath follows the 2.x path
            // DataStores/Databases, so for a 1.0 file the node is not found and the file stays
            // unchanged, while the entry is still removed from memory below.
            if (this._Config.DatabaseList.ContainsKey(id))
            {
                XmlDocument doc = new XmlDocument();

                doc.Load(this.ConfigPath);

                XmlNode databaseNode = doc.SelectSingleNode(string.Format("//DataStores/Databases/Database[DBId='{0}']",id.ToString()));

                if (databaseNode != null)
                {
                    //masking section
                    XmlNode pwdInfoNode = doc.SelectSingleNode("//PwdInfos");

                    if (pwdInfoNode != null)
                    {
                        // The block is decrypted in place. The code expects ConfigPwd as the first
                        // child and DBPwds as the second, which is the order the 2.x writer
                        // produces. Only the first DBPwd carrying this DBId is found and removed.
                        // The remaining XML is then passed through EncryptString and stored back
                        // before saving.
                        pwdInfoNode.InnerXml = EncryptionClass.DecryptString(pwdInfoNode.InnerText);

                        XmlNode dbPwdNode = null;
                        if ((dbPwdNode = pwdInfoNode.ChildNodes[0].SelectSingleNode(string.Format("//DBPwd[@DBId='{0}']", id.ToString()))) != null)
                        {
                            pwdInfoNode.ChildNodes[1].RemoveChild(dbPwdNode);
                        }

                        pwdInfoNode.InnerXml = EncryptionClass.EncryptString(pwdInfoNode.InnerXml);
                    }
                    
                    // Removes the node from the first Databases element in the document, which is
                    // where the 2.x writer places every database.
                    doc.SelectSingleNode("//Databases").RemoveChild(databaseNode);

                    doc.Save(this.ConfigPath);
                }

                this._Config.DatabaseList.Remove(id);
            }
        }

        /// <summary>
        /// Adds an ADS-Device configuration, including a custom name for the ADS-Device
        /// </summary>
        /// <param name="dev">Ads-Device to add</param>
        /// <returns></returns>
        public bool AddADSDeviceConfig(ADSDevice dev)
        {
            // Only fills an empty name, for example "ADSDevice 2" with a space, and then
            // delegates.
            if(string.IsNullOrEmpty(dev.Name))
            {
                dev.Name = "ADSDevice " + dev.ID;
            }
            return this.AddADSDeviceConfig(dev, dev.Name);
        }

        /// <summary>
        /// Add a ADSDevice to the ConfigFile
        /// </summary>
        /// <param name="ADSDevCfg">Ads-Device to add</param>
        /// <param name="AdsDevName">ADS-Device settings name</param>
        /// <returns></returns>
        public bool AddADSDeviceConfig(ADSDevice ADSDevCfg, string AdsDevName)
        {
            // Like AddDatabaseConfig, this patches the file on disk and leaves _Config unchanged.
            // The container path depends on ConfigFileType, and a missing file or container throws
            // to the caller.
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.Load(this.ConfigPath);

            XmlNode ADSDevicesNode;

            if (this._ConfigFileType == ConfigurationFileType.FileType1_0)
            {
                ADSDevicesNode = xmlDoc.SelectSingleNode("//AdsDevices");
            }
            else
            {
                ADSDevicesNode = xmlDoc.SelectSingleNode("//BaseConfig/Devices");
            }
            
            XmlNode ADSDeviceNode = this.CreateADSDeviceNode(ADSDevCfg, xmlDoc);

            ADSDevicesNode.AppendChild(ADSDeviceNode);

            xmlDoc.Save(this.ConfigPath);

            return false;
        }

        /// <summary>
        /// Create a XmlNode containing database configuration
        /// </summary>
        /// <param name="db">Database to generat a configuration Xml-Fragment oF</param>
        /// <param name="xmlDoc"> XmlDocument Object for teh creation of XmlNodes </param>
        /// <returns>Serialized XmlNode</returns>
        private XmlNode CreateDatabaseNode(IDatabase db, XmlDocument xmlDoc)
        {
            // Shared by the 2.x writer and AddDatabaseConfig, with the layout taken from
            // _ConfigFileType. In 1.0 mode the Type attribute is a name, ValueType is added and
            // DBTable is written. Otherwise Type is the enum's number. Most elements appear only
            // when their value is non-empty or non-zero, and DBAuthentication is always written.
            // Password parameters carry the "#PWD#" marker instead of their value.
            XmlNode retNode = xmlDoc.CreateElement("Database");

            if (this._ConfigFileType == ConfigurationFileType.FileType1_0)
            {

                string DBType = String.Empty;

                switch (db.DBType)
                {
                    case E_DatabaseType.MS_Compact_Server:
                        DBType = "Mobile-Server";
                        break;

                    case E_DatabaseType.MS_Access:
                        DBType = "Access";
                        break;

                    case E_DatabaseType.MS_Server:
                        DBType = "Sequal-Server";
                        break;

                    case E_DatabaseType.ASCII:
                        DBType = "ASCII";
                        break;

                    case E_DatabaseType.ODBC_MySQL:
                        DBType = "ODBC_MySQL";
                        break;

                    case E_DatabaseType.ODBC_PostgreSQL:
                        DBType = "ODBC_PostgreSQL";
                        break;

                    case E_DatabaseType.ODBC_Oracle:
                        DBType = "ODBC_Oracle";
                        break;

                    case E_DatabaseType.ODBC_DB2:
                        DBType = "ODBC_DB2";
                        break;

                    case E_DatabaseType.ODBC_InterBase:
                        DBType = "ODBC_InterBase";
                        break;

                    case E_DatabaseType.ODBC_Firebird:
                        DBType = "ODBC_Firebird";
                        break;

                    case E_DatabaseType.XML:
                        DBType = "XML";
                        break;

                    case E_DatabaseType.OCI_Oracle:
                        DBType = "Oci_Oracle";
                        break;

                    case E_DatabaseType.ODP_Oracle:
                        DBType = "Odp_Oracle";
                        break;

                    case E_DatabaseType.NET_MySQL:
                        DBType = "NET_MySQL";
                        break;

                    case E_DatabaseType.MongoDb:
                        DBType = "MongoDB";
                        break;
                    case E_DatabaseType.SQLite:
                        DBType = "SQLite";
                        break;
                    case E_DatabaseType.Database_Odbc:
                        DBType = "OdbcConn";
                        break;
                }

                retNode.Attributes.Append(xmlDoc.CreateAttribute("Type")).Value = DBType;
                // The enum's number decides, so value 0 writes "Double" and any other value writes
                // "Bytes". The 1.0 reader maps these back to Alphanumeric and ByteStream.
                retNode.Attributes.Append(xmlDoc.CreateAttribute("ValueType")).Value = ((int)db.DBValueType == 0) ? "Double" : "Bytes";
                if (!string.IsNullOrEmpty(db.TableName))
                {
                    retNode.AppendChild(xmlDoc.CreateElement("DBTable")).InnerText = db.TableName;
                }
            }
            else
            {
                retNode.Attributes.Append(xmlDoc.CreateAttribute("Type")).Value = ((int)db.DBType).ToString();
            }

            retNode.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = db.Name;

            retNode.AppendChild(xmlDoc.CreateElement("DBId")).InnerText = db.ID.ToString();

            if (!string.IsNullOrEmpty(db.ServerName))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBServer")).InnerText = db.ServerName;
            }

            if (!string.IsNullOrEmpty(db.Provider))
            {
                // The provider is written only when DriverType is Unknown or OleDB. For other
                // driver types it is left out even when it is set.
                if (db.DriverType == E_DriverType.Unknown || db.DriverType == E_DriverType.OleDB)
                {
                    retNode.AppendChild(xmlDoc.CreateElement("DBProvider")).InnerText = db.Provider;
                }
            }

            if (!string.IsNullOrEmpty(db.DatabaseName))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBDatabase")).InnerText = db.DatabaseName;
            }

            if (!string.IsNullOrEmpty(db.SystemDB))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBSystemDB")).InnerText = db.SystemDB;
            }

            if (!string.IsNullOrEmpty(db.UserID))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBUserId")).InnerText = db.UserID;
            }

            // Written as "True" or "False", which the 2.x reader parses with bool.TryParse.
            retNode.AppendChild(xmlDoc.CreateElement("DBAuthentication")).InnerText = db.Authentication.ToString();

            if (!string.IsNullOrEmpty(db.Driver))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBDriver")).InnerText = db.Driver;
            }

            if (db.Port > 0)
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBPort")).InnerText = db.Port.ToString();
            }

            if (!string.IsNullOrEmpty(db.Protocol))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBProtocol")).InnerText = db.Protocol;
            }

            if (!string.IsNullOrEmpty(db.Scheme))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBScheme")).InnerText = db.Scheme;
            }

            if (!string.IsNullOrEmpty(db.FireBird_ClientDLLPath))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBClientDll")).InnerText = db.FireBird_ClientDLLPath;
            }

            if (!string.IsNullOrEmpty(db.Sequence))
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBSequence")).InnerText = db.Sequence;
            }

            if (!string.IsNullOrEmpty(db.ASCIISeparator))
            {
                retNode.AppendChild(xmlDoc.CreateElement("ASCIISeparator")).InnerText = db.ASCIISeparator;
            }

            // The value type is written only together with the old ASCII format flag. When that
            // flag is off, the 2.x reader leaves DBValueType at its default.
            if (db.OLDASCIIFormat)
            {
                retNode.AppendChild(xmlDoc.CreateElement("OLDASCIIFormat")).InnerText = db.OLDASCIIFormat.ToString();

                if (db.DBValueType != E_ValueType.NONE)
                {
                    retNode.AppendChild(xmlDoc.CreateElement("DBValueType")).InnerText = Enum.GetName(typeof(E_ValueType), db.DBValueType);
                }
            }

            if (db.DriverType != E_DriverType.Unknown)
            {
                retNode.AppendChild(xmlDoc.CreateElement("DriverType")).InnerText = db.DriverType.ToString();
            }

            if (db.DBType == E_DatabaseType.Database_Odbc)
            {
                retNode.AppendChild(xmlDoc.CreateElement("DBOdbcPredefinedType")).InnerText = db.OdbcSubType.ToString();
            }

            if (db.FailOverDB)
            {
                retNode.AppendChild(xmlDoc.CreateElement("FailOverDBID")).InnerText = db.FailOverDBID.ToString();
            }

            if (db.ParameterList.Count > 0)
            {
                XmlNode para = retNode.AppendChild(xmlDoc.CreateElement("AdditionalParameter"));

                foreach (ConnStringParameter csp in db.ParameterList)
                {
                    XmlNode parameter = para.AppendChild(xmlDoc.CreateElement("Parameter"));
                    parameter.Attributes.Append(xmlDoc.CreateAttribute("Name")).Value = csp.ParameterName;

                    if (csp.ParameterType != ConnStringParameter.ConnStringParameterType.password)
                    {
                        parameter.Attributes.Append(xmlDoc.CreateAttribute("Value")).Value = csp.ParameterValue;
                    }
                    else
                    {
                        // The real value goes into the encrypted password block, either through
                        // CreatePassword or through the 2.x writer's per-parameter entries. The
                        // reader recognizes this marker, creates an empty password parameter and
                        // fills it from that block.
                        parameter.Attributes.Append(xmlDoc.CreateAttribute("Value")).Value = "#PWD#";
                    }
                    
                }
            }

            if (db.AuthenticationMechanism != E_AuthenticationMechanism.None)
            {
                retNode.AppendChild(xmlDoc.CreateElement("AuthenticationMechanism")).InnerText = db.AuthenticationMechanism.ToString();
            }

            // Encrypt and TrustServerCertificate are written only for MS_Server with
            // UserNamePassword. This is also the mechanism the 2.x reader falls back to when a
            // file names Ssl for MS_Server.
            if (db.DBType == E_DatabaseType.MS_Server && db.AuthenticationMechanism == E_AuthenticationMechanism.UserNamePassword)
            {
                retNode.AppendChild(xmlDoc.CreateElement("Encrypt")).InnerText = db.Encrypt.ToString();
                retNode.AppendChild(xmlDoc.CreateElement("TrustServerCertificate")).InnerText = db.TrustServerCertificate.ToString();
            }

            if (!string.IsNullOrEmpty(db.SslCa))
            {
                retNode.AppendChild(xmlDoc.CreateElement("SslCa")).InnerText = db.SslCa;
            }

            if (!string.IsNullOrEmpty(db.SslCertFilePath))
            {
                retNode.AppendChild(xmlDoc.CreateElement("SslCertificateFilePath")).InnerText = db.SslCertFilePath;
            }

            if (!string.IsNullOrEmpty(db.SslCertPassword))
            {
                // The check is on the plain SslCertPassword, but the text written is
                // EncryptedSslCertPassword, which the reader stores back unchanged. Token below
                // follows the same pattern.
                retNode.AppendChild(xmlDoc.CreateElement("SslCertPassword")).InnerText = db.EncryptedSslCertPassword;
            }

            if (!string.IsNullOrEmpty(db.Token))
            {
                retNode.AppendChild(xmlDoc.CreateElement("Token")).InnerText = db.EncryptedToken;
            }

            if (!string.IsNullOrEmpty(db.ConnectionStringType))
            {
                retNode.AppendChild(xmlDoc.CreateElement("ConnectionStringType")).InnerText = db.ConnectionStringType;
            }

            return retNode;
        }

        /// <summary>
        /// Creates the password
        /// </summary>
        /// <param name="db"> Database that has the password</param>
        /// <param name="pwdParaList">defines if extra Para-List is available or not</param>
        /// <param name="xmldoc">XmlDocument, where the password should be written to</param>
        private void CreatePassword(IDatabase db, bool pwdParaList, XmlDocument xmldoc)
        {
            // Finds the password block for the current layout, or creates one holding an empty
            // ConfigPwd. When found, the block is decrypted into child nodes first. Entries for
            // this database are then added or updated in DBPwds. Finally the block is encrypted
            // again and placed back into the document, replacing the old block or being inserted
            // as a new one.
            XmlNode PWDnode;

            if (this._ConfigFileType == ConfigurationFileType.FileType1_0)
            {
                PWDnode = xmldoc.SelectSingleNode("//PwdInfos");
            }
            else
            {
                PWDnode = xmldoc.SelectSingleNode("//Configuration/GlobalConfig/GCfg[@Name='PwdInfos']");
            }


            if (PWDnode == null)
            {
                if (this._ConfigFileType == ConfigurationFileType.FileType1_0)
                {
                    PWDnode = xmldoc.CreateElement("PwdInfos");
                    PWDnode.AppendChild(xmldoc.CreateElement("ConfigPwd"));
                }
                else
                {
                    PWDnode = xmldoc.CreateElement("GCfg");
                    PWDnode.Attributes.Append(xmldoc.CreateAttribute("Name")).Value = "PwdInfos";
                    PWDnode.AppendChild(xmldoc.CreateElement("ConfigPwd"));
                }
            }
            else
            {
                PWDnode.InnerXml = EncryptionClass.DecryptString(PWDnode.InnerText);
            }

            XmlNode PWDs;
            //PWDs
            if (PWDnode.ChildNodes.Count > 1)
            {
                // More than one child is taken to mean DBPwds exists beside ConfigPwd. The "//"
                // query searches from the document root, which works because a found block is
                // already part of the document.
                PWDs = PWDnode.SelectSingleNode("//DBPwds");
            }

            else
            {
                PWDs = xmldoc.CreateElement("DBPwds");
            }

            // The 1.0 layout names the database attribute "Id" and 2.x names it "DBId". The reader
            // of each layout queries its own name.
            string dbIdString = "DBId";

            if (this._ConfigFileType == ConfigurationFileType.FileType1_0)
            {
                dbIdString = "Id";
            }
            if (!pwdParaList)
            {
                XmlNode PWDnd;
                // Upsert: an existing DBPwd for this ID is reused and only its text changes.
                // Otherwise a new one is created.
                if ((PWDnd = PWDs.SelectSingleNode(String.Format("//DBPwd[@{0}='{1}']", dbIdString, db.ID.ToString()))) == null)
                {
                    PWDnd = xmldoc.CreateElement("DBPwd");
                    PWDnd.Attributes.Append(xmldoc.CreateAttribute(dbIdString)).Value = db.ID.ToString();
                }

                PWDnd.InnerText = db.Password;

                // Detection relies on the serialized text. For ID 7 it looks for <DBPwd DBId="7"
                // with the closing quote included, so an entry for ID 70 does not match. This
                // depends on the ID being the first attribute and written with double quotes.
                if (PWDs.InnerXml.Contains(String.Format("<DBPwd {0}=\"{1}\"", dbIdString, db.ID.ToString())))
                {
                    PWDs.ReplaceChild(PWDnd, PWDs.SelectSingleNode(String.Format("//DBPwd[@{0}='{1}']", dbIdString, db.ID.ToString())));
                }

                else
                {
                    PWDs.AppendChild(PWDnd);
                }
            }
            
            else
            {
                foreach(ConnStringParameter csp in db.ParameterList)
                {
                    if(csp.ParameterType == ConnStringParameter.ConnStringParameterType.password)
                    {
                        XmlNode PWDnd;
                        if((PWDnd = PWDs.SelectSingleNode(String.Format("//DBPwd[@{0}='{1}' and @ParaName='{2}']",dbIdString, db.ID.ToString(), csp.ParameterName))) == null)
                        {
                            PWDnd = xmldoc.CreateElement("DBPwd");
                            PWDnd.Attributes.Append(xmldoc.CreateAttribute(dbIdString)).Value = db.ID.ToString();
                            PWDnd.Attributes.Append(xmldoc.CreateAttribute("ParaName")).Value = csp.ParameterName;
                        }

                        PWDnd.InnerText = csp.ParameterValue;

                        // Same text check as above, with the ParaName attribute required second.
                        // For example, <DBPwd DBId="3" ParaName="PWD" identifies an existing entry
                        // for parameter PWD of database 3.
                        if (PWDs.InnerXml.Contains(String.Format("<DBPwd {0}=\"{1}\" ParaName=\"{2}\"", dbIdString, db.ID.ToString(), csp.ParameterName)))
                        {
                            PWDs.ReplaceChild(PWDnd, PWDs.SelectSingleNode(String.Format("//DBPwd[@{0}='{1}' and @ParaName='{2}']", dbIdString, db.ID.ToString(), csp.ParameterName)));
                        }

                        else
                        {
                            PWDs.AppendChild(PWDnd);
                        }
                    }
                }
            }

            if (PWDnode.ChildNodes.Count > 1)
            {
                PWDnode.ReplaceChild(PWDs, PWDnode.SelectSingleNode("//DBPwds"));
            }
            else
            {
                PWDnode.AppendChild(PWDs);
            }
            // The XML is passed through EncryptString, and the result becomes the block's content,
            // replacing the plain child nodes before the block is put back into the document.
            PWDnode.InnerXml = EncryptionClass.EncryptString(PWDnode.InnerXml);

            // A 1.0 block replaces the existing PwdInfos or goes directly after the StartUp
            // element. A 2.x block replaces the PwdInfos GCfg or is appended to GlobalConfig.
            if (this._ConfigFileType == ConfigurationFileType.FileType1_0)
            {
                if (xmldoc.SelectSingleNode("//PwdInfos") != null)
                {
                    xmldoc.SelectSingleNode("//Configuration").ReplaceChild(PWDnode, xmldoc.SelectSingleNode("//PwdInfos"));
                }
                else
                {
                    xmldoc.SelectSingleNode("//Configuration").InsertAfter(PWDnode, xmldoc.SelectSingleNode("//Configuration/StartUp"));
                }
            }

            else
            {
                if (xmldoc.SelectSingleNode("//Configuration/GlobalConfig/GCfg[@Name='PwdInfos']") != null)
                {
                    xmldoc.SelectSingleNode("//Configuration/GlobalConfig").ReplaceChild(PWDnode, xmldoc.SelectSingleNode("//Configuration/GlobalConfig/GCfg[@Name='PwdInfos']"));
                }
                else
                {
                    xmldoc.SelectSingleNode("//Configuration/GlobalConfig").AppendChild(PWDnode);
                }
            }
        }

        /// <summary>
        /// Create XmlNode containing ADSDevice configuration
        /// </summary>
        /// <param name="ADSDev">ADS-Device</param>
        /// <param name="xmlDoc">XmlDocument to create XmlNodes</param>
        /// <returns>Serialized XmlNode with ADS-Device configuration</returns>
        private XmlNode CreateADSDeviceNode(IADSDevice ADSDev, XmlDocument xmlDoc)
        {
            // The ID element is AdsId in 1.0 and DeviceId in 2.x, matching what each reader looks
            // for. Timeout is written only in 1.0, because 2.x stores it per group under Device.
            // ConnectionType is written as its number, and the readers turn it back with
            // Enum.ToObject.
            string deviceIdString;
            string deviceNameString;

            if (this._ConfigFileType == ConfigurationFileType.FileType1_0)
            {
                deviceIdString = "AdsId";
                deviceNameString = "Name";
            }
            else
            {
                deviceIdString = "DeviceId";
                deviceNameString = "Name";
            }

            XmlNode tmpNode = xmlDoc.CreateElement("AdsDevice");

            tmpNode.Attributes.Append(xmlDoc.CreateAttribute(deviceNameString)).Value = ADSDev.Name;

            tmpNode.AppendChild(xmlDoc.CreateElement(deviceIdString)).InnerText = ADSDev.ID.ToString();
            tmpNode.AppendChild(xmlDoc.CreateElement("NetID")).InnerText = ADSDev.DeviceNetID.ToString();
            tmpNode.AppendChild(xmlDoc.CreateElement("Port")).InnerText = ADSDev.DevicePort.ToString();
            if (this._ConfigFileType == ConfigurationFileType.FileType1_0)
            {
                tmpNode.AppendChild(xmlDoc.CreateElement("Timeout")).InnerText = ADSDev.Timeout.ToString();
            }
            tmpNode.AppendChild(xmlDoc.CreateElement("ADSReadWriteSetting")).InnerText = ((int)ADSDev.ConnectionType).ToString();

            return tmpNode;
        }

        /// <summary>
        /// Upload XML-Config to server
        /// </summary>
        /// <param name="offset">defines the package (4kB) to delete/upload/save</param>
        /// <param name="data">Package uploaded</param>
        /// <returns>result as byte-array</returns>
        public byte[] UploadConfigXML(uint offset, ReadOnlyMemory<byte> data)
        {
            // The offset is a step code, not a byte position. Step 0 decodes the piece with
            // AdsProtocolEncoding.Encoding and appends it. Step 1 overwrites ConfigPath with the
            // collected text and empties the buffer. Step 2 reloads the file. Four zero bytes mean
            // success, and the bytes of 1u mean failure. A full upload is 0, 0, …, 0, then 1, then
            // 2.
            try
            {
                switch (offset)
                {
                    case 0:
                        // Each piece is decoded on its own and appended as text. The encoding used
                        // is the one set by the last version 2.x read.
                        this.XML_CONFIG_STRING += AdsProtocolEncoding.Encoding.GetString(data.ToArray(), 0, data.Length);
                        return new byte[4];

                    case 1:
                        // CreateText creates or truncates the file, so the previous configuration
                        // is replaced completely by the uploaded text.
                        using (StreamWriter outputFile = System.IO.File.CreateText(this.ConfigPath))
                        {
                            outputFile.Write(this.XML_CONFIG_STRING);
                        }
                        this.XML_CONFIG_STRING = string.Empty;
                        return new byte[4];

                    case 2:
                        // Reloading uses the parameterless read, so a failed parse after a
                        // successful step 1 leaves the new file on disk and returns the error
                        // code.
                        if (this.ReadConfigXML())
                        {
                            return new byte[4];
                        }
                        return System.BitConverter.GetBytes(1u);

                    default:
                        return System.BitConverter.GetBytes(1u);
                }
            }
            catch
            {
                // Any exception discards the collected pieces, so the next upload starts from an
                // empty buffer.
                this.XML_CONFIG_STRING = string.Empty;
                return System.BitConverter.GetBytes(1u);
            }
        }

        /// <summary>
        /// Request/Download of XML-Config-file from the server
        /// </summary>
        /// <param name="offset">defines the package (4kB) to request/download</param>
        /// <param name="resultLength">Length of the Result (ADS-Token)</param>
        /// <returns></returns>
        public byte[] DownloadConfigXML(uint offset, uint resultLength)
        {
            // The first four bytes of every reply are a status, left at zero for success or set to
            // the bytes of 1u on failure. Data starts at byte 4, and the reply is always
            // resultLength bytes long.
            byte[] resultByte = new byte[resultLength];

            try
            {
                switch (offset)
                {
                    case 0:
                        // Step 0 needs an 8-byte reply. It opens the file and puts its length as
                        // UInt32 into bytes 4 to 7. A length of 10000, for example, tells the
                        // caller how many data bytes to expect.
                        if (resultLength == 2 * sizeof(UInt32))
                        {
                            this.configFile = System.IO.File.OpenRead(this.ConfigPath);
                            System.BitConverter.GetBytes(((UInt32)this.configFile.Length)).CopyTo(resultByte, sizeof(UInt32));
                        }
                        else
                        {
                            System.BitConverter.GetBytes(1u).CopyTo(resultByte, 0);
                        }
                        break;
                    case 1:
                        //opened file exists?
                        if (this.configFile != null)
                        {
                            // Reads up to resultLength minus 4 bytes after the status. The count
                            // actually read is not reported, so the caller relies on the length
                            // from step 0. Example: a 10000-byte file with resultLength 4100
                            // yields 4096, 4096 and then 1808 data bytes, with the rest of the
                            // last reply left as zeros.
                            this.configFile.Read(resultByte, sizeof(UInt32), (int)resultLength - sizeof(UInt32));
                        }
                        else
                        {
                            System.BitConverter.GetBytes(1u).CopyTo(resultByte, 0);
                        }
                        break;
                    case 2:
                        // Step 2 closes the stream. Without an open stream, the null access
                        // throws, and the catch then reports the error code.
                        this.configFile.Close();
                        this.configFile.Dispose();
                        this.configFile = null;
                        break;
                }
            }
            catch
            {
                System.BitConverter.GetBytes(1u).CopyTo(resultByte, 0);

                // Any failure also closes and releases an open stream, so the next download has to
                // start again at step 0.
                if (this.configFile != null)
                {
                    this.configFile.Close();
                    this.configFile.Dispose();
                    this.configFile = null;
                }
            }
            return resultByte;
        }

        /// <summary>
        /// Migrates common additional parameters matching the specified IDatabase
        /// E. g. Usernamem, Password, Extend Mode, to specialized Properties on IDatabase
        /// </summary>
        /// <param name="db">The IDatabase instance on which the properties should be changed</param>
        private void MigrateAdditionalParametersToProperties(IDatabase db)
        {
            // Names are compared in upper case with spaces removed, so "User ID" matches USERID. A
            // user ID is taken only when UserID is still empty. A password is taken only from a
            // password-type parameter. Encrypt and TrustServerCertificate are taken only for
            // MS_Server, where "true" in any case gives true. Taken parameters are removed from
            // the list.
            List<ConnStringParameter> parametersToDelete = new List<ConnStringParameter>();

            foreach (ConnStringParameter para in db.ParameterList)
            {
                switch (para.ParameterName.ToUpper().Replace(" ", ""))
                {
                    //UserName
                    case "USERID":
                    case "UID":
                        if (String.IsNullOrEmpty(db.UserID))
                        {
                            db.UserID = para.ParameterValue;
                            parametersToDelete.Add(para);
                        }
                        break;

                    //Password
                    case "PASSWORD":
                    case "PWD":
                        if (para.ParameterType == ConnStringParameter.ConnStringParameterType.password)
                        {
                            db.Password = para.ParameterValue;
                            parametersToDelete.Add(para);
                        }
                        break;
                    case "ENCRYPT":
                        if (db.DBType == E_DatabaseType.MS_Server)
                        {
                            db.Encrypt = para.ParameterValue.ToUpper() == "TRUE";
                            parametersToDelete.Add(para);
                        }
                        break;
                    case "TRUSTSERVERCERTIFICATE":
                        if (db.DBType == E_DatabaseType.MS_Server)
                        {
                            db.TrustServerCertificate = para.ParameterValue.ToUpper() == "TRUE";
                            parametersToDelete.Add(para);
                        }
                        break;
                }
            }

            // Removal happens after the loop, because removing from ParameterList while
            // enumerating it with foreach would make the enumerator throw.
            foreach (ConnStringParameter csp in parametersToDelete)
            {
                db.ParameterList.Remove(csp);
            }
        }
        #endregion

        /// <summary>
        /// Zero is Unspecified, the default of _ConfigFileType, and makes WriteConfigXML return
        /// false unless _FileVersion names a layout. Version 2.0 and 2.1 files both map to
        /// FileType2_0.
        /// </summary>
        public enum ConfigurationFileType
        {
            Unspecified  = 0,
            FileType1_0  = 1,
            FileType2_0  = 2,
        }
    }
}
