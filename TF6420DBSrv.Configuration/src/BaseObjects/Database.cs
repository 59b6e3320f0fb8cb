/*
 * Holds the settings of one database connection and moves them between four forms. The forms are
 * another IDatabase (Copy), a categorized DBTypeSettings collection
 * (ConvertDatabaseToDBTypeSettings and ConvertDBTypeSettingsToDatabase), the entries of an
 * IConnectionStringBuilder (ConvertConnStringBuilderEntriesToDatabase), and child XML elements
 * (WriteXml and ReadXml). Each plain property setter stores a value and raises PropertyChanged
 * only when the value differs, and any change to the parameter list raises it under the name
 * "ParameterList". The password, SSL certificate password and token go through EncryptionClass in
 * Copy and in XML, while the settings conversion carries them as plain text. ReadXml expects the
 * reader on a "Database" start element, whereas WriteXml writes only the children and leaves the
 * enclosing element to its caller.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using TF6420DBSrv.Encryption;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    public class Database: IDatabase

    {
        /// <summary>
        /// Zero until assigned. Copy, both settings conversions and the XML methods carry it
        /// through unchanged, and the settings conversion takes it from its caller, not from the
        /// settings.
        /// </summary>
        private uint _ID = 0;
        private string _Name = null;
        private string _ServerName = null;
        private string _DatabaseName = null;
        private string _TableName = null;
        /// <summary>
        /// Whether credentials are used. ConvertDatabaseToDBTypeSettings combines it with
        /// _authenticationMechanism to choose the mode it writes, and the connection-string
        /// conversion can force it to true.
        /// </summary>
        private bool _Authentication;
        private string _UserID = null;
        /// <summary>
        /// Kept in plain text in memory. EncryptedPwd is the form that Copy and the XML methods use
        /// for it.
        /// </summary>
        private string _Password = null;
        private string _Driver = null;
        private string _Provider = null;
        private uint _Port;
        private string _Protocol = null;
        private string _Scheme = null;
        private string _Sequence = null;
        private string _SystemDB = null;
        private string _FireBird_ClientDLLPath = null;
        /// <summary>
        /// Set from the connection-string conversion only for three known display texts, and stored
        /// by name in XML.
        /// </summary>
        private E_DriverType _DriverType;
        private bool _OLDASCIIFormat;
        private string _ASCIISeparator = null;
        private E_ValueType _DBValueType;
        /// <summary>
        /// Starts at None, and ReadXml falls back to None when the stored name cannot be parsed.
        /// </summary>
        private E_DatabaseType _DBType = E_DatabaseType.None;
        /// <summary>
        /// Stays Unknown until the connection-string conversion folds one of the legacy ODBC_*
        /// database types into Database_Odbc and records the subtype here.
        /// </summary>
        private E_OdbcSubType _odbcSubType = E_OdbcSubType.Unknown;
        private bool _Temporary;
        /// <summary>
        /// Created once in the constructor and never reassigned, so the ListChanged subscription
        /// made there stays attached. Every method that rebuilds the parameters clears and refills
        /// this same list.
        /// </summary>
        private BindingList<ConnStringParameter> _ParameterList = null;
        /// <summary>
        /// Zero means no fail-over database is configured, and FailOverDB is derived from that
        /// test.
        /// </summary>
        private uint _FailOverDBID;
        private bool _Disabled;
        /// <summary>
        /// Starts as an empty string rather than null, unlike most string fields here.
        /// </summary>
        String _Description = string.Empty;
        private string _sslCa;
        private string _sslCertFilePath;
        private string _sslCertPassword;
        private E_AuthenticationMechanism _authenticationMechanism;
        /// <summary>
        /// Defaults to true. Both settings and connection-string conversions leave this default in
        /// place when their source has no usable value for it.
        /// </summary>
        private bool _encrypt = true;
        /// <summary>
        /// Defaults to true and is kept the same way as _encrypt when the source has no value.
        /// </summary>
        private bool _trustServerCertificate = true;
        private string _Token;
        private string _connStringType;

        /// <summary>
        /// Subscribes to the list before setting Name. At this point no handler is attached to
        /// PropertyChanged, so the Name change to "DB" raises nothing observable.
        /// </summary>
        public Database()
        {
            _ParameterList = new BindingList<ConnStringParameter>();
            _ParameterList.ListChanged += new ListChangedEventHandler(_ParameterList_ListChanged);
            Name = "DB";
        }

        /// <summary>
        /// Raised through NotifyPropertyChanged with the name of the changed property, or
        /// "ParameterList" for any list change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        /// <summary>
        /// Like each plain property below, the setter compares before storing, so assigning the
        /// current value again raises no PropertyChanged. Strings compare by value, so an equal
        /// string from another source also counts as unchanged.
        /// </summary>
        public uint ID
        {
            get { return _ID; }
            set
            {
                if (_ID != value)
                {
                    _ID = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public string ServerName
        {
            get { return _ServerName; }
            set
            {
                if (_ServerName != value)
                {
                    _ServerName = value;
                    NotifyPropertyChanged("ServerName");
                }
            }
        }

        public string DatabaseName
        {
            get { return _DatabaseName; }
            set
            {
                if (_DatabaseName != value)
                {
                    _DatabaseName = value;
                    NotifyPropertyChanged("DatabaseName");
                }
            }
        }

        public string TableName
        {
            get { return _TableName; }
            set
            {
                if (_TableName != value)
                {
                    _TableName = value;
                    NotifyPropertyChanged("TableName");
                }
            }
        }

        /// <summary>
        /// Read together with AuthenticationMechanism. When true with mechanism None,
        /// ConvertDatabaseToDBTypeSettings writes the mode UserNamePassword instead.
        /// </summary>
        public bool Authentication
        {
            get { return _Authentication; }
            set
            {
                if (_Authentication != value)
                {
                    _Authentication = value;
                    NotifyPropertyChanged("Authentication");
                }
            }
        }

        public string UserID
        {
            get { return _UserID; }
            set
            {
                if (_UserID != value)
                {
                    _UserID = value;
                    NotifyPropertyChanged("UserID");
                }
            }
        }

        /// <summary>
        /// The setter notifies as usual. EncryptedPwd writes the same field directly without
        /// notifying.
        /// </summary>
        public string Password
        {
            get { return _Password; }
            set
            {
                if (_Password != value)
                {
                    _Password = value;
                    NotifyPropertyChanged("Password");
                }
            }
        }

        /// <summary>
        /// The getter encrypts the current password on every read. The setter decrypts and writes
        /// _Password directly, bypassing the Password setter, so no PropertyChanged is raised. Copy
        /// passes the password through this pair, so it round-trips through encryption and
        /// decryption, and XML holds only the encrypted text.
        /// </summary>
        public string EncryptedPwd
        {
            get { return EncryptionClass.EncryptString(_Password); }
            set { _Password = EncryptionClass.DecryptString(value); }
        }

        public string Driver
        {
            get { return _Driver; }
            set
            {
                if (_Driver != value)
                {
                    _Driver = value;
                    NotifyPropertyChanged("Driver");
                }
            }
        }

        public string Provider
        {
            get { return _Provider; }
            set
            {
                if (_Provider != value)
                {
                    _Provider = value;
                    NotifyPropertyChanged("Provider");
                }
            }
        }

        /// <summary>
        /// Unsigned, so a negative port cannot be stored. The connection-string conversion leaves
        /// it at 0 when the port text is empty or unparsable.
        /// </summary>
        public uint Port
        {
            get { return _Port; }
            set
            {
                if (_Port != value)
                {
                    _Port = value;
                    NotifyPropertyChanged("Port");
                }
            }
        }

        public string Protocol
        {
            get { return _Protocol; }
            set
            {
                if (_Protocol != value)
                {
                    _Protocol = value;
                    NotifyPropertyChanged("Protocol");
                }
            }
        }

        public string Scheme
        {
            get { return _Scheme; }
            set
            {
                if (_Scheme != value)
                {
                    _Scheme = value;
                    NotifyPropertyChanged("Scheme");
                }
            }
        }

        public string Sequence
        {
            get { return _Sequence; }
            set
            {
                if (_Sequence != value)
                {
                    _Sequence = value;
                    NotifyPropertyChanged("Sequence");
                }
            }
        }

        public string SystemDB
        {
            get { return _SystemDB; }
            set
            {
                if (_SystemDB != value)
                {
                    _SystemDB = value;
                    NotifyPropertyChanged("SystemDB");
                }
            }
        }

        public string FireBird_ClientDLLPath
        {
            get { return _FireBird_ClientDLLPath; }
            set
            {
                if (_FireBird_ClientDLLPath != value)
                {
                    _FireBird_ClientDLLPath = value;
                    NotifyPropertyChanged("FireBird_ClientDLLPath");
                }
            }
        }

        public E_DriverType DriverType
        {
            get { return _DriverType; }
            set
            {
                if (_DriverType != value)
                {
                    _DriverType = value;
                    NotifyPropertyChanged("DriverType");
                }
            }
        }

        /// <summary>
        /// In the settings form this flag becomes the number 1 for true and 2 for false.
        /// </summary>
        public bool OLDASCIIFormat
        {
            get { return _OLDASCIIFormat; }
            set
            {
                if (_OLDASCIIFormat != value)
                {
                    _OLDASCIIFormat = value;
                    NotifyPropertyChanged("OLDASCIIFormat");
                }
            }
        }

        public string ASCIISeparator
        {
            get { return _ASCIISeparator; }
            set
            {
                if (_ASCIISeparator != value)
                {
                    _ASCIISeparator = value;
                    NotifyPropertyChanged("ASCIISeparator");
                }
            }
        }

        /// <summary>
        /// Written to settings as its integer value and to XML by name.
        /// </summary>
        public E_ValueType DBValueType
        {
            get { return _DBValueType; }
            set
            {
                if (_DBValueType != value)
                {
                    _DBValueType = value;
                    NotifyPropertyChanged("DBValueType");
                }
            }
        }

        /// <summary>
        /// ConvertConnStringBuilderEntriesToDatabase may rewrite this to Database_Odbc, and sets
        /// OdbcSubType at the same time.
        /// </summary>
        public E_DatabaseType DBType
        {
            get { return _DBType; }
            set
            {
                if (_DBType != value)
                {
                    _DBType = value;
                    NotifyPropertyChanged("DBType");
                }
            }
        }

        public E_OdbcSubType OdbcSubType
        {
            get { return _odbcSubType; }
            set
            {
                if (_odbcSubType != value)
                {
                    _odbcSubType = value;
                    NotifyPropertyChanged("OdbcSubType");
                }
            }
        }

        /// <summary>
        /// Taken from the caller rather than from the settings in ConvertDBTypeSettingsToDatabase.
        /// </summary>
        public bool Temporary
        {
            get { return _Temporary; }
            set
            {
                if (_Temporary != value)
                {
                    _Temporary = value;
                    NotifyPropertyChanged("Temporary");
                }
            }
        }

        #endregion

        /// <summary>
        /// For Name "DB" and ID 3 this returns: DB ("ID=3").
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} (\"ID={1}\")", Name, ID);
        }

        #region connection string parameters

        /// <summary>
        /// Read-only reference. Callers edit the contents in place, and every such edit notifies
        /// through _ParameterList_ListChanged.
        /// </summary>
        public BindingList<ConnStringParameter> ParameterList
        {
            get { return _ParameterList; }
        }

        /// <summary>
        /// Runs for each ListChanged event, including the reset from Clear and each Add. A rebuild
        /// of n parameters therefore raises "ParameterList" n+1 times.
        /// </summary>
        void _ParameterList_ListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
        {
            NotifyPropertyChanged("ParameterList");
        }

        #endregion

        /// <summary>
        /// Derived with no setter, so it never notifies itself. A change of FailOverDBID raises
        /// only "FailOverDBID". For example, ID 0 gives false and ID 5 gives true.
        /// </summary>
        public bool FailOverDB
        {
            get { return this._FailOverDBID != 0; }
        }

        public uint FailOverDBID
        {
            get { return this._FailOverDBID; }
            set
            {
                if (this._FailOverDBID != value)
                {
                    this._FailOverDBID = value;
                    NotifyPropertyChanged("FailOverDBID");
                }
            }
        }

        #region IDatabase Members

        /// <summary>
        /// Taken from the caller rather than the settings in ConvertDBTypeSettingsToDatabase, and
        /// written to XML as "True" or "False".
        /// </summary>
        public bool Disabled
        {
            get { return this._Disabled; }
            set 
            {
                if (this._Disabled != value)
                {
                    this._Disabled = value;
                    NotifyPropertyChanged("Disabled");
                }
            }
        }

        public string Description
        {
            get { return this._Description; }
            set
            {
                if (this._Description != value)
                {
                    this._Description = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// ReadXml writes the backing field directly, so loading from XML raises no notification
        /// for this property.
        /// </summary>
        public string SslCa
        {
            get { return this._sslCa; }
            set
            {
                if (this._sslCa != value)
                {
                    this._sslCa = value;
                    NotifyPropertyChanged("SslCa");
                }
            }
        }

        /// <summary>
        /// Stored in XML under the element name SslCertificateFilePath, which differs from the
        /// property name.
        /// </summary>
        public string SslCertFilePath
        {
            get { return this._sslCertFilePath; }
            set
            {
                if (this._sslCertFilePath != value)
                {
                    this._sslCertFilePath = value;
                    NotifyPropertyChanged("SslCertFilePath");
                }
            }
        }

        /// <summary>
        /// Held in plain text. EncryptedSslCertPassword is the form used by Copy and XML, under the
        /// element name SslCertificatePassword.
        /// </summary>
        public string SslCertPassword
        {
            get { return this._sslCertPassword; }
            set
            {
                if (this._sslCertPassword != value)
                {
                    this._sslCertPassword = value;
                    NotifyPropertyChanged("SslCertPassword");
                }
            }
        }

        /// <summary>
        /// Encrypts on read and decrypts on write. The setter writes the field directly and raises
        /// no PropertyChanged.
        /// </summary>
        public string EncryptedSslCertPassword
        {
          get { return EncryptionClass.EncryptString(_sslCertPassword); }
          set { _sslCertPassword = EncryptionClass.DecryptString(value); }
        }

        /// <summary>
        /// ReadXml sets the backing field directly. The connection-string conversion sets it only
        /// when its mode entry is present and visible.
        /// </summary>
        public E_AuthenticationMechanism AuthenticationMechanism
        {
            get { return _authenticationMechanism; }
            set 
            {
                if (_authenticationMechanism != value)
                {
                    _authenticationMechanism = value;
                    this.NotifyPropertyChanged("AuthenticationMechanism");
                }
            }
        }

        /// <summary>
        /// The settings and connection-string conversions set it only when their source holds a
        /// value, and then only the exact text "True" gives true.
        /// </summary>
        public bool Encrypt
        {
            get { return _encrypt; }
            set 
            { 
                if(_encrypt != value)
                {
                    _encrypt = value;
                    this.NotifyPropertyChanged("Encrypt");
                }
            }
        }

        /// <summary>
        /// Follows the same rules as Encrypt in both conversions and in XML.
        /// </summary>
        public bool TrustServerCertificate
        {
            get { return _trustServerCertificate; }
            set
            {
                if (_trustServerCertificate != value)
                {
                    _trustServerCertificate = value;
                    this.NotifyPropertyChanged("TrustServerCertificate");
                }
            }
        }

        /// <summary>
        /// Held in plain text, like Password, and its encrypted form is used by Copy and XML.
        /// </summary>
        public string Token
        { 
          get { return _Token; }
          set
          {
            if(_Token != value)
            {
              _Token = value;
              NotifyPropertyChanged("Token");
            }
          }
        }

        /// <summary>
        /// Encrypts on read and decrypts on write. The setter bypasses Token's setter, so no
        /// PropertyChanged is raised.
        /// </summary>
        public string EncryptedToken
        {
          get { return EncryptionClass.EncryptString(_Token); }
          set { _Token = EncryptionClass.DecryptString(value); }
        }

        /// <summary>
        /// Carried as plain text through every form. In settings it uses the key ConnString_Type.
        /// </summary>
        public string ConnectionStringType
        {
            get { return _connStringType; }
            set
            {
                if(_connStringType != value)
                {
                    _connStringType = value;
                    NotifyPropertyChanged("ConnectionStringType");
                }
            }
        }

        /// <summary>
        /// Copies every stored value onto db through db's own setters, so db raises its own change
        /// notifications. The password, certificate password and token pass through the Encrypted*
        /// pairs on both sides, which round-trips them through encryption. Parameters are rebuilt
        /// as new objects, so the two lists never share an item.
        /// </summary>
        public void Copy(IDatabase db)
        {
          db.ID = this.ID;
          db.Name = this.Name;
          db.ServerName = this.ServerName;
          db.DatabaseName = this.DatabaseName;
          db.TableName = this.TableName;
          db.Authentication = this.Authentication;
          db.UserID = this.UserID;
          db.EncryptedPwd = this.EncryptedPwd;
          db.Driver = this.Driver;
          db.DriverType = this.DriverType;
          db.Provider = this.Provider;
          db.Port = this.Port;
          db.Protocol = this.Protocol;
          db.Scheme = this.Scheme;
          db.Sequence = this.Sequence;
          db.SystemDB = this.SystemDB;
          db.FireBird_ClientDLLPath = this.FireBird_ClientDLLPath;
          db.OLDASCIIFormat = this.OLDASCIIFormat;
          db.ASCIISeparator = this.ASCIISeparator;
          db.DBValueType = this.DBValueType;
          db.DBType = this.DBType;
          db.OdbcSubType = this.OdbcSubType;
          db.Temporary = this.Temporary;
          db.Disabled = this.Disabled;
          db.Description = this.Description;
          db.FailOverDBID = this.FailOverDBID;

          // Clearing first keeps the target's parameters an exact copy rather than an addition.
          // Each parameter is then duplicated field by field, keeping its ID.
          db.ParameterList.Clear();
          foreach(ConnStringParameter param in this.ParameterList)
          {
              ConnStringParameter paramCopy = new ConnStringParameter();
              paramCopy.ID = param.ID;
              paramCopy.ParameterName = param.ParameterName;
              paramCopy.ParameterType = param.ParameterType;
              paramCopy.ParameterValue = param.ParameterValue;

              db.ParameterList.Add(paramCopy);
          }

          // The two secrets travel encrypted from this object's getters to the target's setters,
          // where they are decrypted again.
          db.SslCa = this.SslCa;
          db.SslCertFilePath = this.SslCertFilePath;
          db.EncryptedSslCertPassword = this.EncryptedSslCertPassword;
          db.EncryptedToken = this.EncryptedToken;
          db.AuthenticationMechanism = this.AuthenticationMechanism;
          db.Encrypt = this.Encrypt;
          db.TrustServerCertificate = this.TrustServerCertificate;
          db.ConnectionStringType = this.ConnectionStringType;
        }

        #endregion

        #region I_DBSrvObject Members

        /// <summary>
        /// Fixed for this class, whatever the configured database type.
        /// </summary>
        public E_DBSrvObjType Type
        {
            get { return E_DBSrvObjType.Database; }
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Does nothing when no handler is attached, so changes during construction go unseen.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }



        #endregion

        #region convert

        /// <summary>
        /// Flattens a configuration into DBTypeSettings, where each value belongs to one of seven
        /// categories. Enums are written as integers, and the password, certificate password and
        /// token are written unencrypted. Fixed keys carry their category name as a prefix.
        /// Additional parameters use their own names as keys, so their names must be distinct from
        /// the fixed keys for lookups by name to stay unambiguous.
        /// </summary>
        public static TF6420DBSrv.DBTypeDefinition.DBTypeSettings ConvertDatabaseToDBTypeSettings(IDatabase db)
        {
            TF6420DBSrv.DBTypeDefinition.DBTypeSettings settings = new TF6420DBSrv.DBTypeDefinition.DBTypeSettings();

            // All categories are created before any setting is added, because each AddSetting call
            // takes a category.
            TF6420DBSrv.DBTypeDefinition.SettingCategory catCommon = settings.CreateCategory("Common");
            TF6420DBSrv.DBTypeDefinition.SettingCategory catFailOver = settings.CreateCategory("FailOver");
            TF6420DBSrv.DBTypeDefinition.SettingCategory catConnection = settings.CreateCategory("Connection");
            TF6420DBSrv.DBTypeDefinition.SettingCategory catAdditionalParameter = settings.CreateCategory("AdditionalParameter");
            TF6420DBSrv.DBTypeDefinition.SettingCategory catAdditionalParameterPwd = settings.CreateCategory("AdditionalParameterPwd");
            TF6420DBSrv.DBTypeDefinition.SettingCategory catAuthentication = settings.CreateCategory("Authentication");
            TF6420DBSrv.DBTypeDefinition.SettingCategory catConnString = settings.CreateCategory("ConnString");

            // The enum becomes its integer value. ConvertDBTypeSettingsToDatabase reads it back
            // from its dbType argument instead.
            settings.AddSetting("Common_DBType", (int)db.DBType, catCommon);
            settings.AddSetting("Common_Name", db.Name, catCommon);
            settings.AddSetting("Common_Description", db.Description, catCommon);
            settings.AddSetting("Common_Temporary", db.Temporary, catCommon);
            settings.AddSetting("Common_Disabled", db.Disabled, catCommon);

            // FailOver_Exist is derived from FailOverDBID != 0. ConvertDBTypeSettingsToDatabase
            // reads neither key and resets FailOverDBID to 0.
            settings.AddSetting("FailOver_Exist", db.FailOverDB, catFailOver);
            settings.AddSetting("FailOver_DBID", db.FailOverDBID, catFailOver);

            settings.AddSetting("Connection_Server", db.ServerName, catConnection);
            settings.AddSetting("Connection_Database", db.DatabaseName, catConnection);
            settings.AddSetting("Connection_Table", db.TableName, catConnection);
            settings.AddSetting("Connection_Driver", db.Driver, catConnection);
            settings.AddSetting("Connection_Provider", db.Provider, catConnection);
            settings.AddSetting("Connection_Port", db.Port, catConnection);
            settings.AddSetting("Connection_Protocol", db.Protocol, catConnection);
            settings.AddSetting("Connection_Schema", db.Scheme, catConnection);
            settings.AddSetting("Connection_Sequence", db.Sequence, catConnection);
            settings.AddSetting("Connection_SystemDB", db.SystemDB, catConnection);
            settings.AddSetting("Connection_FBClientDLL", db.FireBird_ClientDLLPath, catConnection);
            // The flag becomes 1 for true and 2 for false. The reverse conversion treats "1" or
            // "True" as true, so 2 reads back as false.
            settings.AddSetting("Connection_ASCIIFormat", db.OLDASCIIFormat ? 1 : 2, catConnection);
            settings.AddSetting("Connection_ASCIISeparator", db.ASCIISeparator, catConnection);
            settings.AddSetting("Connection_ASCIIDBValueType", (int)db.DBValueType, catConnection);
            settings.AddSetting("Connection_OdbcSubType", (int)db.OdbcSubType, catConnection);
            settings.AddSetting("Connection_DriverType", (int)db.DriverType, catConnection);

            // Parameters of type standard go to AdditionalParameter, and every other type goes to
            // AdditionalParameterPwd. ConvertDBTypeSettingsToDatabase uses this split to restore
            // each type.
            foreach (ConnStringParameter param in db.ParameterList)
            {
                if (param.ParameterType == ConnStringParameter.ConnStringParameterType.standard)
                    settings.AddSetting(param.ParameterName, param.ParameterValue, catAdditionalParameter);
                else
                    settings.AddSetting(param.ParameterName, param.ParameterValue, catAdditionalParameterPwd);
            }

            settings.AddSetting("Authentication_Authentication", db.Authentication, catAuthentication);
            settings.AddSetting("Authentication_UserID", db.UserID, catAuthentication);
            settings.AddSetting("Authentication_Password", db.Password, catAuthentication);
            // The raw mechanism is written first and corrected just below. For example,
            // Authentication true with mechanism None ends as UserNamePassword, and Authentication
            // false with None stays None.
            settings.AddSetting("Authentication_AuthenticationMode", (int)db.AuthenticationMechanism, catAuthentication);
            if (db.Authentication && db.AuthenticationMechanism == E_AuthenticationMechanism.None)
            {
                // if authentication mechnism == none, then this setting must be set to UserNamePassword in order to allow the driver to connect with UserName and Password Info
                settings.EditSetting("Authentication_AuthenticationMode", (int)E_AuthenticationMechanism.UserNamePassword);
            }
            settings.AddSetting("Authentication_SslCa", db.SslCa, catAuthentication);
            settings.AddSetting("Authentication_SslCert", db.SslCertFilePath, catAuthentication);
            settings.AddSetting("Authentication_SslCertPassword", db.SslCertPassword, catAuthentication);
            settings.AddSetting("Authentication_Encrypt", db.Encrypt, catAuthentication);
            settings.AddSetting("Authentication_TrustServerCertificate", db.TrustServerCertificate, catAuthentication);
            settings.AddSetting("Authentication_Token", db.Token, catAuthentication);

            // Written after all other categories, so its position does not affect lookups by key.
            settings.AddSetting("ConnString_Type", db.ConnectionStringType, catConnString);

            return settings;
        }
        /// <summary>
        /// Convenience overload. The description defaults to "", and disabled and temporary both
        /// default to false.
        /// </summary>
        public static IDatabase ConvertDBTypeSettingsToDatabase(TF6420DBSrv.DBTypeDefinition.DBTypeSettings settings, uint dbID, string name, E_DatabaseType dbType)
        {
            return ConvertDBTypeSettingsToDatabase(settings, dbID, name, dbType, "", false, false);
        }
        /// <summary>
        /// As above, with a given description.
        /// </summary>
        public static IDatabase ConvertDBTypeSettingsToDatabase(TF6420DBSrv.DBTypeDefinition.DBTypeSettings settings, uint dbID, string name, E_DatabaseType dbType, string description)
        {
            return ConvertDBTypeSettingsToDatabase(settings, dbID, name, dbType, description, false, false);
        }
        /// <summary>
        /// As above, with a given description and disabled flag.
        /// </summary>
        public static IDatabase ConvertDBTypeSettingsToDatabase(TF6420DBSrv.DBTypeDefinition.DBTypeSettings settings, uint dbID, string name, E_DatabaseType dbType, string description, bool disabled)
        {
            return ConvertDBTypeSettingsToDatabase(settings, dbID, name, dbType, description, disabled, false);
        }
        /// <summary>
        /// Builds a new Database from settings. Identity and state come from the arguments, not the
        /// settings, and FailOverDBID is always reset to 0. All other values are read as text.
        /// </summary>
        public static IDatabase ConvertDBTypeSettingsToDatabase(TF6420DBSrv.DBTypeDefinition.DBTypeSettings settings, uint dbID, string name, E_DatabaseType dbType, string description, bool disabled, bool temp)
        {
            IDatabase db = new Database();

            db.ID = dbID;
            db.Name = name;
            db.DBType = dbType;
            db.Description = description;
            db.Disabled = disabled;
            db.Temporary = temp;
            db.FailOverDBID = 0;

            db.Driver = settings.GetSetting<string>("Connection_Driver");
            db.Provider = settings.GetSetting<string>("Connection_Provider");
            db.ServerName = settings.GetSetting<string>("Connection_Server");
            db.DatabaseName = settings.GetSetting<string>("Connection_Database");
            db.TableName = settings.GetSetting<string>("Connection_Table");
            // A missing port leaves Port at 0. Text that is not a plain non-negative number makes
            // uint.Parse throw out of this method.
            string portInfo = settings.GetSetting<string>("Connection_Port");
            if (portInfo != null) db.Port = uint.Parse(portInfo);
            db.Protocol = settings.GetSetting<string>("Connection_Protocol");
            db.Scheme = settings.GetSetting<string>("Connection_Schema");
            db.Sequence = settings.GetSetting<string>("Connection_Sequence");
            db.FireBird_ClientDLLPath = settings.GetSetting<string>("Connection_FBClientDLL");
            db.SystemDB = settings.GetSetting<string>("Connection_SystemDB");
            // The text "Double" or the number 1 that ConvertDatabaseToDBTypeSettings writes gives
            // Alphanumeric. A missing setting or any other value gives ByteStream.
            string valueType = settings.GetSetting("Connection_ASCIIDBValueType");
            db.DBValueType = (valueType == "Double" || valueType == "1") ? E_ValueType.Alphanumeric : E_ValueType.ByteStream;
            // Accepts "True" as well as the number 1 that ConvertDatabaseToDBTypeSettings writes.
            // This is an exact, case-sensitive match, so a missing setting or "true" in lower case
            // leaves the flag false.
            string asciiFormat = settings.GetSetting("Connection_ASCIIFormat");
            db.OLDASCIIFormat = asciiFormat == "True" || asciiFormat == "1";
            db.ASCIISeparator = settings.GetSetting<string>("Connection_ASCIISeparator");

            // Only the exact text "True" enables authentication, and a missing key or "true" in
            // lower case gives false.
            db.Authentication = ((settings.GetSetting<string>("Authentication_Authentication") == "True") ? true : false);
            db.UserID = settings.GetSetting<string>("Authentication_UserID");
            db.Password = settings.GetSetting<string>("Authentication_Password");
            db.SslCa = settings.GetSetting<string>("Authentication_SslCa");
            db.SslCertFilePath = settings.GetSetting<string>("Authentication_SslCert");
            db.SslCertPassword = settings.GetSetting<string>("Authentication_SslCertPassword");
            db.Token = settings.GetSetting<string>("Authentication_Token");
            // Add check for null to handle old schema where this setting did not exist
            string encrypt = settings.GetSetting<string>("Authentication_Encrypt");
            // An empty value is treated like a missing one here and keeps the default true.
            if (!string.IsNullOrEmpty(encrypt))
            {
                db.Encrypt = encrypt == "True";
            }
            // Add check for null to handle old schema where this setting did not exist
            string trustServerCertificate = settings.GetSetting<string>("Authentication_TrustServerCertificate");
            // Same rule as Encrypt: an empty or missing value keeps the default true.
            if (!string.IsNullOrEmpty(trustServerCertificate))
            {
                db.TrustServerCertificate = trustServerCertificate == "True";
            }
            db.ConnectionStringType = settings.GetSetting<string>("ConnString_Type");


            // The list is new and still empty here, so this Clear only raises a reset
            // notification.
            db.ParameterList.Clear();
            // Both categories are dereferenced below without a null check, so the settings must
            // contain them. ConvertDatabaseToDBTypeSettings always creates both, even when it adds
            // no parameters to them.
            TF6420DBSrv.DBTypeDefinition.SettingCategory catAdditionalParameter = settings.FindCategoryByName("AdditionalParameter");
            TF6420DBSrv.DBTypeDefinition.SettingCategory catAdditionalParameterPwd = settings.FindCategoryByName("AdditionalParameterPwd");
            // Settings are scanned in stored order, so parameters come back in the order they were
            // added. Settings in any other category are skipped.
            foreach (TF6420DBSrv.DBTypeDefinition.DBTypeSetting setting in settings.Settings)
            {
                // A setting in AdditionalParameter becomes a standard parameter, and one in
                // AdditionalParameterPwd becomes a password parameter, mirroring the split on the
                // way out.
                if (setting.Category == catAdditionalParameter.Index)
                {
                    db.ParameterList.Add(new ConnStringParameter(setting.Setting, setting.ValueString, 
                        ConnStringParameter.ConnStringParameterType.standard));
                }
                else if (setting.Category == catAdditionalParameterPwd.Index)
                {
                    db.ParameterList.Add(new ConnStringParameter(setting.Setting, setting.ValueString, 
                        ConnStringParameter.ConnStringParameterType.password));
                }
            }
            return db;
        }

        /// <summary>
        /// Overwrites DBConfig in place from the builder's entries. An entry counts only when it
        /// exists and is Visible. Otherwise most fields keep their old values, but Driver (outside
        /// ODBC) and UserID are reset to empty, and Port is set to 0 before it is parsed. The
        /// parameter list is always cleared and rebuilt.
        /// </summary>
        public static void ConvertConnStringBuilderEntriesToDatabase(IConnectionStringBuilder connStringBuilder, IDatabase DBConfig)
        {
            IConnectionStringEntry entry = null;

            DBConfig.ParameterList.Clear();
            // Folds the legacy ODBC_* types into Database_Odbc with a subtype. For example,
            // ODBC_InterBase becomes Database_Odbc with subtype Firebird. Other types pass through
            // unchanged. This must come before the ODBC test below, which must see the folded
            // type.
            switch (DBConfig.DBType)
            {
                case E_DatabaseType.ODBC_DB2:
                    DBConfig.DBType = E_DatabaseType.Database_Odbc;
                    DBConfig.OdbcSubType = E_OdbcSubType.DB2;
                    break;

                case E_DatabaseType.ODBC_Firebird:
                case E_DatabaseType.ODBC_InterBase:
                    DBConfig.DBType = E_DatabaseType.Database_Odbc;
                    DBConfig.OdbcSubType = E_OdbcSubType.Firebird;
                    break;

                case E_DatabaseType.ODBC_MySQL:
                    DBConfig.DBType = E_DatabaseType.Database_Odbc;
                    DBConfig.OdbcSubType = E_OdbcSubType.MySQL;
                    break;

                case E_DatabaseType.ODBC_Oracle:
                    DBConfig.DBType = E_DatabaseType.Database_Odbc;
                    DBConfig.OdbcSubType = E_OdbcSubType.Oracle;
                    break;

                case E_DatabaseType.ODBC_PostgreSQL:
                    DBConfig.DBType = E_DatabaseType.Database_Odbc;
                    DBConfig.OdbcSubType = E_OdbcSubType.Postgre;
                    break;
            }

            // For ODBC, the driver entry becomes the first entry of the parameter list, named as
            // the entry itself. Connection_Driver is tried before Driver, and the Driver property
            // is left untouched.
            if (DBConfig.DBType == E_DatabaseType.Database_Odbc)
            {
                entry = connStringBuilder.FindEntry("Connection_Driver");
                if (entry == null)
                    entry = connStringBuilder.FindEntry("Driver");

                if (entry != null && entry.Visible)
                    DBConfig.ParameterList.Add(new ConnStringParameter(entry.Name, entry.Value, ConnStringParameter.ConnStringParameterType.standard));
            }
            else
            {
                // Outside ODBC, Driver is cleared first, so a missing or hidden driver entry
                // leaves it empty rather than stale.
                DBConfig.Driver = string.Empty;
                entry = connStringBuilder.FindEntry("Connection_Driver");
                if (entry != null && entry.Visible)
                    DBConfig.Driver = entry.Value;
            }
            
            entry = connStringBuilder.FindEntry("Connection_Provider");
            if (entry != null && entry.Visible)
                DBConfig.Provider = entry.Value;

            // Maps the three known display texts to the enum, and any other text leaves DriverType
            // as it was.
            entry = connStringBuilder.FindEntry("Connection_DriverType");
            if (entry != null && entry.Visible)
            {
                switch (entry.Value)
                {
                    case "Unknown":
                        DBConfig.DriverType = E_DriverType.Unknown;
                        break;

                    case "OleDB Driver":
                        DBConfig.DriverType = E_DriverType.OleDB;
                        break;

                    case "SqlClient Driver":
                        DBConfig.DriverType = E_DriverType.SqlClient;
                        break;
                    default:
                        break;
                }
            }

            entry = connStringBuilder.FindEntry("Connection_Server");
            if (entry != null && entry.Visible)
                DBConfig.ServerName = entry.Value;

            entry = connStringBuilder.FindEntry("Connection_Database");
            if (entry != null && entry.Visible)
                DBConfig.DatabaseName = entry.Value;

            // Port is set to 0 before parsing, and a parse failure is swallowed. For example,
            // "5432" gives 5432, while "abc", "-1" or an empty value give 0.
            entry = connStringBuilder.FindEntry("Connection_Port");
            if (entry != null && entry.Visible)
            {
                DBConfig.Port = 0;
                try
                {
                    string port = entry.Value;
                    if (!string.IsNullOrEmpty(port))
                        DBConfig.Port = uint.Parse(port);
                }
                catch
                {
                }
            }

            entry = connStringBuilder.FindEntry("Connection_Protocol");
            if (entry != null && entry.Visible)
                DBConfig.Protocol = entry.Value;

            entry = connStringBuilder.FindEntry("Connection_Schema");
            if (entry != null && entry.Visible)
                DBConfig.Scheme = entry.Value;

            entry = connStringBuilder.FindEntry("Connection_Sequence");
            if (entry != null && entry.Visible)
                DBConfig.Sequence = entry.Value;

            entry = connStringBuilder.FindEntry("Connection_FBClientDLL");
            if (entry != null && entry.Visible)
                DBConfig.FireBird_ClientDLLPath = entry.Value;

            entry = connStringBuilder.FindEntry("Connection_SystemDB");
            if (entry != null && entry.Visible)
                DBConfig.SystemDB = entry.Value;

            entry = connStringBuilder.FindEntry("Connection_ASCIIDBValueType");
            // Only the exact text "Double" gives Alphanumeric; any other visible value gives ByteStream.
            if (entry != null && entry.Visible)
                DBConfig.DBValueType = (entry.Value == "Double") ? E_ValueType.Alphanumeric : E_ValueType.ByteStream;

            // Both "True" and "1" count as true, the same rule ConvertDBTypeSettingsToDatabase
            // uses.
            entry = connStringBuilder.FindEntry("Connection_ASCIIFormat");
            if (entry != null && entry.Visible)
            {
                DBConfig.OLDASCIIFormat = (entry.Value == "True" || entry.Value == "1") ? true : false;
            }

            entry = connStringBuilder.FindEntry("Connection_ASCIISeparator");
            if (entry != null && entry.Visible)
                DBConfig.ASCIISeparator = entry.Value;

            // This value can be overridden below, since any recognized authentication mode forces
            // Authentication to true.
            entry = connStringBuilder.FindEntry("Authentication_Authentication");
            if (entry != null && entry.Visible)
                DBConfig.Authentication = (entry.Value == "True") ? true : false;

            entry = connStringBuilder.FindEntry("Authentication_UserID");
            // A UserID entry of type Additional is not taken as the user ID. In that case, and
            // when the entry is missing or hidden, UserID becomes empty rather than keeping its
            // old value.
            if (entry != null && entry.Visible && entry.Type != ConnStringEntryType.Additional)
                DBConfig.UserID = entry.Value;
            else
                DBConfig.UserID = string.Empty;

            // A missing or hidden entry keeps the previous password, unlike UserID, which is
            // cleared.
            entry = connStringBuilder.FindEntry("Authentication_Password");
            if (entry != null && entry.Visible)
                DBConfig.Password = entry.Value;

            // A recognized mode text sets the mechanism and forces Authentication true, overriding
            // the Authentication entry. Unrecognized text gives None but leaves Authentication as
            // it stood. A missing or hidden entry changes neither. For example, "x509 Certificate"
            // and "SSL/TLS" both give Ssl.
            if (connStringBuilder.FindEntry("Authentication_AuthenticationMode") != null && connStringBuilder.FindEntry("Authentication_AuthenticationMode").Visible)
            {
                switch (connStringBuilder.FindEntry("Authentication_AuthenticationMode").Value)
                {
                    case "Username/Password":
                        DBConfig.AuthenticationMechanism = E_AuthenticationMechanism.UserNamePassword;
                        DBConfig.Authentication = true;
                        break;

                    case "x509 Certificate":
                    case "SSL/TLS":
                        DBConfig.AuthenticationMechanism = E_AuthenticationMechanism.Ssl;
                        DBConfig.Authentication = true;
                        break;

                    case "GSSAPI/Kerberos":
                    case "Integrated Security":
                        DBConfig.AuthenticationMechanism = E_AuthenticationMechanism.IntegratedSecurity;
                        DBConfig.Authentication = true;
                        break;

                    case "LDAP (PLAIN)":
                        DBConfig.AuthenticationMechanism = E_AuthenticationMechanism.LDAP;
                        DBConfig.Authentication = true;
                        break;
                  case "Token":
                      DBConfig.AuthenticationMechanism = E_AuthenticationMechanism.Token;
                      DBConfig.Authentication = true;
                      break;
                    default:
                        DBConfig.AuthenticationMechanism = E_AuthenticationMechanism.None;
                        break;
                }
            }

            // Each of these SSL and token fields keeps its old value when its entry is missing or
            // hidden.
            entry = connStringBuilder.FindEntry("Authentication_SslCa");
            if (entry != null && entry.Visible)
                DBConfig.SslCa = entry.Value;

            entry = connStringBuilder.FindEntry("Authentication_SslCert");
            if (entry != null && entry.Visible)
                DBConfig.SslCertFilePath = entry.Value;

            entry = connStringBuilder.FindEntry("Authentication_SslCertPassword");
            if (entry != null && entry.Visible)
                DBConfig.SslCertPassword = entry.Value;

            entry = connStringBuilder.FindEntry("Authentication_Token");
            if (entry != null && entry.Visible)
                DBConfig.Token = entry.Value;

            // Add check for null to handle old schema where this setting did not exist;
            entry = connStringBuilder.FindEntry("Authentication_Encrypt");
            // Here a visible entry with an empty value gives false.
            // ConvertDBTypeSettingsToDatabase would instead keep the default true for an empty
            // value.
            if (entry != null && entry.Visible)
            {
                DBConfig.Encrypt = entry.Value == "True";
            }
            // Add check for null to handle old schema where this setting did not exist
            entry = connStringBuilder.FindEntry("Authentication_TrustServerCertificate");
            // Same rule as Encrypt: only a visible "True" sets true, and any other visible text
            // sets false.
            if (entry != null && entry.Visible)
            {
                DBConfig.TrustServerCertificate = entry.Value == "True";
            }

            entry = connStringBuilder.FindEntry("ConnString_Type");
            if (entry != null && entry.Visible)
                DBConfig.ConnectionStringType = entry.Value;

            // Visible Additional and Password entries are appended after any ODBC driver
            // parameter. Additional entries become standard parameters, and Password entries
            // become password parameters.
            foreach (IConnectionStringEntry connStringEntry in connStringBuilder.FindEntrys(new ConnStringEntryType[] { ConnStringEntryType.Additional, ConnStringEntryType.Password }))
            {
                if (connStringEntry.Visible)
                {
                    if (connStringEntry.Type == ConnStringEntryType.Additional)
                        DBConfig.ParameterList.Add(new ConnStringParameter(connStringEntry.Name, connStringEntry.Value, ConnStringParameter.ConnStringParameterType.standard));
                    else
                        DBConfig.ParameterList.Add(new ConnStringParameter(connStringEntry.Name, connStringEntry.Value, ConnStringParameter.ConnStringParameterType.password));
                }
            }
        }

        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// Reads child elements in any order and dispatches on each element's name. A repeated
        /// element overwrites the earlier value, and parameters are appended to the existing list.
        /// Booleans use Boolean.Parse and enums ignore case, matching what WriteXml writes. Some
        /// fields are set through their backing fields, so loading them raises no PropertyChanged.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Throws unless the reader is on a "Database" start element.
            reader.ReadStartElement("Database");

            // Loops until the reader reaches its end. Any element not listed reaches the final
            // branch, where ReadEndElement requires an end tag, as at the closing of Database.
            while (!reader.EOF)
            {
                // The password, certificate password and token elements are decrypted through the
                // Encrypted* setters. Numeric elements throw if their text is not a valid unsigned
                // number.
                if (reader.IsStartElement("ID"))
                    this.ID = UInt32.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("Name"))
                    this.Name = reader.ReadElementString();
                else if (reader.IsStartElement("ServerName"))
                    this.ServerName = reader.ReadElementString();
                else if (reader.IsStartElement("DatabaseName"))
                    this.DatabaseName = reader.ReadElementString();
                else if (reader.IsStartElement("TableName"))
                    this.TableName = reader.ReadElementString();
                else if (reader.IsStartElement("Authentication"))
                    this.Authentication = Boolean.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("UserID"))
                    this.UserID = reader.ReadElementString();
                else if (reader.IsStartElement("Password"))
                    this.EncryptedPwd = reader.ReadElementString();
                else if (reader.IsStartElement("Driver"))
                    this.Driver = reader.ReadElementString();
                else if (reader.IsStartElement("Provider"))
                    this.Provider = reader.ReadElementString();
                else if (reader.IsStartElement("Port"))
                    this.Port = UInt32.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("Protocol"))
                    this.Protocol = reader.ReadElementString();
                else if (reader.IsStartElement("Scheme"))
                    this.Scheme = reader.ReadElementString();
                else if (reader.IsStartElement("Sequence"))
                    this.Sequence = reader.ReadElementString();
                else if (reader.IsStartElement("SystemDB"))
                    this.SystemDB = reader.ReadElementString();
                else if (reader.IsStartElement("FireBird_ClientDLLPath"))
                    this.FireBird_ClientDLLPath = reader.ReadElementString();
                else if (reader.IsStartElement("OLDASCIIFormat"))
                    this.OLDASCIIFormat = Boolean.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("ASCIISeparator"))
                    this.ASCIISeparator = reader.ReadElementString();
                else if (reader.IsStartElement("DBValueType"))
                    this.DBValueType = (E_ValueType)Enum.Parse(typeof(E_ValueType), reader.ReadElementString(), true);
                else if (reader.IsStartElement("DBType"))
                {
                    // An unknown DBType name falls back to None instead of failing. The other enum
                    // elements throw on unknown names.
                    try
                    {
                        this.DBType = (E_DatabaseType)Enum.Parse(typeof(E_DatabaseType), reader.ReadElementString(), true);
                    }
                    catch
                    {
                        this.DBType = E_DatabaseType.None;
                    }
                }
                else if (reader.IsStartElement("OdbcSubType"))
                    this.OdbcSubType = (E_OdbcSubType)Enum.Parse(typeof(E_OdbcSubType), reader.ReadElementString(), true);
                else if (reader.IsStartElement("DriverType"))
                    this.DriverType = (E_DriverType)Enum.Parse(typeof(E_DriverType), reader.ReadElementString(), true);
                else if (reader.IsStartElement("Temporary"))
                    this.Temporary = Boolean.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("Disabled"))
                    this.Disabled = Boolean.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("Description"))
                    this.Description = reader.ReadElementString();
                else if (reader.IsStartElement("FailOverDBID"))
                    this.FailOverDBID = UInt32.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("AdditionalParameter"))
                {
                    // IDs are assigned 1, 2, 3 in document order, because WriteXml does not store
                    // them. For example, three Parameter elements get IDs 1, 2 and 3.
                    int id = 0;

                    // After an empty <AdditionalParameter/>, which WriteXml produces when there
                    // are no parameters, no Parameter follows. The inner test then skips the
                    // end-tag read, because no end tag exists.
                    reader.ReadStartElement();
                    if (reader.IsStartElement("Parameter"))
                    {
                        while (reader.IsStartElement("Parameter"))
                        {
                            reader.ReadAttributeValue();

                            ConnStringParameter newParameter = new ConnStringParameter();

                            // Attributes are read while still on the Parameter start element. The
                            // Type attribute is parsed ignoring case, and an unknown type throws.
                            newParameter.ParameterName = reader.GetAttribute("Name");
                            newParameter.ParameterValue = reader.GetAttribute("Value");
                            newParameter.ParameterType = (ConnStringParameter.ConnStringParameterType)Enum.Parse(
                                typeof(ConnStringParameter.ConnStringParameterType), reader.GetAttribute("Type"), true);
                            id++;
                            newParameter.ID = id;

                            _ParameterList.Add(newParameter);

                            // Parameter elements have no content, so this steps straight to the
                            // next sibling or to the closing tag.
                            reader.ReadStartElement();
                        }
                        // Consumes </AdditionalParameter>, which is reached only when at least one
                        // Parameter was read.
                        reader.ReadEndElement();
                    }
                }
                else if (reader.IsStartElement("SslCa"))
                    _sslCa = reader.ReadElementString();
                else if (reader.IsStartElement("SslCertificateFilePath"))
                    _sslCertFilePath = reader.ReadElementString();
                else if (reader.IsStartElement("SslCertificatePassword"))
                    this.EncryptedSslCertPassword = reader.ReadElementString();
                else if (reader.IsStartElement("Token"))
                  this.EncryptedToken = reader.ReadElementString();
                else if (reader.IsStartElement("AuthenticationMechanism"))
                    _authenticationMechanism = (E_AuthenticationMechanism)Enum.Parse(typeof(E_AuthenticationMechanism), reader.ReadElementString(), true);
                else if (reader.IsStartElement("Encrypt"))
                    _encrypt = Boolean.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("TrustServerCertificate"))
                    _trustServerCertificate = Boolean.Parse(reader.ReadElementString());
                else if (reader.IsStartElement("ConnectionStringType"))
                    this.ConnectionStringType = reader.ReadElementString();
                else
                    reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Writes every value as a child element in a fixed order, although ReadXml accepts any
        /// order. Booleans appear as "True" or "False", enums by name, and the three secrets
        /// encrypted. Element names must stay in step with ReadXml, and two SSL names differ from
        /// their property names.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ID", this.ID.ToString());
            writer.WriteElementString("Name", this.Name);
            writer.WriteElementString("ServerName", this.ServerName);
            writer.WriteElementString("DatabaseName", this.DatabaseName);
            writer.WriteElementString("TableName", this.TableName);
            writer.WriteElementString("Authentication", this.Authentication.ToString());
            writer.WriteElementString("UserID", this.UserID);
            writer.WriteElementString("Password", this.EncryptedPwd.ToString());
            writer.WriteElementString("Driver", this.Driver);
            writer.WriteElementString("Provider", this.Provider);
            writer.WriteElementString("Port", this.Port.ToString());
            writer.WriteElementString("Protocol", this.Protocol);
            writer.WriteElementString("Scheme", this.Scheme);
            writer.WriteElementString("Sequence", this.Sequence);
            writer.WriteElementString("SystemDB", this.SystemDB);
            writer.WriteElementString("FireBird_ClientDLLPath", this.FireBird_ClientDLLPath);
            writer.WriteElementString("OLDASCIIFormat", this.OLDASCIIFormat.ToString());
            writer.WriteElementString("ASCIISeparator", this.ASCIISeparator);
            writer.WriteElementString("DBValueType", this.DBValueType.ToString());
            writer.WriteElementString("DBType", this.DBType.ToString());
            writer.WriteElementString("OdbcSubType", this.OdbcSubType.ToString());
            writer.WriteElementString("DriverType", this.DriverType.ToString());
            writer.WriteElementString("Temporary", this.Temporary.ToString());
            writer.WriteElementString("Disabled", this.Disabled.ToString());
            writer.WriteElementString("Description", this.Description);
            writer.WriteElementString("FailOverDBID", this.FailOverDBID.ToString());
            // Parameters are written as attributes only, and their IDs are left out because
            // ReadXml renumbers them. An empty list yields an element with no children.
            writer.WriteStartElement("AdditionalParameter");
            foreach (ConnStringParameter param in _ParameterList)
            {
                writer.WriteStartElement("Parameter");
                writer.WriteAttributeString("Name", param.ParameterName);
                writer.WriteAttributeString("Value", param.ParameterValue);
                writer.WriteAttributeString("Type", param.ParameterType.ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // AuthenticationMechanism is written by name and read back ignoring case.
            writer.WriteElementString("AuthenticationMechanism", this.AuthenticationMechanism.ToString());
            writer.WriteElementString("SslCa", this.SslCa);
            writer.WriteElementString("SslCertificateFilePath", this.SslCertFilePath);
            writer.WriteElementString("SslCertificatePassword", this.EncryptedSslCertPassword);
            writer.WriteElementString("Token", this.EncryptedToken);
            writer.WriteElementString("ConnectionStringType", this.ConnectionStringType);
            writer.WriteElementString("Encrypt", this.Encrypt.ToString());
            writer.WriteElementString("TrustServerCertificate", this.TrustServerCertificate.ToString());
       }

        /// <summary>
        /// Returns null, so no schema is supplied for this element.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        #endregion
    }
}
