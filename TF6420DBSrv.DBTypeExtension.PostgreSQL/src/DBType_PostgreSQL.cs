using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using NpgsqlTypes;

using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.PostgreSQL
{
    /// <summary>
    /// TcDBSrv <see cref="ConnectionStringBuilder_PostgreSQL.Type"/> extension class for
    /// Database Management Type "PostgreSQL Database Management"
    /// </summary>
    /// <remarks>At this time supported up to PostgreSQL v15.1 64bit</remarks>
    /// <seealso cref="https://www.npgsql.org/doc/index.html">https://www.npgsql.org/doc/index.html</seealso>
    /// <seealso cref="Npgsql.NpgsqlConnection"/>
    public class DBType_PostgreSQL : IDBType, IDBConnector, ITcDBSrvConnector
    {
        private protected DBType_Interface _InterfaceType;

        private protected CancellationTokenSource NotificationCts;

        private protected Npgsql.NpgsqlConnection Conn;

        private protected ConnectionStringBuilder_PostgreSQL connStrBuilder;

        private protected SQLCommandBuilder_PostgreSQL commandBuilder;

        private protected Dictionary<ClassType, string> _classDict = new Dictionary<ClassType, string>();

        private protected readonly Dictionary<String, Encoding> PostgresEncodingDict = new Dictionary<string, Encoding>()
        {
            { "utf8",    System.Text.Encoding.UTF8    },
            { "utf16",   System.Text.Encoding.Unicode },
            { "unicode", System.Text.Encoding.Unicode },
            { "utf32",   System.Text.Encoding.UTF32   },
            { "ucs2",    System.Text.Encoding.Unicode },
            { "latin1",  System.Text.Encoding.UTF8    }, // Default Encoding
            { "gbk",     System.Text.Encoding.Unicode }
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="DBType_PostgreSQL"/> class.
        /// </summary>
        public DBType_PostgreSQL()
        {
            // UTC timestamps (Helper_TimestampMode 1) are written to "timestamp" columns, which
            // Npgsql 6 and later accepts only with its legacy timestamp behavior.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            // The builders are created here, so connStrBuilder exists before Settings is assigned
            // and calls ResetEntries.
            connStrBuilder = new ConnectionStringBuilder_PostgreSQL();
            commandBuilder = new SQLCommandBuilder_PostgreSQL();
            _classDict.Add(ClassType.Connector, GetType().Name);
            _classDict.Add(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_PostgreSQL).Name);
            _classDict.Add(ClassType.CommandBuilder, typeof(SQLCommandBuilder_PostgreSQL).Name);

            // The extension implements both the database connector and the PLC function-block
            // interfaces.
            _InterfaceType = DBType_Interface.IDBConnector | DBType_Interface.ITcDBSrvConnector;
        }

        private static readonly Dictionary<string, string> AssemblyRedirects = new Dictionary<string, string>
        {
            { "System.Runtime.CompilerServices.Unsafe", "6.0.0" },
            { "System.Memory", "4.5.5" },
            { "System.Buffers", "4.5.1" },
            { "System.Text.Json", "7.0.0" }
        };

        private static readonly HashSet<string> ResolvingAssemblies = new HashSet<string>();

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Check for resolving assemblies
                if (!ResolvingAssemblies.Add(args.Name))
                {
                    return null;
                }

                // Get the current directory where the host executable is located
                var exeDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Console.WriteLine($@"Current Assembly Location: {exeDirectory}");

                // Parse the requested assembly name and version from the event arguments
                var assemblyNameAndVersion = args.Name.Split(',');

                // Assembly names without a version part are left to the default resolution.
                if (assemblyNameAndVersion.Length >= 2)
                {
                    string assemblyName = assemblyNameAndVersion[0];
                    string versionString = assemblyNameAndVersion[1].Trim();

                    Version? requestedVersion = null;
                    if (versionString.StartsWith("Version="))
                    {
                        requestedVersion = Version.Parse(versionString.Substring("Version=".Length));
                    }

                    // Check if the assembly being requested needs a redirection
                    if (requestedVersion != null && AssemblyRedirects.TryGetValue(assemblyName, out var redirectedVersionStr))
                    {
                        var assemblyPath = Path.Combine(exeDirectory, $"{assemblyName}.dll");
                        if (File.Exists(assemblyPath))
                        {
                            var loadedAssemblyName = AssemblyName.GetAssemblyName(assemblyPath);
                            return Assembly.LoadFrom(assemblyPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                ResolvingAssemblies.Remove(args.Name);
            }


            return null;
        }

        #region IDBType

        /// <summary>
        /// Database Management Type TwinCAT ADS internal number
        /// </summary>
        public int DBTypeID
        {
            // This fixed number identifies the PostgreSQL type to TcDBSrv and must not change.
            get { return 22; }
        }

        /// <summary>
        /// Database Management Type Name
        /// </summary>
        public string Name
        {
            get
            {
                return "PostgreSQL";
            }
        }

        /// <summary>
        /// Database Management Description
        /// </summary>
        public string Description
        {
            get
            {
                return "TF6420 Database Server Connector (\"PostgreSQL\")";
            }
        }

        /// <summary>
        /// Current database Management type support Communication end (CE)
        /// </summary>
        public bool CESupported
        {
            get
            {
                return false;
            }
        }

        private ClassDictionary _ClassNames;

        private DBTypeSettings _Settings;

        /// <summary>
        /// List of native database management class names
        /// </summary>
        public ClassDictionary ClassNames
        {
            get
            {
                // The class dictionary is built on first access from the names registered in the
                // constructor.
                if (_ClassNames is null)
                {
                    _ClassNames = new ClassDictionary(_classDict);
                }
                return _ClassNames;
            }
        }

        /// <summary>
        /// Native database management interface type implementation
        /// </summary>
        public DBType_Interface InterfaceType
        {
            get
            {
                return _InterfaceType;
            }
        }

        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        /// <summary>
        /// Returns native connection string builder instance <see cref="IConnectionStringBuilder"/>
        /// </summary>
        public IConnectionStringBuilder ConnectionStringBuilder
        {
            get
            {
                return connStrBuilder;
            }
        }

        /// <summary>
        /// Connect to database using native library
        /// </summary>
        /// <param name="connectionString">TcDbSrv native connection string</param>
        /// <param name="cmdTimeout">TcDBSrv native connection string</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void Connect(string connectionString, int cmdTimeout)
        {
            try
            {
                // An existing connection object is reused, so the connection string only takes
                // effect the first time.
                if (Conn is null)
                {
                    Conn = new Npgsql.NpgsqlConnection(connectionString);
                }
                // Mode 2 passes the client certificate to Npgsql before the connection opens.
                if (Settings.GetSetting<int>("Authentication_AuthenticationMode") == 2)
                {
                    Conn.SslClientAuthenticationOptionsCallback = options => options.ClientCertificates = getClientCertificates();
                }
                // The command timeout is stored before opening, so every command created later
                // uses it.
                CommandTimeout = cmdTimeout;
                Conn.Open();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }

        private protected X509CertificateCollection getClientCertificates()
        {
            string certSource = Settings.GetSetting<string>("Authentication_SslCert");
            string certPassword = Settings.GetSetting<string>("Authentication_SslCertPassword");
            X509CertificateCollection _sslCerts = new X509CertificateCollection();
            // A missing password is replaced with the empty string, which the certificate
            // constructor accepts for unprotected files.
            if (string.IsNullOrEmpty(certPassword))
            {
                _sslCerts.Add(new X509Certificate(certSource, string.Empty));
            }
            else
            {
                _sslCerts.Add(new X509Certificate(certSource, certPassword));
            }
            return _sslCerts;
        }

        /// <summary>
        /// Disconnect from database server using native library
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (!(Conn is null))
                {
                    // Prepared statements are released before the connection returns to the pool.
                    // Errors during disconnect are ignored, so Conn may stay set if Close throws.
                    Conn.UnprepareAll();
                    Conn.Close();
                    Conn.Dispose();
                    Conn = null;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Connection status to database server
        /// </summary>
        public ConnectionState State
        {
            get
            {
                if (!(Conn is null))
                {
                    return Conn.State;
                }
                else
                {
                    // With no connection object the state is Broken, so ConnectionOpen reads false
                    // before Connect.
                    return ConnectionState.Broken;
                }
            }
        }

        /// <summary>
        /// Gets the time in seconds to wait for a command to execute.
        /// </summary>
        /// <remarks>Value set during database Connect to the time specified by the tcDBSrv</remarks>
        public int CommandTimeout
        {
            get;
            private protected set;
        }

        /// <summary>
        /// Returns database table Schema as list of column names and column type number
        /// </summary>
        /// <param name="tableName">Database Table name</param>
        /// <returns><see cref="DataSchema"/></returns>
        public DataSchema GetTableSchema(string tableName)
        {
            string _tableName = TableNameCheck(tableName);
            // LIMIT 1 keeps the query cheap, because only the column metadata is needed.
            return GetCommandSchema(string.Format("SELECT * FROM \"{0}\" LIMIT 1;", _tableName));
        }

        /// <summary>
        /// Returns database table Schema as list of column names and column type number
        /// </summary>
        /// <param name="tableName">Database Table name</param>
        /// <param name="getTableSchemaMode">Defines the way how to retrieve the database table schema. Can be very different, depending on the capabilities of the database extension</param>
        /// <returns><see cref="DataSchema"/></returns>
        /// <remarks>This adapter is not supporting the different modes, therefore te parameter will be ignored</remarks>
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            return GetTableSchema(tableName);
        }

        /// <summary>
        /// Returns sql command query Schema as list of column names and column type number
        /// </summary>
        /// <param name="sqlCmd">SQL Command string</param>
        /// <returns><see cref="DataSchema"/></returns>
        /// <remarks>DBType extension implementation need a valid and existing table name or procedure name</remarks>
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            try
            {
                using (Npgsql.NpgsqlCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = sqlCmd;
                    // KeyInfo asks Npgsql for key and read-only details, which getTableSchema
                    // copies into the schema.
                    using (Npgsql.NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                        return getTableSchema(dr);
                    }
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Returns database stored procedure table Schema as list of column names and column type number
        /// </summary>
        /// <param name="procedureName">Database Stored Procedure Name, must exist.</param>
        /// <param name="paraList">Defined parameters of the stored procedure</param>
        /// <returns><see cref="DataSchema"/></returns>
        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            try
            {
                // This transaction is never committed, so disposing it rolls back whatever the
                // procedure changed. Only the schema read from its result is kept.
                using (Npgsql.NpgsqlTransaction transaction = Conn.BeginTransaction())
                {
                    using (Npgsql.NpgsqlCommand cmd = Conn.CreateCommand())
                    {
                        string refCursorName = prepareRoutine(procedureName, paraList, "PROCEDURE", cmd, 0);

                        if (!String.IsNullOrEmpty(refCursorName))
                        {
                            cmd.ExecuteNonQuery();

                            using (Npgsql.NpgsqlCommand rscmd = Conn.CreateCommand())
                            {
                                rscmd.CommandText = string.Format("fetch all in \"{0}\";", refCursorName.Replace("\"", "\"\""));
                                rscmd.CommandType = System.Data.CommandType.Text;
                                rscmd.CommandTimeout = CommandTimeout;

                                using (Npgsql.NpgsqlDataReader dr = rscmd.ExecuteReader(CommandBehavior.Default))
                                {
                                    return getTableSchema(dr);
                                }
                            }
                        }
                        else
                        {
                            using (Npgsql.NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default))
                            {
                                return getTableSchema(dr);
                            }
                        }
                    }
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Execute native database command (e.g. SQL Insert, Update or Delete) without received data
        /// </summary>
        /// <param name="sqlCmd">SQL Command string</param>
        /// <param name="paraList">Defined SQL Parameters(Optional -> Can be also delivered inside the specified SQL Command string) <see cref="SQLCommandParameter"/></param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            ExecuteQuery(sqlCmd, paraList, false, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Execute native database command (e.g. SQL Select) with received data
        /// </summary>
        /// <param name="sqlCmd">SQL Command String</param>
        /// <param name="paraList">Defined SQL Parameters(Optional -> Can be also delivered inside the specified SQL Command string) <see cref="SQLCommandParameter"/></param>
        /// <param name="schema">Received database table <see cref="DataSchema"/></param>
        /// <param name="data">Received data as list of value items <see cref="object"/></param>
        /// <param name="rowCount">Count of received data rows</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, paraList, true, out schema, out data, out rowCount);
        }

        private void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;
            try
            {
                // Every command runs inside one transaction so that a refcursor returned by the
                // statement can still be fetched below. The commit comes after the fetch.
                using (Npgsql.NpgsqlTransaction transaction = Conn.BeginTransaction())
                {
                    using (Npgsql.NpgsqlCommand cmd = Conn.CreateCommand())
                    {
                        // add timeout
                        cmd.CommandTimeout = CommandTimeout;
                        cmd.CommandText = sqlCmd;
                        if (paraList != null)
                        {
                            // Add Parameters to command
                            foreach (SQLCommandParameter para in paraList)
                            {
                                para.Value = ToParameterValue(para.Value, commandBuilder.DBTypes[para.TypeID]);
                                //Money Work-around.
                                if (commandBuilder.DBTypes[para.TypeID] == NpgsqlTypes.NpgsqlDbType.Money)
                                {
                                    cmd.Parameters.Add(para.Name, NpgsqlDbType.Money).Value = Convert.ToDecimal(para.Value);
                                }
                                else if (para.ValueLength != 0)
                                {
                                    cmd.Parameters.Add(para.Name, commandBuilder.DBTypes[para.TypeID], para.ValueLength).Value = para.Value;
                                }
                                else
                                {
                                    cmd.Parameters.Add(para.Name, commandBuilder.DBTypes[para.TypeID]).Value = para.Value;
                                }
                            }
                        }

                        if (withReturnData)
                        {
                            using (Npgsql.NpgsqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.Default))
                            {
                                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                                GetDataValues(dataReader, out schema, out data, out rowCount);
                            }
                            //Check for "refcursor"s
                            if (schema.Any(x => x.TypeName == "refcursor"))
                            {
                                int idx = schema.IndexOf(schema.Single(x => x.TypeName == "refcursor"));
                                object refCursName = data.First()[idx];

                                using (Npgsql.NpgsqlCommand rscmd = Conn.CreateCommand())
                                {
                                    // The cursor name is used as a quoted identifier, with inner
                                    // quotes doubled.
                                    rscmd.CommandText = string.Format("fetch all in \"{0}\";", refCursName?.ToString().Replace("\"", "\"\""));
                                    rscmd.CommandType = System.Data.CommandType.Text;
                                    rscmd.CommandTimeout = CommandTimeout;

                                    using (Npgsql.NpgsqlDataReader dr = rscmd.ExecuteReader(CommandBehavior.Default))
                                    {
                                        GetDataValues(dr, out schema, out data, out rowCount);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // ExecuteQuery; the count of affected rows
                            rowCount = (uint)Math.Max(0, cmd.ExecuteNonQuery());
                            OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    // Here ErrorCode is used as the state text, where the other handlers use
                    // HResult.
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Notifies the TcDBSrv that data of a cyclic query is ready
        /// </summary>
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;

        /// <summary>
        /// Notifies the TcDBSrv of the status of a cyclic query
        /// </summary>
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;

        /// <summary>
        /// Execute native database command (e.g. SQL Select) without received data and with cyclic data Notification of received data.
        /// </summary>
        /// <param name="statusNotification">Used to Notify the TcDBSrv of current Status</param>
        /// <param name="dataNotification">Used to Notify the TcDBSrv that data is ready</param>
        /// <param name="sampleCount">Count of Data rows, used per notification</param>
        /// <param name="cycleTime_ms">SQL command query call cycle time</param>
        /// <param name="sqlCmd">SQL Command string</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void ExecuteQuery_Notification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            try
            {
                long startTicks = 0;
                // Each call creates a new token source, so ExecuteQuery_NotificationStop only
                // cancels the query that started last.
                NotificationCts = new CancellationTokenSource();
                using (Npgsql.NpgsqlCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = sqlCmd;
                    cmd.CommandTimeout = CommandTimeout;

                    using (Npgsql.NpgsqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                        DataSchema schema = getTableSchema(dataReader);

                        List<object[]> data = new List<object[]>();

                        startTicks = DateTime.Now.ToFileTime();
                        uint sampleCounter = 0;
                        uint notifyCounter = 0;

                        OnExecuteQueryStatusNotification(statusNotification, sampleCounter, false, false, false);

                        // Cancellation is checked only after Read has succeeded, so one more row
                        // may be fetched before the loop ends. Rows read before the stop are not
                        // sent.
                        while (dataReader.Read() && !NotificationCts.Token.IsCancellationRequested)
                        {
                            object[] rowData = new object[dataReader.FieldCount];
                            dataReader.GetValues(rowData);
                            data.Add(rowData);
                            sampleCounter++;

                            // A batch is sent when the buffer reaches exactly sampleCount rows.
                            // With sampleCount 0 this never happens, because the list already
                            // holds one row when it is first checked, so every row goes out in the
                            // final notification.
                            if (sampleCount == data.Count)
                            {
                                OnExecuteQueryStatusNotification(statusNotification, sampleCounter, false, false, false);

                                OnExecuteQueryNotification(dataNotification, startTicks, schema, data);
                                notifyCounter++;
                                // Each full batch moves the start timestamp on by its rows times
                                // the cycle time, in 100 ns file-time ticks. For example, 10 rows
                                // at 100 ms give 10 * 100 * 10 * 1000 = 10,000,000 ticks, which is
                                // one second.
                                startTicks = startTicks + (long)data.Count * cycleTime_ms * 10 * 1000;
                                data.Clear();
                            }
                        }
                        // The remainder after the last full batch is sent here unless the query
                        // was stopped. If the row count divides evenly by sampleCount, this sends
                        // an empty list.
                        if (!NotificationCts.Token.IsCancellationRequested)
                        {
                            notifyCounter++;
                            OnExecuteQueryNotification(dataNotification, startTicks, schema, data);
                        }

                        OnExecuteQueryStatusNotification(statusNotification, sampleCounter, NotificationCts.Token.IsCancellationRequested, true, false);
                    }
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Stop native database command (e.g. SQL Select) with cyclic Notification of received data.
        /// </summary>
        public void ExecuteQuery_NotificationStop()
        {
            NotificationCts?.Cancel();
        }

        /// <summary>
        /// Used to Notify the TcDBSrv of current Status
        /// </summary>
        /// <param name="notification">Object passed as ysStatusNotification</param>
        /// <param name="samples">Count of Data set changes, since last Notification</param>
        /// <param name="cancel">Notify cancellation for Current SQL command query called by ExecuteQuery_Notification</param>
        /// <param name="done">Notify finished or error, last call kind</param>
        /// <param name="error">is Done with Error</param>
        /// <remarks>When the last call is done with error, the TcDBSrv has no chance to read the error information!</remarks>
        protected void OnExecuteQueryStatusNotification(object notification, uint samples, bool cancel, bool done, bool error)
        {
            // busy is reported as the inverse of done, so every call before the final one counts
            // as still running.
            QueryStatusNotification?.Invoke(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
        }

        /// <summary>
        /// Used to Notify the TcDBSrv that data is ready
        /// </summary>
        /// <param name="notification">Object passed as yaDataNotification</param>
        /// <param name="startTicks">TcDateTime notification start timestamp. Followed data row timestamps are calculated by the TcDBSrv, based on cycle time</param>
        /// <param name="schema">Database table schema  <see cref="DataSchema"/></param>
        /// <param name="data">Data as List of rows with values</param>
        protected void OnExecuteQueryNotification(object notification, long startTicks, DataSchema schema, List<object[]> data)
        {
            QueryDataNotification?.Invoke(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
        }

        /// <summary>
        /// Execute native database command bulk data import / export
        /// </summary>
        /// <param name="connectionString">TcDbSrv native connection string</param>
        /// <param name="tableName">Database Table name</param>
        /// <param name="data">Bulk data as .Net Framework DataTable. <see href="https://learn.microsoft.com/en-us/dotnet/api/system.data.datatable?view=net-7.0"/> </param>
        /// <param name="timeout">Bulk data execution timeout in ms.</param>
        /// <param name="batchSize">Already implemented; RFU</param> 
        /// <param name="notifyAfter">Already implemented; RFU</param> 
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            try
            {
                // Bulk import uses a separate connection made from the given string, so it does
                // not hold the main connection.
                using (Npgsql.NpgsqlConnection conn = new Npgsql.NpgsqlConnection(connectionString))
                {
                    if (Settings.GetSetting<int>("Authentication_AuthenticationMode") == 2)
                    {
                        conn.SslClientAuthenticationOptionsCallback = options => options.ClientCertificates = getClientCertificates();
                    }
                    conn.Open();
                    // COPY in binary format needs each DataTable column to match the table column
                    // in order and type, because WriteRow sends values by position.
                    string sBulkCopyCmd = string.Format("COPY \"{0}\"(", TableNameCheck(tableName));
                    foreach (DataColumn column in data.Columns)
                    {
                        sBulkCopyCmd += string.Format("\"{0}\", ", column.ColumnName.Replace("\"", "\"\""));
                    }
                    // Removes the trailing ", " after the last column name.
                    sBulkCopyCmd = sBulkCopyCmd.Remove(sBulkCopyCmd.Length - 2, 2);
                    sBulkCopyCmd += ") FROM STDIN (FORMAT BINARY)";
                    Type[] columnTypes = GetBulkColumnTypes(conn, tableName, data);
                    using (var writer = conn.BeginBinaryImport(sBulkCopyCmd))
                    {
                        try
                        {
                            // writing table rows (WriteRow starts each row itself)
                            for (int iRow = 0; iRow < data.Rows.Count; iRow++)
                            {
                                writer.WriteRow(GetBulkRowValues(data.Rows[iRow], columnTypes));
                            }
                            // Complete commits the import. Disposing the importer without it
                            // cancels the whole COPY.
                            writer.Complete();
                            writer.Close();
                        }
                        catch (Exception)
                        {
                            try
                            {
                                writer.Dispose();
                            }
                            catch (Npgsql.NpgsqlException)
                            {
                                throw;
                            }
                            throw;
                        }
                    }
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Execute a stored procedure without returned data
        /// </summary>
        /// <param name="procedureName">Stored procedure name, database object has to be already available.</param>
        /// <param name="paraList">Parameter list containing procedure <see cref="SQLStoredProcedureParameter"/></param>
        /// <param name="paraValueList">List of procedure parameters containing the output values as array of bytes <see cref="ParameterValueInfo"/></param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Execute a stored procedure with returned data
        /// </summary>
        /// <param name="procedureName">Stored procedure name, database object has to be already available.</param>
        /// <param name="paraList">Parameter list containing procedure <see cref="SQLStoredProcedureParameter"/></param>
        /// <param name="paraValueList">List of procedure parameters containing the output values as array of bytes <see cref="ParameterValueInfo"/></param>
        /// <param name="schema">Received database table <see cref="DataSchema"/></param>
        /// <param name="data">Received data as list of value items <see cref="object"/></param>
        /// <param name="rowCount">Count of received data rows</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }

        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            paraValueList = null;
            schema = null;
            data = null;
            rowCount = 0;
            try
            {
                int arrayCount = 1;
                if (paraList.Count > 0)
                {
                    // The array length of the first parameter sets how many times the procedure
                    // runs. Every run uses its own transaction, and a failure stops the loop after
                    // the earlier runs have already committed.
                    arrayCount = paraList[0].nArrayCount;
                }
                for (int paraIndex = 0; paraIndex < arrayCount; paraIndex++)
                {
                    // Only the last run returns result rows. paraValueList is replaced on every
                    // run, so the caller sees the output parameters of the last run.
                    bool readData = withReturnData && (paraIndex == arrayCount - 1);
                    using (Npgsql.NpgsqlTransaction transaction = Conn.BeginTransaction())
                    {
                        using (Npgsql.NpgsqlCommand cmd = Conn.CreateCommand())
                        {
                            string refCursorName = prepareRoutine(procedureName, paraList, "PROCEDURE", cmd, paraIndex);

                            // A refcursor parameter means the procedure opens a cursor and does
                            // not return rows directly. The cursor is fetched inside the same
                            // transaction, because PostgreSQL closes it when the transaction ends.
                            if (!String.IsNullOrEmpty(refCursorName))
                            {
                                cmd.ExecuteNonQuery();

                                using (Npgsql.NpgsqlCommand rscmd = Conn.CreateCommand())
                                {
                                    rscmd.CommandText = string.Format("fetch all in \"{0}\";", refCursorName.Replace("\"", "\"\""));
                                    rscmd.CommandType = System.Data.CommandType.Text;
                                    rscmd.CommandTimeout = CommandTimeout;

                                    using (Npgsql.NpgsqlDataReader dr = rscmd.ExecuteReader(CommandBehavior.Default))
                                    {
                                        if (readData)
                                        {
                                            GetDataValues(dr, out schema, out data, out rowCount);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                using (Npgsql.NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default))
                                {
                                    if (readData)
                                    {
                                        GetDataValues(dr, out schema, out data, out rowCount);
                                    }
                                }
                            }
                            // Output values are read before the commit, while the command and its
                            // parameters are still valid.
                            GetParameterValues(cmd.Parameters, dbNullAllowed, out paraValueList);
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }
        #endregion

        #region IDBPLC
        /// <summary>
        /// Delivers settings object <see cref="DBTypeSettings"/> implemented and instantiated inside the native database library 
        /// </summary>
        public DBTypeSettings Settings
        {
            get
            {
                return _Settings;
            }
            set
            {
                _Settings = value;
                // Assigning settings reloads the connection-string entries from them.
                connStrBuilder.ResetEntries(_Settings);
            }
        }

        /// <summary>
        /// TcDBSrv FB_SQLExecuteQuery function block
        /// </summary>
        /// <param name="tableName">Database Table name</param>
        /// <param name="writeMode">Write mode definition <see cref="WriteMode"/></param>
        /// <param name="columnList">List of Column names on which the <paramref name="valueList"/> should be written</param>
        /// <param name="valueList">List of object data that will be written to the database.</param>
        /// <param name="schema">Database table schema list of column. This schema is used to check ist difference to the <paramref name="columnList"/>/<paramref name="valueList"/></param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            try
            {
                string _tableName = TableNameCheck(tableName);
                // Without a supplied schema, the table is queried once so that column types and
                // lengths are known.
                if (schema is null)
                {
                    schema = GetTableSchema(tableName);
                }

                string filterInfo = string.Empty;
                List<string> settColumns = new List<string>();
                List<string> settParaName = new List<string>();
                List<SQLCommandParameter> paraList = new List<SQLCommandParameter>();
                int index = 1;
                for (int i = 0; i < columnList.Count; i++)
                {
                    DataSchemaItem schemaItem = schema.Find(s => (s.ColumnName == columnList[i]));

                    // Columns missing from the schema and read-only columns (including
                    // auto-increment ones, see getTableSchema) are skipped, together with their
                    // values.
                    if ((schemaItem != null) && !schemaItem.IsReadOnly)
                    {
                        if (writeMode == WriteMode.Update)
                        {
                            // In update mode a column named "Name" (compared case-insensitively)
                            // becomes the LIKE filter instead of a SET target. It still takes the
                            // next parameter number, so its value is bound like the others.
                            if (String.Compare(schemaItem.ColumnName, "Name", true) == 0)
                            {
                                filterInfo = "\"Name\" like @" + ((paraList.Count) + 1).ToString();
                            }
                            else
                            {
                                settColumns.Add(columnList[i]);
                            }
                        }
                        else
                        {
                            settColumns.Add(columnList[i]);
                        }

                        // Parameters are numbered from the count of accepted columns, so they stay
                        // consecutive (@1, @2, ...) even when columns are skipped.
                        SQLCommandParameter para = new SQLCommandParameter("@" + ((paraList.Count) + 1).ToString(), (int)schemaItem.TcDBSrvColumnType, valueList[i], schemaItem.Length);
                        paraList.Add(para);
                        // The Name filter of update mode is no SET target, so its placeholder is
                        // not paired with a column.
                        if (settColumns.Count > settParaName.Count)
                        {
                            settParaName.Add(para.Name);
                        }

                        index++;
                    }
                }

                ICommand command;
                if (writeMode == WriteMode.Update)
                {
                    command = commandBuilder.CreateCommand_UPDATE(string.Empty, _tableName, settColumns.ToArray(), settParaName.ToArray(), filterInfo);
                }
                else
                {
                    command = commandBuilder.CreateCommand_INSERT(string.Empty, _tableName, settColumns.ToArray(), settParaName.ToArray());
                }
                ExecuteQuery(command.CommandString, paraList, false, out _, out _, out uint rowCount);
                // Update inserts the row when no row has its name (WriteMode.Update of the contract).
                if (writeMode == WriteMode.Update && rowCount == 0)
                {
                    FB_PLCDBWrite(tableName, WriteMode.Append, columnList, valueList, schema);
                }
            }
            catch (DBTypeException)
            {
                throw;
            }

        }

        /// <summary>
        /// TcDBSrv FB_DBPLCRead function block
        /// </summary>
        /// <param name="tableName">Database Table name</param>
        /// <param name="columnList">List of Column names which should be read from the database table</param>
        /// <param name="orderBy">Order column name, use columnList or column index (i.e. 0,1,...)</param>
        /// <param name="orderType">Order ascending or descending. One of the following values "AS" or "DESC"</param>
        /// <param name="filter">List of conditions used for the SQL PreparedStataments. <see cref="SQLConditionParameter"/></param>
        /// <param name="schema">Received database table <see cref="DataSchema"/></param>
        /// <param name="data">Received data as list of value items <see cref="object"/></param>
        /// <param name="rowCount">Count of received data rows</param>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            rowCount = 0;
            try
            {
                string _tableName = TableNameCheck(tableName);
                ICommand command = commandBuilder.CreateCommand_SELECT(string.Empty, _tableName, columnList.ToArray(), filter, orderBy, orderType);
                ExecuteQuery(command.CommandString, null, out schema, out data, out rowCount);
            }
            catch (DBTypeException)
            {
                throw;
            }
        }

        /// <summary>
        /// TcDBSrv FB_DBPLCCreate_Table function block
        /// </summary>
        /// <param name="tableName">Database Table name</param>
        /// <param name="nameSpace">Database namespace e.g. dbo for MS SQL</param>
        /// <param name="paraList">List of <see cref="SQLCommandParameter"/> used to create table</param>
        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            CreateTable(tableName, nameSpace, paraList);
        }

        /// <summary>
        /// TcDBSrv FB_DBPLCCreate_Table function block
        /// </summary>
        /// <param name="connectionString">TcDBSrv native connection string</param>
        /// <param name="databaseName">Database Name</param>
        public void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            CreateDatabase(connectionString, databaseName);
        }

        /// <summary>
        /// TcDBSrv FB_DBPLCCmd function block
        /// </summary>
        /// <param name="sExpression">Expression <see cref="PLCDBCmdParameterList"/></param>
        /// <param name="paraList">Parameterlist containing the parameters set as tokens inside the expression</param>
        /// <param name="schema">Received database table <see cref="DataSchema"/></param>
        /// <param name="data">Received data as list of value items <see cref="object"/></param>
        /// <param name="rowCount">Count of received data rows</param>
        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            int col = 1;
            List<SQLCommandParameter> plcParaList = new List<SQLCommandParameter>();
            foreach (PLCDBCmdParameterItem plcPara in paraList)
            {
                // Only tokens written as {Name} that appear in the expression become parameters.
                // They are numbered @1, @2, ... in the order of paraList, and unused entries take
                // no number.
                if (sExpression.Contains($"{{{plcPara.ParameterName}}}"))
                {
                    SQLCommandParameter para = null;
                    string paraName = "@" + ((col).ToString());
                    switch (plcPara.ParameterType)
                    {
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.Bit, plcPara.ParameterValue, 1);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.TinyInt, plcPara.ParameterValue, 1);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.DateTime, plcPara.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.SmallInt, plcPara.ParameterValue, 2);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.Integer, plcPara.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.BigInt, plcPara.ParameterValue, 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                            // UInt64 is passed as Money (decimal) because its range is larger than a signed
                            // 64-bit integer.
                            para = new SQLCommandParameter(paraName, (int)ColumnType.Money, plcPara.ParameterValue, 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.Float, plcPara.ParameterValue, 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.Real, plcPara.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.NVarChar, plcPara.ParameterValue, (int)plcPara.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.VarChar_WStr, plcPara.ParameterValue, (int)plcPara.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
                            para = new SQLCommandParameter(paraName, (int)ColumnType.Binary, plcPara.ParameterValue, (int)plcPara.ParameterSize);
                            break;
                        // NULL and unknown types create no parameter, so their tokens stay in the
                        // expression unchanged.
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.NULL:
                        default:
                            break;
                    }
                    // Warning !!! Experimental
                    if (para is not null)
                    {
                        // Quoted string tokens of the expression are replaced including their quotes
                        if ((plcPara.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.String) || (plcPara.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.WString))
                        {
                            // For strings, a token already wrapped in single quotes is replaced
                            // together with its quotes. The parameter supplies the value as text,
                            // and leftover quotes would turn the placeholder into a literal.
                            if (sExpression.Contains($"'{{{plcPara.ParameterName}}}'"))
                            {
                                sExpression = sExpression.Replace($"'{{{plcPara.ParameterName}}}'", para.Name);
                            }
                            else
                            {
                                sExpression = sExpression.Replace($"{{{plcPara.ParameterName}}}", para.Name);
                            }
                        }
                        else
                        {
                            sExpression = sExpression.Replace($"{{{plcPara.ParameterName}}}", para.Name);
                        }

                        plcParaList.Add(para);
                        col++;
                    }
                }
            }
            ExecuteQuery(sExpression, plcParaList, out schema, out data, out rowCount);
        }
        #endregion

        #region DBPLC2019

        /// <summary>
        /// Checks whether the connection is open according to the native database library
        /// </summary>
        public bool ConnectionOpen
        {
            get
            {
                return State == System.Data.ConnectionState.Open;
            }
        }

        /// <summary>
        /// TcDBSrv FB_SQLConnection function block
        /// </summary>
        /// <param name="connectionString">TcDBSrv native connection string</param>
        /// <param name="CommandTimeout">TcDBSrv SQL command execute timeout in ms.</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout)
        {
            Connect(connectionString, CommandTimeout);
        }

        /// <summary>
        /// TcDBSrv FB_SQLConnection function block
        /// </summary>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void FB_SQLConnection_Close()
        {
            Disconnect();
        }

        /// <summary>
        /// TcDBSrv FB_SQLCommand function block without returned data
        /// </summary>
        /// <param name="sqlCmd">SQL Command string</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void FB_SQLCommand(string sqlCmd)
        {
            ExecuteQuery(sqlCmd, null);
        }

        /// <summary>
        /// TcDBSrv FB_SQLCommand function block with returned data
        /// </summary>
        /// <param name="sqlCmd">SQL Command string</param>
        /// <param name="schema">Received database table <see cref="DataSchema"/></param>
        /// <param name="data">Received data as list of value items <see cref="object"/></param>
        /// <param name="rowCount">Count of received data rows</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void FB_SQLCommand(string sqlCmd, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }

        /// <summary>
        /// TcDBSrv FB_SQLStoredProcedure function block without returned data by SELECT command
        /// </summary>
        /// <param name="procedureName">Stored procedure name, database object has to be already available.</param>
        /// <param name="paraList">Parameter list as <see cref="List{T}"/> containing procedure <see cref="SQLStoredProcedureParameter"/></param>
        /// <param name="dbNullAllowed">
        /// Defines how Null Data will be handed within the reported <paramref name="paraValueList"/>.
        /// 1: NULL data will converted to Int64=0 by <see cref="BitConverter.GetBytes(long)"/>
        /// 0: NULL data will be handed as byte[size] byte array
        /// </param>
        /// <param name="paraValueList">List of procedure parameters containing the output values as array pf bytes <see cref="ParameterValueInfo"/></param>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        /// <summary>
        /// TcDBSrv FB_SQLStoredProcedure function block without returned parameters
        /// </summary>
        /// <param name="procedureName">Stored procedure name, database object has to be already available.</param>
        /// <param name="paraList">Parameter list as <see cref="List{T}"/> containing procedure <see cref="SQLStoredProcedureParameter"/></param>
        /// <param name="schema">Received database table <see cref="DataSchema"/></param>
        /// <param name="data">Received data as list of value items <see cref="object"/></param>
        /// <param name="rowCount">Count of received data rows</param>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        /// <summary>
        /// TcDBSrv FB_NoSQLExecuteQuery function block without returned data
        /// </summary>
        /// <param name="byteStream">Byte array data stream</param>
        /// <exception cref="NotSupportedException"></exception>
        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// TcDBSrv FB_NoSQLExecuteQuery function block with return data
        /// </summary>
        /// <param name="byteStream">Byte array data stream</param>
        /// <param name="schema">Database table schema</param>
        /// <param name="data">Received data as list of value items <see cref="object"/></param>
        /// <param name="rowCount">Count of received data rows</param>
        /// <exception cref="NotSupportedException"></exception>
        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region RingBuffer
        /// <summary>
        /// TcDBSrv RingBuff_Time function called from FB_SQLExecuteQuery and FB_NoSQLExecuteQuery
        /// </summary>
        /// <param name="tableName">Database Table name</param>
        /// <param name="timespan">Retains a timespan of data</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            try
            {
                string _tableName = TableNameCheck(tableName);
                // Calculate time
                DateTime dt = DateTime.Now.Subtract(timespan);
                // Timestamp mode 1 compares against UTC. Any other mode uses local time.
                if (Settings.GetSetting<int>("Helper_TimestampMode") == 1)
                {
                    dt = DateTime.UtcNow.Subtract(timespan);
                }
                using (Npgsql.NpgsqlCommand cmd = Conn.CreateCommand())
                {
                    // add timeout
                    cmd.CommandTimeout = CommandTimeout;
                    // Rows whose "Timestamp" value is older than now minus timespan are deleted.
                    // The column name is quoted and case-sensitive.
                    cmd.CommandText = commandBuilder.CreateCommand_DELETE(string.Empty, _tableName, "\"Timestamp\" < @dt").CommandString;
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@dt", NpgsqlDbType.Timestamp).Value = dt;

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// TcDBSrv RingBuff_Count function called from FB_SQLExecuteQuery and FB_NoSQLExecuteQuery
        /// </summary>
        /// <param name="tableName">Database Table name</param>
        /// <param name="ringBuffPara">Database <b>"ID"</b> mapped column</param>
        /// <exception cref="DBTypeException">Database Type Exception</exception>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            try
            {
                string _tableName = TableNameCheck(tableName);
                int countRingBuff = 0;
                int minID = 0;
                object obj = null;
                using (Npgsql.NpgsqlCommand cmd = Conn.CreateCommand())
                {
                    // add timeout
                    cmd.CommandTimeout = CommandTimeout;
                    // The table must have a column named exactly "ID". The name is quoted, so it
                    // is case-sensitive.
                    cmd.CommandText = $"SELECT COUNT(\"ID\") FROM \"{_tableName}\"";
                    using (Npgsql.NpgsqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        dataReader.Read();
                        obj = dataReader.GetValue(0);
                        // The runtime type of the COUNT result decides the cast. For a type not
                        // listed here, countRingBuff stays 0.
                        switch (obj.GetType().Name)
                        {
                            case "Int32":
                                countRingBuff = (int)obj - (int)ringBuffPara;
                                break;
                            case "Int64":
                                countRingBuff = (int)(long)obj - (int)ringBuffPara;
                                break;
                            case "Decimal":
                                countRingBuff = (int)(decimal)obj - (int)ringBuffPara;
                                break;
                            case "UInt32":
                                countRingBuff = (int)((uint)obj - ringBuffPara);
                                break;
                            case "UInt64":
                                countRingBuff = (int)(ulong)obj - (int)ringBuffPara;
                                break;
                            case "Double":
                                countRingBuff = (int)(double)obj - (int)ringBuffPara;
                                break;
                        }
                    }

                    cmd.CommandText = $"SELECT MIN(\"ID\") FROM \"{_tableName}\"";
                    using (Npgsql.NpgsqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        dataReader.Read();
                        obj = dataReader.GetValue(0);
                        // As with the count, a MIN result of an unlisted type, or DBNull from an
                        // empty table, leaves minID at 0.
                        switch (obj.GetType().Name)
                        {
                            case "Int32":
                                minID = (int)obj;
                                break;
                            case "Int64":
                                minID = (int)(long)obj;
                                break;
                            case "Decimal":
                                minID = (int)(decimal)obj;
                                break;
                            case "UInt32":
                                minID = (int)(uint)obj;
                                break;
                            case "UInt64":
                                minID = (int)(ulong)obj;
                                break;
                            case "Double":
                                minID = (int)(double)obj;
                                break;
                        }
                    }
                    // remove entries by RingBuff Count
                    cmd.CommandText = commandBuilder.CreateCommand_DELETE(string.Empty, _tableName, $"\"ID\" < {minID + countRingBuff}").CommandString;
                    cmd.Parameters.Clear();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Marks the string columns of the schema as WString when the client encoding is unicode
        /// </summary>
        /// <param name="schema">Database table schema <see cref="DataSchema"/></param>
        /// <param name="withSizeCheck">Data string length will be increased by 1. This means the TcDBSrv will detect char16 strings and ignore the terminating character</param>
        /// <param name="MaxStringLength">Maximum string length</param>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
            if (schema != null)
            {
                List<int> StringColumnList = null;
                for (int i = 0; i < schema.Count; i++)
                {
                    if (schema[i].TypeName == "String")
                    {
                        if (StringColumnList == null)
                        {
                            StringColumnList = new List<int>();
                        }
                        StringColumnList.Add(i);
                    }
                }
                GetColumnEncodings(schema, withSizeCheck, MaxStringLength, StringColumnList);
            }
        }

        private protected void GetColumnEncodings(DataSchema schemaList, bool withSizeCheck, int MaxStringLength, List<int> StringColumnList)
        {
            // Nothing is queried when there are no string columns.
            if (StringColumnList == null || StringColumnList.Count == 0)
            {
                return;
            }
            if (schemaList is null)
            {
                return;
            }

            try
            {
                using (Npgsql.NpgsqlCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = "SHOW client_encoding;";
                    cmd.CommandTimeout = CommandTimeout;
                    using (Npgsql.NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        // SHOW returns a single row. If it is missing, the schema is left
                        // unchanged.
                        dr.Read();
                        if (dr.HasRows)
                        {
                            object[] rows = new object[dr.FieldCount];

                            dr.GetValues(rows);

                            Encoding encoding;
                            // Only client encodings that map to Encoding.Unicode in
                            // PostgresEncodingDict turn string columns into WString. UTF8 and
                            // unknown encodings leave the schema unchanged. The lookup is
                            // case-insensitive through lowercasing.
                            if (PostgresEncodingDict.TryGetValue(((string)rows[0]).ToLower(CultureInfo.CurrentCulture), out encoding) && (encoding == System.Text.Encoding.Unicode))
                            {
                                for (int i = 0; i < StringColumnList.Count; i++)
                                {
                                    schemaList[StringColumnList[i]].TypeName = "WString";
                                    // The extra character is added only while the length is below
                                    // MaxStringLength, so a column never grows past it.
                                    if (withSizeCheck && (schemaList[StringColumnList[i]].Length < MaxStringLength))
                                    {
                                        schemaList[StringColumnList[i]].Length += 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }
        #endregion

        #region Database Connector
        private protected DataSchema getTableSchema(Npgsql.NpgsqlDataReader dr)
        {
            DataSchema _schema = new DataSchema();
            try
            {
                var columns = dr.GetColumnSchema();
                if (columns != null)
                {
                    DataSchemaItem sItem;
                    foreach (Npgsql.Schema.NpgsqlDbColumn dataItem in columns)
                    {
                        sItem = new DataSchemaItem();
                        sItem.ColumnName = dataItem.ColumnName;
                        sItem.TypeName = dataItem.DataType.Name;
                        // refcursor columns keep the server type name. ExecuteQuery looks for this
                        // exact name to follow the cursor.
                        if (dataItem.DataTypeName == "refcursor")
                        {
                            sItem.TypeName = dataItem.DataTypeName;
                        }
                        if (dataItem.ColumnSize.HasValue)
                        {
                            sItem.Length = dataItem.ColumnSize.Value;
                        }
                        else if (dataItem.DataType == typeof(string))
                        {
                            // Unsized text columns take one less than the configured maximum
                            // string length. For example, 256 gives 255.
                            sItem.Length = Settings.GetSetting<int>("Helper_MaxStringLength") - 1;
                        }
                        else if (dataItem.DataType == typeof(byte[]))
                        {
                            sItem.Length = Settings.GetSetting<int>("Helper_MaxByteArrayLength");
                        }
                        if (dataItem.NumericPrecision.HasValue)
                        {
                            // The numeric precision is stored as the decimal places of the column.
                            sItem.Decimalplaces = (short)dataItem.NumericPrecision.Value;
                        }
                        sItem.DriverType = dataItem.NpgsqlDbType;
                        sItem.TcDBSrvColumnType = TypeToColumnType((NpgsqlTypes.NpgsqlDbType)sItem.DriverType);
                        if (dataItem.IsReadOnly.HasValue)
                        {
                            sItem.IsReadOnly = dataItem.IsReadOnly.Value;
                        }
                        if (dataItem.IsAutoIncrement.HasValue)
                        {
                            // Auto-increment columns are marked read-only, so FB_PLCDBWrite does
                            // not write them.
                            sItem.IsReadOnly |= dataItem.IsAutoIncrement.Value;
                        }
                        _schema.Add(sItem);
                    }
                }
            }
            catch
            {
            }
            return _schema;
        }

        /// <summary>
        /// Maps Npgsql types to TcDBSrv column types. varchar maps to NVarChar and money to
        /// Money. Any type not listed here becomes Undefined.
        /// </summary>
        private protected static ColumnType TypeToColumnType(NpgsqlTypes.NpgsqlDbType type)
        {
            switch (type)
            {
                case NpgsqlDbType.Bigint:
                    return ColumnType.BigInt;
                case NpgsqlDbType.Integer:
                    return ColumnType.Integer;
                case NpgsqlDbType.Smallint:
                    return ColumnType.SmallInt;
                case NpgsqlDbType.Boolean:
                    return ColumnType.Bit;
                case NpgsqlDbType.Money:
                    return ColumnType.Money;
                case NpgsqlDbType.Double:
                    return ColumnType.Float;
                case NpgsqlDbType.Real:
                    return ColumnType.Real;
                case NpgsqlDbType.Timestamp:
                    return ColumnType.DateTime;
                case NpgsqlDbType.Text:
                    return ColumnType.NText;
                case NpgsqlDbType.Char:
                    return ColumnType.NChar;
                case NpgsqlDbType.Bytea:
                    return ColumnType.Binary;
                case NpgsqlDbType.Varchar:
                    return ColumnType.NVarChar;
                case NpgsqlDbType.Refcursor:
                    return ColumnType.RefCursor;
                case NpgsqlDbType.Unknown:
                default:
                    return ColumnType.Undefined;
            }
        }

        private protected void GetDataValues(Npgsql.NpgsqlDataReader dr, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // The schema is read before any row, while the column metadata of the reader is
            // available.
            schema = getTableSchema(dr);
            rowCount = 0;
            data = new List<object[]>();
            // Get Data
            while (dr.Read())
            {
                object[] item = new object[dr.FieldCount];
                dr.GetValues(item);
                // store row data
                data.Add(item);

                rowCount++;
            }
        }

        private protected static void GetParameterValues(Npgsql.NpgsqlParameterCollection ParaList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            paraValueList = new List<ParameterValueInfo>();
            for (int i = 0; i < ParaList.Count; i++)
            {
                // Input parameters are reported back by their CLR type. Unlisted types add no
                // entry, so this list can be shorter than the parameter list and its indices may
                // not match.
                if (ParaList[i].Direction == ParameterDirection.Input)
                {
                    switch (ParaList[i].Value.GetType().Name)
                    {
                        case "Int64":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int64)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "Int32":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int32)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "Int16":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int16)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "SByte":
                            // Signed bytes are reported with the Boolean value type.
                            paraValueList.Add(new ParameterValueInfo(new byte[] { (byte)(sbyte)ParaList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                            break;
                        case "Boolean":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Boolean)ParaList[i].Value), ParameterValueInfo.ValueType.e_OneByteValue));
                            break;
                        case "Byte":
                            paraValueList.Add(new ParameterValueInfo(new byte[] { (byte)ParaList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                            break;
                        case "Double":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Double)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "Single":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Single)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "DateTime":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)ParaList[i].Value)), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "String":
                            byte[] bpValueString = new byte[ParaList[i].Size];
                            byte[] strSrc = null;

                            // Encoding.Default is UTF-8 on .NET 8. A multi-byte character can be
                            // cut at the buffer end.
                            strSrc = System.Text.Encoding.Default.GetBytes((String)ParaList[i].Value);
                            if (strSrc.Length <= bpValueString.Length)
                            {
                                strSrc.CopyTo(bpValueString, 0);
                            }
                            else
                            {
                                Array.Copy(strSrc, bpValueString, bpValueString.Length);
                            }
                            // The last byte is forced to 0 as a terminator, so at most Size - 1
                            // bytes of text survive. A one-byte buffer keeps its byte.
                            if (bpValueString.Length > 1)
                            {
                                bpValueString[bpValueString.Length - 1] = 0;
                            }
                            paraValueList.Add(new ParameterValueInfo(bpValueString, ParameterValueInfo.ValueType.e_StringValue));
                            bpValueString = null;
                            break;
                        case "Byte[]":
                            byte[] bpValueArray = new byte[ParaList[i].Size];
                            byte[] bArray = (byte[])ParaList[i].Value;

                            if (bArray.Length <= bpValueArray.Length)
                            {
                                bArray.CopyTo(bpValueArray, 0);
                            }
                            else
                            {
                                Array.Copy(bArray, bpValueArray, bpValueArray.Length);
                            }

                            paraValueList.Add(new ParameterValueInfo(bpValueArray, ParameterValueInfo.ValueType.e_ByteStreamValue));
                            bpValueArray = null;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    byte[] bpValue = new byte[ParaList[i].Size];
                    ParameterValueInfo.ValueType valueType = ParameterValueInfo.ValueType.e_StandardDatatype;
                    // A null output value with dbNullAllowed false becomes 8 zero bytes (Int64 0).
                    // With dbNullAllowed true it stays a zeroed buffer of the parameter size.
                    if ((ParaList[i].Value.GetType() == typeof(System.DBNull)) && !dbNullAllowed)
                    {
                        bpValue = BitConverter.GetBytes((Int64)0);
                    }
                    switch (ParaList[i].NpgsqlDbType)
                    {
                        case NpgsqlDbType.Bigint:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                bpValue = BitConverter.GetBytes((Int64)ParaList[i].Value);
                            }
                            break;
                        case NpgsqlDbType.Integer:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                bpValue = BitConverter.GetBytes((Int32)ParaList[i].Value);
                            }
                            break;
                        case NpgsqlDbType.Smallint:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                bpValue = BitConverter.GetBytes((Int16)ParaList[i].Value);
                            }
                            break;
                        case NpgsqlDbType.Boolean:
                        case NpgsqlDbType.Bit:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                bpValue = BitConverter.GetBytes((Boolean)ParaList[i].Value);
                            }
                            valueType = ParameterValueInfo.ValueType.e_OneByteValue;
                            break;
                        case NpgsqlDbType.Money:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                // Money values arrive as decimal and are reported as an 8-byte
                                // double.
                                bpValue = BitConverter.GetBytes((double)(decimal)ParaList[i].Value);
                            }
                            break;
                        case NpgsqlDbType.Double:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                bpValue = BitConverter.GetBytes((Double)ParaList[i].Value);
                            }
                            break;
                        case NpgsqlDbType.Real:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                bpValue = BitConverter.GetBytes((Single)ParaList[i].Value);
                            }
                            break;
                        case NpgsqlDbType.Date:
                        case NpgsqlDbType.Timestamp:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                // Date and timestamp values are converted to TcDateTime ticks, 8
                                // bytes each.
                                bpValue = BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)ParaList[i].Value));
                            }
                            break;
                        case NpgsqlDbType.Char:
                        case NpgsqlDbType.Text:
                        case NpgsqlDbType.Varchar:
                        case NpgsqlDbType.Refcursor:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                byte[] strSrc = System.Text.Encoding.Default.GetBytes((String)ParaList[i].Value);

                                if (strSrc.Length <= bpValue.Length)
                                {
                                    strSrc.CopyTo(bpValue, 0);
                                }
                                else
                                {
                                    Array.Copy(strSrc, bpValue, bpValue.Length);
                                }
                                // The final byte is always the terminator, so text is truncated to
                                // Size - 1 bytes.
                                bpValue[bpValue.Length - 1] = 0;
                            }
                            valueType = ParameterValueInfo.ValueType.e_StringValue;
                            break;
                        case NpgsqlDbType.Bytea:
                            if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            {
                                byte[] bCopy = (byte[])ParaList[i].Value;

                                if (bCopy.Length <= bpValue.Length)
                                {
                                    bCopy.CopyTo(bpValue, 0);
                                }
                                else
                                {
                                    Array.Copy(bCopy, bpValue, bpValue.Length);
                                }
                            }
                            valueType = ParameterValueInfo.ValueType.e_ByteStreamValue;
                            break;
                    }
                    paraValueList.Add(new ParameterValueInfo(bpValue, valueType));
                }
            }
        }

        /// <summary>
        /// Binary COPY needs every value in the CLR type of its table column, while the server
        /// hands bulk rows over as text columns. The types are read from an empty SELECT.
        /// </summary>
        private protected static Type[] GetBulkColumnTypes(Npgsql.NpgsqlConnection conn, string tableName, DataTable data)
        {
            Type[] columnTypes = new Type[data.Columns.Count];
            using (Npgsql.NpgsqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT {0} FROM \"{1}\" LIMIT 0", string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => "\"" + c.ColumnName.Replace("\"", "\"\"") + "\"")), TableNameCheck(tableName));
                using (Npgsql.NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    for (int i = 0; i < columnTypes.Length; i++)
                    {
                        columnTypes[i] = dr.GetFieldType(i);
                    }
                }
            }
            return columnTypes;
        }

        /// <summary>
        /// Converts the values of one bulk row to the column types, text by the table's locale.
        /// </summary>
        private protected static object[] GetBulkRowValues(DataRow row, Type[] columnTypes)
        {
            return row.ItemArray.Select((value, i) => (value is DBNull || value.GetType() == columnTypes[i]) ? value : Convert.ChangeType(value, columnTypes[i], row.Table.Locale)).ToArray();
        }

        /// <summary>
        /// Npgsql writes a number only in the CLR type of its parameter type, so a PLC value of
        /// another numeric type (e.g. an INT for a double precision column) is converted to it.
        /// </summary>
        private protected static object ToParameterValue(object value, NpgsqlDbType type)
        {
            Type target = type switch { NpgsqlDbType.Smallint => typeof(short), NpgsqlDbType.Integer => typeof(int), NpgsqlDbType.Bigint => typeof(long),
                NpgsqlDbType.Real => typeof(float), NpgsqlDbType.Double => typeof(double), NpgsqlDbType.Boolean => typeof(bool), _ => null };
            return (target != null && value != null && value.GetType().IsPrimitive && value.GetType() != target) ? Convert.ChangeType(value, target, CultureInfo.InvariantCulture) : value;
        }

        private protected static string TableNameCheck(string tableName)
        {
            string _tableName = string.Empty;

            // Empty segments are dropped, so "a..b" is treated like "a.b". A name with no dot
            // takes the single-part branch.
            var tNameParts = tableName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (tNameParts.Length > 1)
            {
                // Builds the schema part followed by a closing quote, a dot and an opening quote.
                // Callers wrap the whole result in quotes, so "public.Data" becomes
                // "public"."Data". Any later parts are joined with plain dots inside the second
                // quoted name, so a.b.c becomes "a"."b.c".
                _tableName = string.Format("{0}{2}{1}.{3}", EscapeIdentifierPart(tNameParts[0]), "\"", "", "\"");
                for (int i = 1; i < tNameParts.Length; i++)
                {
                    if (i > 1)
                    {
                        _tableName += ".";
                    }
                    _tableName += EscapeIdentifierPart(tNameParts[i]);
                }
            }
            else
            {
                _tableName = EscapeIdentifierPart(tableName);
            }

            return _tableName;
        }

        private static string EscapeIdentifierPart(string part)
        {
            // Surrounding quotes are stripped first so names that were already quoted are not
            // quoted twice. Inner quotes are then doubled so they stay part of the identifier.
            return part.TrimStart('\"').TrimEnd('\"').Replace("\"", "\"\"");
        }

        private protected string prepareRoutine(string Procedurename, List<SQLStoredProcedureParameter> paraList, string routineType, Npgsql.NpgsqlCommand cmd, int paraIndex)
        {
            string refCursorName = null;

            // param procedure or function    
            if (!String.IsNullOrEmpty(routineType))
            {
                if (String.Compare(routineType, "PROCEDURE", true) == 0)
                {
                    // TableNameCheck leaves out the outer quotes, and they are added here, so a
                    // schema-qualified name becomes "schema"."proc".
                    cmd.CommandText = "CALL \"" + TableNameCheck(Procedurename) + "\"";
                }
                if (String.Compare(routineType, "FUNCTION", true) == 0)
                {
                    cmd.CommandText = "SELECT \"" + TableNameCheck(Procedurename) + "\"";
                }
            }
            else
            {
                // A routine type must be given. A type other than PROCEDURE or FUNCTION leaves the
                // command text unset before the parameter list is appended.
                throw new NotSupportedException();
            }
            cmd.CommandTimeout = CommandTimeout;
            cmd.Parameters.Clear();

            cmd.CommandText += "(";
            // Collect Parameters
            for (int i = 0; i < paraList.Count; i++)
            {
                // Parameters are added in list order, so cmd.Parameters[i] below refers to the
                // same entry as paraList[i].
                cmd.Parameters.Add(paraList[i].ParameterName, commandBuilder.DBTypes[paraList[i].DBParameterTypeID], paraList[i].ParameterValueSize);
                // An out-only argument of CALL takes NULL; Npgsql fills the parameter from the result row.
                cmd.CommandText += (paraList[i].Type == SQLStoredProcedureParameter.ParameterType.Output ? "NULL" : "@" + paraList[i].ParameterName) + ",";
                switch (paraList[i].Type)
                {
                    case SQLStoredProcedureParameter.ParameterType.Input:
                        cmd.Parameters[i].Direction = ParameterDirection.Input;
                        break;
                    case SQLStoredProcedureParameter.ParameterType.Output:
                        cmd.Parameters[i].Direction = ParameterDirection.Output;
                        break;
                    case SQLStoredProcedureParameter.ParameterType.InputOutput:
                        cmd.Parameters[i].Direction = ParameterDirection.InputOutput;
                        break;
                    case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                        cmd.Parameters[i].Direction = ParameterDirection.ReturnValue;
                        break;
                }

                // Output and return-value parameters get no value. Npgsql fills them after
                // execution and GetParameterValues reads them.
                if ((cmd.Parameters[i].Direction != ParameterDirection.Output) && (cmd.Parameters[i].Direction != ParameterDirection.ReturnValue))
                {
                    object paraValue = null;
                    if (paraList[i].objParameterValue is Array)
                    {
                        // Array values are indexed by paraIndex, so each loop pass in
                        // ExecuteStoredProcedure binds the next element. Scalar values are bound
                        // the same way on every pass.
                        paraValue = ((Array)paraList[i].objParameterValue).GetValue(paraIndex);
                    }
                    else
                    {
                        paraValue = paraList[i].objParameterValue;
                    }
                    // Money values are passed as decimal
                    if (cmd.Parameters[i].NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Money)
                    {
                        cmd.Parameters[i].Value = Convert.ToDecimal(paraValue);
                    }
                    else if (cmd.Parameters[i].NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Refcursor)
                    {
                        if (string.IsNullOrEmpty((string)paraValue))
                        {
                            // With no cursor name given, the name is built from the backend
                            // process ID. This keeps it distinct per server connection, and it is
                            // returned so the caller can FETCH from it.
                            cmd.Parameters[i].Value = "refCurs_" + cmd.Connection.ProcessID.ToString();
                            refCursorName = cmd.Parameters[i].Value as string;
                        }
                        else
                        {
                            cmd.Parameters[i].Value = paraValue;
                            refCursorName = cmd.Parameters[i].Value as string;
                        }
                    }
                    else
                    {
                        cmd.Parameters[i].Value = paraValue;
                    }
                }
            }
            // Collect Parameters End
            if (paraList.Count > 0)
            {
                // Drops the trailing comma after the last parameter. With no parameters nothing
                // was appended and the call reads "()".
                cmd.CommandText = cmd.CommandText.Remove(cmd.CommandText.Length - 1);
            }
            cmd.CommandText += ")";

            return refCursorName;
        }

        private protected void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            if (DBTypeExtensionStatus != null)
            {
                DBTypeExtensionStatus(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
            }
        }

        #endregion

        public void Dispose()
        {
            // Dispose releases the connection without Close, and clears the cached class names so
            // they are rebuilt on next access.
            Conn?.Dispose();
            NotificationCts?.Dispose();
            ((IDisposable)ConnectionStringBuilder)?.Dispose();
            Settings?.Dispose();
            _ClassNames = null;
        }

        public override string ToString()
        {
            return Name;
        }

        public void CreateDatabase(string connectionString, string databaseName)
        {
            try
            {
                using (Npgsql.NpgsqlConnection conn = new Npgsql.NpgsqlConnection(connectionString))
                {
                    if (Settings.GetSetting<int>("Authentication_AuthenticationMode") == 2)
                    {
                        conn.SslClientAuthenticationOptionsCallback = options => options.ClientCertificates = getClientCertificates();
                    }
                    conn.Open();

                    using (Npgsql.NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        // The name is quoted with inner quotes doubled. CREATE DATABASE cannot run
                        // inside a transaction, so it uses its own connection with no transaction.
                        string quotedName = databaseName?.Replace("\"", "\"\"");
                        cmd.CommandText = $@"create database ""{quotedName}"";";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Npgsql.NpgsqlException ex)
            {
                if (ex is Npgsql.PostgresException)
                {
                    Npgsql.PostgresException exPostgre = ex as Npgsql.PostgresException;
                    throw new DBTypeException(exPostgre.ErrorCode, exPostgre.SqlState, exPostgre.Message, exPostgre);
                }
                else
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
                }
            }
        }

        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            ICommandParameter[] columns = new ICommandParameter[paraList.Count];
            //Build Parameters
            for (int i = 0; i < columns.Length; i++)
            {
                SQLCommandParameter para = paraList[i];

                // Get DbTypes
                NpgsqlTypes.NpgsqlDbType npgsqlDbType = NpgsqlTypes.NpgsqlDbType.Bytea;
                // A TypeID outside DBTypes falls back to bytea.
                if (para.TypeID < commandBuilder.DBTypes.Length)
                {
                    npgsqlDbType = commandBuilder.DBTypes[para.TypeID];
                }

                // Get TypeID
                ParameterType cmdParaType = ParameterType.ByteArray;
                switch (npgsqlDbType)
                {
                    case NpgsqlDbType.Boolean:
                        cmdParaType = ParameterType.Boolean;
                        break;
                    case NpgsqlDbType.Smallint:
                        cmdParaType = ParameterType.Int16;
                        break;
                    case NpgsqlDbType.Integer:
                        cmdParaType = ParameterType.Int32;
                        break;
                    case NpgsqlDbType.Bigint:
                        cmdParaType = ParameterType.Int64;
                        break;
                    case NpgsqlDbType.Real:
                        cmdParaType = ParameterType.Single32;
                        break;
                    case NpgsqlDbType.Money:
                        cmdParaType = ParameterType.Double64;
                        break;
                    case NpgsqlDbType.Double:
                        cmdParaType = ParameterType.Double64;
                        break;
                    case NpgsqlDbType.Date:
                    case NpgsqlDbType.Timestamp:
                        cmdParaType = ParameterType.DateTime;
                        break;
                    case NpgsqlDbType.Text:
                    case NpgsqlDbType.Varchar:
                        cmdParaType = ParameterType.String;
                        break;
                    case NpgsqlDbType.Char:
                        cmdParaType = ParameterType.Char;
                        break;
                    case NpgsqlDbType.Bytea:
                        cmdParaType = ParameterType.ByteArray;
                        break;
                }

                // Create SQL Parameter Type
                ICommandParameterType column_type = commandBuilder.CreateCmdParameterType(cmdParaType,
                                                                    commandBuilder.ColumnTypes[para.TypeID],
                                                                      para.ValueLength);

                // Create SQL Parameter
                columns[i] = commandBuilder.CreateCmdParameter(para.Name, para.Name, column_type, para.Value);
            }
            //Get command
            ICommand command = commandBuilder.CreateCommand_CREATE_TABLE(nameSpace, tableName, columns);
            // The generated CREATE TABLE statement runs through ExecuteQuery and is committed in
            // its own transaction.
            ExecuteQuery(command.CommandString, null);
        }
    }
}
