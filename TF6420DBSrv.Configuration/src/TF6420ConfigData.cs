/*
 * Holds the server settings and five keyed collections (databases, ADS devices, auto-log groups,
 * tables and symbol lists), and converts database entries between two configuration layouts.
 * Callers read and change the collections through properties that return the live objects. Only
 * derived classes can swap out a whole collection. Clean empties everything, including the inner
 * lists of database, table and symbol-list entries. Convert rewrites only DatabaseList but reads
 * AutoLogGroupList and TableList. Toward FileType1_0 it also changes DBID on auto-log groups, so
 * those collections must be loaded before it runs.
 */
namespace TF6420DBSrv.Configuration;

using static TF6420DBSrv.Configuration.ConfigurationFile;

/// <summary>
/// Holds the whole server configuration in keyed lists, and converts database entries between file
/// formats.
/// </summary>
public class TF6420ConfigData{


	/// <summary>
	/// Contains the data needed to start the server
	/// </summary>
	 private Configuration.BaseObjects.IServerSettings SrvSettings;

    /// <summary>
    /// A plain pass-through to SrvSettings with no checks. Null is accepted, and nothing in this
    /// class assigns the field, so it stays null until a caller sets it.
    /// </summary>
    public Configuration.BaseObjects.IServerSettings DBSrvSettings
    {
        get { return SrvSettings; }
        set { SrvSettings = value; }
    }

    /// <summary>
    /// Created once with the object. Clean empties this collection rather than replacing it, so a
    /// reference taken earlier from DatabaseList still points at the collection in use after Clean.
    /// </summary>
    private SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IDatabase> DBList =
        new SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IDatabase> (3);

    /// <summary>
    /// The getter hands out the live collection, so callers add and remove entries on it directly.
    /// The protected setter lets only derived classes replace the whole collection.
    /// </summary>
    public SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IDatabase> DatabaseList
    {
        get { return DBList; }
        protected set { DBList = value; }
    }


    /// <summary>
    /// Clean only removes entries from this collection and does not look inside the device objects.
    /// </summary>
    private SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IADSDevice> AdsDevList =
        new SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IADSDevice> (4);

    public SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IADSDevice> AdsDeviceList
    {
        get { return AdsDevList; }
        protected set { AdsDevList = value; }
    }


    /// <summary>
    /// Convert reads DBID and DBTableID from these groups. Toward FileType1_0 it rewrites DBID for
    /// every group that is moved onto a copied database.
    /// </summary>
    private SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IAutoLogGroup> AutoLogGrpList =
        new SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IAutoLogGroup> (18);

    public SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.IAutoLogGroup> AutoLogGroupList
    {
        get { return AutoLogGrpList; }
        protected set { AutoLogGrpList = value; }
    }

    /// <summary>
    /// During Convert each auto-log group's DBTableID is looked up here to supply the TableName
    /// copied into its database entry.
    /// </summary>
    private SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.ITable> _TableList =
		new SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.ITable> (19);

	public SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.ITable> TableList 
    { 
        get { return _TableList; } 
		protected set { this._TableList = value; }
    }



	/// <summary>
	/// Each entry is itself a collection, which Clean empties before dropping the entry.
	/// </summary>
	private SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.ISymbolList> _SymbolListList =
		new SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.ISymbolList> (20);
    
	public SaveDictionary<TF6420DBSrv.Configuration.BaseObjects.ISymbolList> SymbolsList 
	{
		get{return this._SymbolListList;}
		protected set{ this._SymbolListList=value;}
	}

    /// <summary>
    /// Empties every list and, where an entry owns inner lists (parameters, columns, symbols),
    /// clears those first, so objects still referenced elsewhere are left empty too.
    /// </summary>
    public void Clean()
    {
        // Inner lists are cleared while the entries can still be reached through Values. After
        // DBList.Clear, this method could no longer find them.
        foreach (var db in DBList.Values)
            db.ParameterList.Clear();
        DBList.Clear();
        // Device and group entries are only removed, and their own contents are left as they are.
        AdsDeviceList.Clear();
        AutoLogGrpList.Clear();
        foreach (var t in _TableList.Values)
            t.Columns.Clear();
        _TableList.Clear();
        foreach (var s in _SymbolListList.Values)
            s.Clear();
        _SymbolListList.Clear();
    }

	

    #region convert from/to different formats

    /// <summary>
    /// Rewrites DatabaseList in place. It does nothing for an unknown source format or when source
    /// and target are the same. Target FileType1_0 goes from raw ODBC parameters to typed entries;
    /// any other target goes the other way.
    /// </summary>
    public void Convert(ConfigurationFileType OldConfigType, ConfigurationFileType NewConfigType)
    {
        // A FileType1_0 target from any other known source takes the first branch. Every other
        // target, including Unspecified, takes the reverse branch, whatever the source was.
        if ((OldConfigType == ConfigurationFileType.Unspecified) || (OldConfigType == NewConfigType))
            return;

        if (NewConfigType == ConfigurationFileType.FileType1_0)
        {
            // Keys are copied to an array first because the loop adds and replaces entries, which
            // would break enumeration of the live key set.
            uint[] dbIds = DatabaseList.Keys.ToArray();
            foreach (uint dId in dbIds)
            {
                // db is the stored object itself, so the edits below change it in place.
                var db = DatabaseList[dId];
                // Every auto-log group that writes to this database. In the 1.0 layout each
                // database entry carries a single table name.
                var ag = AutoLogGroupList.Values.Where((g) => g.DBID == db.ID);
                // ag is a deferred query, so Count() and the loop below each run the filter again
                // over the current groups. A database that no group uses keeps its TableName and
                // stays a single entry.
                if (ag.Count() > 0)
                {
                    // The first group reuses the existing entry; each further group gets a copy
                    // with its own table name.
                    bool first = false;
                    // Groups come in the order of AutoLogGroupList.Values, so that order decides
                    // which group keeps the original entry. For example, if groups 5 and 7 both
                    // use database 1 and group 5 is listed first, database 1 takes group 5's table
                    // and group 7 is moved to a new copy.
                    foreach (var g in ag)
                    {
                        if (first == false)
                        {
                            first = true;
                            // The group's table name overwrites any TableName the database already
                            // had.
                            db.TableName = TableList[g.DBTableID].TableName;
                            DatabaseList[dId] = db;
                        }
                        else
                        {
                            var copyDB = new BaseObjects.Database();
                            // db.Copy is given the new object, and then its ID and TableName are
                            // overwritten below.
                            db.Copy(copyDB);
                            // Picks the lowest free ID starting at 1. For example, with IDs 1, 2
                            // and 4 taken, the copy gets 3.
                            uint id = 1;
                            while (DatabaseList.ContainsKey(id))
                                id++;
                            copyDB.ID = id;
                            copyDB.TableName = TableList[g.DBTableID].TableName;
                            // The copy is not in dbIds, so this loop does not visit it. The second
                            // pass below picks it up.
                            DatabaseList.Add(id, copyDB);
                            // Repoints the group at the copy so that it keeps logging to its own
                            // table.
                            AutoLogGroupList[g.ID].DBID = id;
                        }
                    }
                }
            }

            // Takes a fresh key snapshot so the copies added above are converted as well.
            uint[] dbIds2 = DatabaseList.Keys.ToArray();
            foreach (uint dId2 in dbIds2)
            {
                var db = DatabaseList[dId2];
                BaseObjects.IDatabase db2 = null;

                // ODBC entries are rebuilt from scratch so that no raw parameters carry over.
                // Other types keep the same object and only have their type changed.
                if (db.DBType == BaseObjects.E_DatabaseType.Database_Odbc)
                {
                    // Only ID, Name and TableName carry over from the old object. The typed fields
                    // are filled from the parameters, and any parameter whose name no case below
                    // matches is dropped.
                    db2 = new BaseObjects.Database() { ID = dId2, Name = db.Name, TableName = db.TableName };
                }
                else
                {
                    db2 = db;
                }

                // The switch reads DBType and OdbcSubType from the old object, while all results
                // are written onto db2.
                switch (db.DBType)
                {
                    case BaseObjects.E_DatabaseType.Database_Odbc:
                        switch (db.OdbcSubType)
                        {
                            case BaseObjects.E_OdbcSubType.MySQL:
                                db2.DBType = BaseObjects.E_DatabaseType.ODBC_MySQL;
                                // Names are compared upper-cased, so Server, SERVER and server all
                                // reach the same case. Values are taken as they are. If a name
                                // appears twice, the later value wins.
                                foreach (var p in db.ParameterList)
                                {
                                    switch (p.ParameterName.ToUpper())
                                    {
                                        case "DRIVER":
                                            // Braces are removed here and put back on the way out,
                                            // so a driver like {X} is stored as X.
                                            string driver = p.ParameterValue.TrimStart('{');
                                            driver = driver.TrimEnd('}');
                                            db2.Driver = driver;
                                            break;

                                        case "SERVER":
                                            db2.ServerName = p.ParameterValue;
                                            break;

                                        case "DATABASE":
                                            db2.DatabaseName = p.ParameterValue;
                                            break;

                                        case "PORT":
                                            // Parse throws when the value is not a non-negative
                                            // integer that fits a uint, and that aborts the whole
                                            // conversion.
                                            db2.Port = uint.Parse(p.ParameterValue); //will throw exception
                                            break;

                                        case "UID":
                                            db2.UserID = p.ParameterValue;
                                            break;

                                        case "PWD":
                                            // Authentication is set only when a PWD parameter
                                            // exists. Without one, it keeps whatever the new
                                            // object starts with.
                                            db2.Password = p.ParameterValue;
                                            db2.Authentication = true;
                                            break;
                                    }
                                }
                                break;
                            // Uses the same mapping as MySQL, so a PORT value that does not parse
                            // aborts the conversion in the same way.
                            case BaseObjects.E_OdbcSubType.Postgre:
                                db2.DBType = BaseObjects.E_DatabaseType.ODBC_PostgreSQL;
                                foreach (var p in db.ParameterList)
                                {
                                    switch (p.ParameterName.ToUpper())
                                    {
                                        case "DRIVER":
                                            string driver = p.ParameterValue.TrimStart('{');
                                            driver = driver.TrimEnd('}');
                                            db2.Driver = driver;
                                            break;

                                        case "SERVER":
                                            db2.ServerName = p.ParameterValue;
                                            break;

                                        case "DATABASE":
                                            db2.DatabaseName = p.ParameterValue;
                                            break;

                                        case "PORT":
                                            db2.Port = uint.Parse(p.ParameterValue); //will throw exception
                                            break;

                                        case "UID":
                                            db2.UserID = p.ParameterValue;
                                            break;

                                        case "PWD":
                                            db2.Password = p.ParameterValue;
                                            db2.Authentication = true;
                                            break;
                                    }
                                }
                                break;
                            // Oracle has no PORT or DATABASE case, so those parameters are
                            // dropped.
                            case BaseObjects.E_OdbcSubType.Oracle:
                                db2.DBType = BaseObjects.E_DatabaseType.ODBC_Oracle;
                                foreach (var p in db.ParameterList)
                                {
                                    switch (p.ParameterName.ToUpper())
                                    {
                                        case "DRIVER":
                                            string driver = p.ParameterValue.TrimStart('{');
                                            driver = driver.TrimEnd('}');
                                            db2.Driver = driver;
                                            break;

                                        case "SERVER":
                                            // For Oracle the SERVER parameter maps to
                                            // DatabaseName, not ServerName, matching the reverse
                                            // mapping below.
                                            db2.DatabaseName = p.ParameterValue;
                                            break;

                                        case "UID":
                                            db2.UserID = p.ParameterValue;
                                            break;

                                        case "PWD":
                                            db2.Password = p.ParameterValue;
                                            db2.Authentication = true;
                                            break;
                                    }
                                }
                                break;
                            // Firebird reads the server and the path together from DATABASE.
                            // SERVER and PORT parameters have no case here and are dropped.
                            case BaseObjects.E_OdbcSubType.Firebird:
                                db2.DBType = BaseObjects.E_DatabaseType.ODBC_Firebird;
                                foreach (var p in db.ParameterList)
                                {
                                    switch (p.ParameterName.ToUpper())
                                    {
                                        case "DRIVER":
                                            string driver = p.ParameterValue.TrimStart('{');
                                            driver = driver.TrimEnd('}');
                                            db2.Driver = driver;
                                            break;

                                        case "DATABASE":
                                            // Splits "host:path" at the first colon only; later
                                            // colons stay in the path. For example,
                                            // "srv:C:\db.fdb" gives server "srv" and database
                                            // "C:\db.fdb".
                                            if (p.ParameterValue.Contains(":"))
                                            {
                                                string[] db_parts = p.ParameterValue.Split(':');
                                                // A value that starts with ':' gives an empty
                                                // ServerName. That is what the reverse branch writes
                                                // when ServerName is empty or null, because
                                                // String.Format renders null as an empty string.
                                                db2.ServerName = db_parts[0];
                                                db2.DatabaseName = db_parts[1];
                                                if (db_parts.Length > 2)
                                                {
                                                    for (int i = 2; i < db_parts.Length; i++)
                                                    {
                                                        db2.DatabaseName = db2.DatabaseName + ":" + db_parts[i];
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Without a colon, the whole value becomes the
                                                // database, and ServerName is not set.
                                                db2.DatabaseName = p.ParameterValue;
                                            }
                                            break;

                                        case "CLIENT":
                                            db2.FireBird_ClientDLLPath = p.ParameterValue;
                                            break;

                                        case "UID":
                                            db2.UserID = p.ParameterValue;
                                            break;

                                        case "PWD":
                                            db2.Password = p.ParameterValue;
                                            db2.Authentication = true;
                                            break;
                                    }
                                }
                                break;
                            // DB2 takes the host from HOSTNAME rather than SERVER and also keeps
                            // PROTOCOL. The LONGDATACOMPAT parameter that the reverse branch adds
                            // has no case here.
                            case BaseObjects.E_OdbcSubType.DB2:
                                db2.DBType = BaseObjects.E_DatabaseType.ODBC_DB2;
                                foreach (var p in db.ParameterList)
                                {
                                    switch (p.ParameterName.ToUpper())
                                    {
                                        case "DRIVER":
                                            string driver = p.ParameterValue.TrimStart('{');
                                            driver = driver.TrimEnd('}');
                                            db2.Driver = driver;
                                            break;

                                        case "HOSTNAME":
                                            db2.ServerName = p.ParameterValue;
                                            break;

                                        case "DATABASE":
                                            db2.DatabaseName = p.ParameterValue;
                                            break;

                                        case "PORT":
                                            db2.Port = uint.Parse(p.ParameterValue); //will throw Exception
                                            break;

                                        case "PROTOCOL":
                                            db2.Protocol = p.ParameterValue;
                                            break;

                                        case "UID":
                                            db2.UserID = p.ParameterValue;
                                            break;

                                        case "PWD":
                                            db2.Password = p.ParameterValue;
                                            db2.Authentication = true;
                                            break;
                                    }
                                }
                                break;
                            case BaseObjects.E_OdbcSubType.Unknown:
                                db2.DBType = BaseObjects.E_DatabaseType.Database_Odbc;
                                // Entries with an unknown subtype are flattened back into one
                                // provider string, such as "A=1;B=2;".
                                db2.Provider = String.Empty;
                                foreach (var p in db.ParameterList)
                                {
                                    // Parameters are written in ParameterList order with no
                                    // escaping. An empty list leaves Provider as an empty string.
                                    db2.Provider += String.Format("{0}={1};", p.ParameterName, p.ParameterValue);
                                }
                                break;
                            // Any other subtype leaves db2 with only ID, Name and TableName, and
                            // its DBType is not set here.
                            default:
                                break;
                        }
                        break;

                    case BaseObjects.E_DatabaseType.ODP_Oracle:
                        // ODP_Oracle becomes OCI_Oracle; the other branch maps it back.
                        db2.DBType = BaseObjects.E_DatabaseType.OCI_Oracle;
                        break;

                    // Non-ODBC types other than ODP_Oracle keep their object unchanged.
                    default:
                        break;
                }
                // For ODBC entries this puts the rebuilt object in the slot, so DatabaseList no
                // longer holds the old object or its ParameterList.
                DatabaseList[dId2] = db2;
            }
        }
        else
        {
            // Keys are snapshotted because entries are replaced during the loop. Nothing is added
            // or removed here, so copies made by a forward split stay as separate entries.
            uint[] dbIds = DatabaseList.Keys.ToArray();
            // db2 is shared across iterations; every case assigns it before use.
            BaseObjects.IDatabase db2 = null;
            foreach (uint dId in dbIds)
            {
                var db = DatabaseList[dId];
                switch (db.DBType)
                {
                    case BaseObjects.E_DatabaseType.OCI_Oracle:
                        // This changes the existing object in place, not a copy.
                        db2 = db;
                        db2.DBType = BaseObjects.E_DatabaseType.ODP_Oracle;
                        DatabaseList[dId] = db2;
                        break;

                    case BaseObjects.E_DatabaseType.ODBC_MySQL:
                        // The rebuilt entry takes only ID and Name from the typed entry. TableName
                        // is not copied, and the connection data goes only into ParameterList.
                        db2 = new BaseObjects.Database();
                        db2.ID = dId;
                        db2.Name = db.Name;
                        db2.DBType = BaseObjects.E_DatabaseType.Database_Odbc;
                        db2.OdbcSubType = BaseObjects.E_OdbcSubType.MySQL;
                        // Trimming the braces and then wrapping the value again means that both X
                        // and {X} come out as {X}.
                        string driver = db.Driver.TrimStart('{');
                        driver = driver.TrimEnd('}');

                        // Each parameter's index is the list count plus one, so indexes run 1, 2,
                        // 3 in insertion order.
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Driver", String.Format("{{{0}}}", driver), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Server", db.ServerName, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Database", db.DatabaseName, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        // Port is written as a decimal string, which the PORT case of the forward
                        // branch parses back.
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Port", db.Port.ToString(), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        // Option=3 is always added for MySQL. It is dropped again on the way back,
                        // because the forward mapping ignores unknown keys.
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Option", "3", BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Uid", db.UserID, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        // Only the password parameter uses the password type, and every other
                        // parameter uses the standard type.
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Pwd", db.Password, BaseObjects.ConnStringParameter.ConnStringParameterType.password));
                        DatabaseList[dId] = db2;
                        break;

                    case BaseObjects.E_DatabaseType.ODBC_PostgreSQL:
                        // PostgreSQL uses the same layout as MySQL without the Option parameter.
                        db2 = new BaseObjects.Database();
                        db2.ID = dId;
                        db2.Name = db.Name;
                        db2.DBType = BaseObjects.E_DatabaseType.Database_Odbc;
                        db2.OdbcSubType = BaseObjects.E_OdbcSubType.Postgre;
                        driver = db.Driver.TrimStart('{');
                        driver = driver.TrimEnd('}');
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Driver", String.Format("{{{0}}}", driver), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Server", db.ServerName, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Database", db.DatabaseName, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Port", db.Port.ToString(), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Uid", db.UserID, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Pwd", db.Password, BaseObjects.ConnStringParameter.ConnStringParameterType.password));
                        DatabaseList[dId] = db2;
                        break;

                    // Only Driver, Server, Uid and Pwd are written, so ServerName and Port do not
                    // appear in the result.
                    case BaseObjects.E_DatabaseType.ODBC_Oracle:
                        db2 = new BaseObjects.Database();
                        db2.ID = dId;
                        db2.Name = db.Name;
                        db2.DBType = BaseObjects.E_DatabaseType.Database_Odbc;
                        db2.OdbcSubType = BaseObjects.E_OdbcSubType.Oracle;
                        driver = db.Driver.TrimStart('{');
                        driver = driver.TrimEnd('}');
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Driver", String.Format("{{{0}}}", driver), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Server", db.DatabaseName, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Uid", db.UserID, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Pwd", db.Password, BaseObjects.ConnStringParameter.ConnStringParameterType.password));
                        DatabaseList[dId] = db2;
                        break;

                    case BaseObjects.E_DatabaseType.ODBC_InterBase:
                    case BaseObjects.E_DatabaseType.ODBC_Firebird:
                        db2 = new BaseObjects.Database();
                        db2.ID = dId;
                        db2.Name = db.Name;
                        db2.DBType = BaseObjects.E_DatabaseType.Database_Odbc;
                        db2.OdbcSubType = BaseObjects.E_OdbcSubType.Firebird;
                        driver = db.Driver.TrimStart('{');
                        driver = driver.TrimEnd('}');
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Driver", String.Format("{{{0}}}", driver), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        // Written as "server:database", which the DATABASE split above turns back
                        // into the two fields. InterBase entries come back as Firebird.
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Database", String.Format("{0}:{1}", db.ServerName, db.DatabaseName), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        // Client carries FireBird_ClientDLLPath, which the CLIENT case reads back.
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Client", db.FireBird_ClientDLLPath, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Uid", db.UserID, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Pwd", db.Password, BaseObjects.ConnStringParameter.ConnStringParameterType.password));
                        DatabaseList[dId] = db2;
                        break;

                    // The host goes out as Hostname and comes back through HOSTNAME. Protocol is
                    // written as it is stored.
                    case BaseObjects.E_DatabaseType.ODBC_DB2:
                        db2 = new BaseObjects.Database();
                        db2.ID = dId;
                        db2.Name = db.Name;
                        db2.DBType = BaseObjects.E_DatabaseType.Database_Odbc;
                        db2.OdbcSubType = BaseObjects.E_OdbcSubType.DB2;
                        driver = db.Driver.TrimStart('{');
                        driver = driver.TrimEnd('}');
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Driver", String.Format("{{{0}}}", driver), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Hostname", db.ServerName, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Database", db.DatabaseName, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Port", db.Port.ToString(), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Protocol", db.Protocol, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Uid", db.UserID, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "Pwd", db.Password, BaseObjects.ConnStringParameter.ConnStringParameterType.password));
                        // Always added for DB2, and likewise ignored when converting back.
                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "LONGDATACOMPAT", "1", BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                        DatabaseList[dId] = db2;
                        break;

                    // The provider string is parsed segment by segment, so parameter indexes
                    // follow the order of the segments.
                    case BaseObjects.E_DatabaseType.Database_Odbc:
                        db2 = new BaseObjects.Database();
                        db2.ID = dId;
                        db2.Name = db.Name;
                        db2.DBType = BaseObjects.E_DatabaseType.Database_Odbc;
                        db2.OdbcSubType = BaseObjects.E_OdbcSubType.Unknown;

                        // A null provider produces an ODBC entry with no parameters.
                        if (db.Provider != null)
                        {
                            // Empty segments, such as the one after a trailing ';' or between
                            // ';;', are skipped by the check below.
                            string[] parts = db.Provider.Split(';');

                            foreach (string p in parts)
                            {
                                if (String.IsNullOrEmpty(p))
                                    continue;
                                // Splitting on '=' breaks up values that contain '='. The pieces
                                // are joined again below, so "a==b" keeps the value "=b".
                                String[] pEntry = p.Split('=');
                                if (pEntry.Length == 0)
                                    continue;
                                // A segment that starts with '=' has no name, so it is skipped
                                // entirely, value included.
                                if (String.IsNullOrEmpty(pEntry[0]))
                                    continue;
                                if (pEntry.Length > 1)
                                {
                                    string value = pEntry[1];
                                    if (pEntry.Length > 2)
                                    {
                                        for (int i = 2; i < pEntry.Length; i++)
                                        {
                                            value += "=" + pEntry[i];
                                        }
                                    }

                                    // Key matching ignores case and surrounding spaces, so " pwd "
                                    // is also stored with the password type.
                                    if ((pEntry[0].TrimStart().TrimEnd().ToUpper() == "PWD") ||
                                        (pEntry[0].TrimStart().TrimEnd().ToUpper() == "PASSWORD"))
                                    {
                                        // Only leading spaces are trimmed from the stored name,
                                        // and trailing spaces and the value are kept. For example,
                                        // for "Driver={X}; Pwd=a=b", the second segment is stored
                                        // with the name Pwd, the value a=b and the password type.
                                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, pEntry[0].TrimStart(' '), value, BaseObjects.ConnStringParameter.ConnStringParameterType.password));
                                    }
                                    else
                                    {
                                        db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, pEntry[0].TrimStart(' '), value, BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                                    }
                                }
                                else
                                {
                                    // A segment with no '=' is kept as a parameter with an empty
                                    // name, holding the whole segment as its value.
                                    db2.ParameterList.Add(new BaseObjects.ConnStringParameter(db2.ParameterList.Count + 1, "", pEntry[0].TrimStart(' '), BaseObjects.ConnStringParameter.ConnStringParameterType.standard));
                                }
                            }
                        }
                        // Like the typed branches, this replaces the entry. Provider and every
                        // field other than ID and Name are not carried into the new object.
                        DatabaseList[dId] = db2;
                        break;

                    // Every other type, including ODP_Oracle, is left as it is.
                    default:
                        break;
                }
            }
        }
    }

    #endregion
}
