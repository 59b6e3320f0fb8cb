/*
 * Implements a SQLite connector for the database server interfaces. It keeps one
 * Microsoft.Data.Sqlite connection that Connect opens, and runs queries, PLC reads and writes,
 * ring-buffer trimming and schema lookups on it; bulk inserts and database creation open their own
 * short-lived connections instead. Query results pass through getTableSchema, which builds a
 * DataSchema from the reader's schema table and from the lengths declared in the table definition.
 * GetDataValues or ConvertValues then turn the raw provider values into the types that schema
 * names. Most SQLite errors are rewrapped as DBTypeException, and status, data and query-state
 * events report progress. Connect must run before any method that uses the shared connection, and
 * stored-procedure and NoSQL calls throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TF6420DBSrv.DBTypeDefinition;
using System.Data;
using System.IO;

namespace TF6420DBSrv.DBTypeExtension.SQLite
{
    public partial class DBType_SQLite : IDBType, IDBConnector, ITcDBSrvConnector
    {
        /// <summary>
        /// Maps each ClassType role to the simple type name of the class that fills it. Connector
        /// takes the runtime name of this object, so a derived class reports its own name.
        /// </summary>
        private protected System.Collections.Generic.Dictionary<ClassType, string> _classDict = new System.Collections.Generic.Dictionary<ClassType, string>();
        /// <summary>
        /// Creates the connection-string and command builders that every generated statement relies
        /// on and registers their type names. It also declares that this connector serves both the
        /// ITcDBSrvConnector and IDBConnector contracts. No connection is opened here.
        /// </summary>
        public DBType_SQLite()
        {
            connStrBuilder = new ConnectionStringBuilder_SQLite();
            commandBuilder = new SQLCommandBuilder_SQLite();
            _classDict.Add(ClassType.Connector, this.GetType().Name);
            _classDict.Add(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_SQLite).Name);
            _classDict.Add(ClassType.CommandBuilder, typeof(SQLCommandBuilder_SQLite).Name);
            _InterfaceType = DBType_Interface.ITcDBSrvConnector | DBType_Interface.IDBConnector;
        }

        #region IDBType
        public int DBTypeID { get { return 18; } }
        public string Name { get { return "SQLite"; } }
        public string Description { get { return "TF6420 Database Server Connector (\"SQLite\")"; } }
        public bool CESupported { get { return false; } }
        private ClassDictionary _ClassNames;
        public ClassDictionary ClassNames
        {
            get
            {
                // Built from _classDict on the first read and then cached, so every caller gets
                // the same ClassDictionary object, which Dispose also releases.
                if (_ClassNames is null) _ClassNames = new ClassDictionary(_classDict);
                return _ClassNames;
            }
        }
        private protected DBType_Interface _InterfaceType;
        public DBType_Interface InterfaceType { get { return _InterfaceType; } }
        /// <summary>
        /// Raised by OnDBTypeExtensionStatus, with this connector as sender, after each executed or
        /// failed query in GetCommandSchema, ExecuteQuery and ExecuteQuery_Notification.
        /// </summary>
        public event System.EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;
        #endregion

        #region IDBConnector
        public IConnectionStringBuilder ConnectionStringBuilder { get { return connStrBuilder; } }
        /// <summary>
        /// Opens the shared connection. An existing Conn object is reused and only opened again, so
        /// the connection string is applied only when no connection object exists yet. The timeout
        /// is stored here and copied onto each command that ExecuteQuery, ExecuteQuery_Notification
        /// and the ring-buffer methods create. SQLite errors surface as DBTypeException carrying
        /// the provider's error code, the HResult as text and the message.
        /// </summary>
        public void Connect(string connectionString, int cmdTimeout)
        {
            try
            {
                if (Conn is null) Conn = new Microsoft.Data.Sqlite.SqliteConnection(connectionString); 
                CommandTimeout = cmdTimeout;
                Conn.Open();
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
            }
        }
        /// <summary>
        /// Closes the connection, clears its pool entry so no pooled handle keeps the database file
        /// open, disposes it and sets Conn to null so a later Connect builds a fresh connection.
        /// Any exception during these steps is ignored.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (!(Conn is null))
                {
                    Conn.Close();
                    Microsoft.Data.Sqlite.SqliteConnection.ClearPool(Conn);
                    Conn.Dispose();
                    Conn = null;
                }
            }
            catch { }
        }
        /// <summary>
        /// Reports Broken rather than Closed when no connection object exists, so ConnectionOpen is
        /// false both before the first Connect and after Disconnect.
        /// </summary>
        public System.Data.ConnectionState State
        {
            get
            {
                if (Conn != null) return Conn.State;
                else return System.Data.ConnectionState.Broken;
            }
        }
        /// <summary>
        /// Seconds applied to each command this class creates on the shared connection; set by
        /// Connect.
        /// </summary>
        public int CommandTimeout { get; protected set; }
        /// <summary>
        /// Reads the schema by running a one-row SELECT on the table and describing its result
        /// columns. Double quotes in the name are doubled so the name stays a single quoted
        /// identifier: a table named my"tab becomes "my""tab".
        /// </summary>
        public DataSchema GetTableSchema(string tableName)
        {
            return GetCommandSchema(string.Format("SELECT * FROM \"{0}\" LIMIT 1", tableName?.Replace("\"", "\"\"")));
        }
        /// <summary>
        /// The mode argument does not change the result; this overload returns the same schema as
        /// the one-argument form.
        /// </summary>
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            return GetTableSchema(tableName);
        }

        /// <summary>
        /// Runs any SQL text with CommandBehavior.KeyInfo and describes the result columns through
        /// getTableSchema without reading any rows. The status event fires once the reader is open.
        /// A failure raises the error status event before the DBTypeException is thrown.
        /// </summary>
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            try
            {
                using (Microsoft.Data.Sqlite.SqliteCommand dbCmd = Conn.CreateCommand())
                {
                    dbCmd.CommandText = sqlCmd;
                    using (Microsoft.Data.Sqlite.SqliteDataReader dataReader = dbCmd.ExecuteReader(System.Data.CommandBehavior.KeyInfo))
                    {
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                        return getTableSchema(dataReader);
                    }
                }
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
            }
        }
        /// <summary>
        /// Non-query form: goes through the private overload with withReturnData false and drops
        /// the schema, data and affected-row count.
        /// </summary>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            DataSchema schema = null;
            List<object[]> data = null; uint rowCount = 0;
            ExecuteQuery(sqlCmd, paraList, false, out schema, out data, out rowCount);
        }
        /// <summary>
        /// Reading form: data holds one object array per row, and rowCount counts the rows read.
        /// </summary>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, paraList, true, out schema, out data, out rowCount);
        }
        /// <summary>
        /// Common path of both public overloads and of FB_PLCDBWrite, CreateTable and FB_PLCDBCmd.
        /// Each parameter is bound by name with the SqliteType found by using its TypeID as an
        /// index into commandBuilder.DBTypes. The method then either reads all rows through
        /// GetDataValues or takes the affected-row count from ExecuteNonQuery.
        /// </summary>
        private void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = null; rowCount = 0;

            try
            {
                using (Microsoft.Data.Sqlite.SqliteCommand dbCmd = Conn.CreateCommand())
                {
                    dbCmd.CommandTimeout = this.CommandTimeout;
                    dbCmd.CommandText = sqlCmd;

                    #region SQL Parameter
                    if (paraList != null)
                    {
                        foreach (var paraItem in paraList)
                        {
                            // A ValueLength of 0 binds without a size, so the provider takes the
                            // whole value. Any other length is passed as the parameter size, for
                            // example 4 for a 32-bit integer coming from FB_PLCDBCmd.
                            if (paraItem.ValueLength != 0)
                            {
                                dbCmd.Parameters.Add(paraItem.Name, this.commandBuilder.DBTypes[paraItem.TypeID], paraItem.ValueLength).Value = paraItem.Value;
                            }
                            else
                            {
                                dbCmd.Parameters.Add(paraItem.Name, this.commandBuilder.DBTypes[paraItem.TypeID]).Value = paraItem.Value;
                            }
                        }
                    }
                    #endregion

                    if (withReturnData)
                    {
                        using (Microsoft.Data.Sqlite.SqliteDataReader dataReader = dbCmd.ExecuteReader())
                        {
                            GetDataValues(dataReader, out schema, out data, out rowCount);
                        }
                    }
                    else
                    {
                        // ExecuteNonQuery returns the number of changed rows. FB_PLCDBWrite checks
                        // this value for 0 to detect an UPDATE that matched nothing.
                        rowCount = (uint)dbCmd.ExecuteNonQuery();
                    }
                    // Reported only after the command has finished, so a failing statement raises
                    // only the error status below.
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                }
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Both events are raised with the caller-supplied notification object as sender, not this
        /// connector.
        /// </summary>
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;
        /// <summary>
        /// Recreated at the start of each ExecuteQuery_Notification run and cancelled by
        /// ExecuteQuery_NotificationStop; the read loop checks it after every row.
        /// </summary>
        protected System.Threading.CancellationTokenSource NotificationCts;
        /// <summary>
        /// Streams a query's rows in batches of sampleCount. Each full batch goes out through
        /// QueryDataNotification with a FileTime start stamp, and the remaining rows follow in one
        /// last notification unless the run was cancelled. With sampleCount 3 and 7 rows, batches
        /// of 3, 3 and 1 go out; with 6 rows the last notification carries an empty list. With
        /// sampleCount 0 no batch ever fills, so all rows arrive in the final notification. Every
        /// row passes through ConvertValues.
        /// </summary>
        public void ExecuteQuery_Notification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            try
            {
                //Create Timestamp (FileTime) with respect to future sample rate
                long TimeStamp = 0;
                NotificationCts = new System.Threading.CancellationTokenSource();
                using (Microsoft.Data.Sqlite.SqliteCommand dbCmd = Conn.CreateCommand())
                {
                    dbCmd.CommandText = sqlCmd;
                    dbCmd.CommandTimeout = this.CommandTimeout;
                    using (Microsoft.Data.Sqlite.SqliteDataReader dataReader = dbCmd.ExecuteReader())
                    {
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

                        DataSchema schema = getTableSchema(dataReader);
                        List<object[]> data = new List<object[]>();
                        // The first batch is stamped with the clock time just before the first row
                        // is read. Later stamps are computed from cycleTime_ms, not read from the
                        // clock.
                        TimeStamp = DateTime.Now.ToFileTime();
                        uint sampleCnt = 0, notificationCnt = 0;
                        // Initial status with zero samples and done false, sent before any row is
                        // read.
                        OnExecuteQueryStatusNotification(statusNotification, sampleCnt, false, false, false);
                        while (dataReader.Read())
                        {
                            object[] values = new object[dataReader.FieldCount];
                            dataReader.GetValues(values);
                            ConvertValues(dataReader, schema, values);
                            data.Add(values);
                            sampleCnt++;
                            if (sampleCount == data.Count)
                            {
                                // Status goes out before the data of each batch and carries the
                                // total number of samples read so far.
                                OnExecuteQueryStatusNotification(statusNotification, sampleCnt, false, false, false);
                                OnExecuteQueryNotification(dataNotification, TimeStamp, schema, data);
                                notificationCnt++;
                                // Each full batch advances the start stamp by rows × cycle time in
                                // 100 ns FileTime ticks, e.g. 10 rows at 5 ms add 10 × 50000 =
                                // 500000.
                                TimeStamp += (long)data.Count * cycleTime_ms * 10000;
                                // Clearing the list starts a new batch, so the next sampleCount
                                // rows form the next notification.
                                data.Clear();
                            }
                            // Cancellation is checked after the row is stored. A stop request
                            // therefore takes effect between rows, and rows buffered since the
                            // last full batch are not sent.
                            if (NotificationCts.Token.IsCancellationRequested) break;
                        }
                        // The final notification, carrying the partial batch, goes out only when
                        // the loop ended because the reader ran out of rows.
                        if (!NotificationCts.Token.IsCancellationRequested)
                        {
                            notificationCnt++;
                            OnExecuteQueryNotification(dataNotification, TimeStamp, schema, data);
                        }
                        // Closing status with done true; the cancel flag shows whether the run was
                        // stopped early. The error flag is passed as false here because failures
                        // leave through the exception path.
                        OnExecuteQueryStatusNotification(statusNotification, sampleCnt, NotificationCts.Token.IsCancellationRequested, true, false);
                    }
                }

            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
            }
        }
        /// <summary>
        /// Does nothing before the first ExecuteQuery_Notification call, since NotificationCts is
        /// still null. Otherwise it flags the current run, which stops after the row it is
        /// handling.
        /// </summary>
        public void ExecuteQuery_NotificationStop()
        {
            if (NotificationCts != null) NotificationCts.Cancel();
        }
        /// <summary>
        /// Inserts every row of a DataTable into tableName inside one transaction. Either all rows
        /// are committed, or on a SQLite error the transaction is disposed uncommitted and rolled
        /// back, so none are. Column and table names are quoted with inner double quotes doubled.
        /// Exceptions other than SqliteException pass through unwrapped.
        /// </summary>
        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            try
            {
                // The rows go over a separate connection made from the given string, one
                // parameterised INSERT per row inside a single transaction.
                using (Microsoft.Data.Sqlite.SqliteConnection conn = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    conn.Open();
                    using (Microsoft.Data.Sqlite.SqliteTransaction transaction = conn.BeginTransaction())
                    using (Microsoft.Data.Sqlite.SqliteCommand dbCmd = conn.CreateCommand())
                    {
                        string[] cols = new string[data.Columns.Count];
                        string[] vals = new string[data.Columns.Count];
                        for (int i = 0; i < cols.Length; i++)
                        {
                            // For a DataTable with columns A and B this builds "A","B" with
                            // placeholders @1,@2. It also adds one parameter per placeholder, null
                            // at first, in the same order.
                            cols[i] = "\"" + data.Columns[i].ColumnName.Replace("\"", "\"\"") + "\"";
                            vals[i] = "@" + (i + 1).ToString();
                            dbCmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter(vals[i], null));
                        }
                        // The INSERT text is built once with an empty namespace and reused for
                        // every row; only the parameter values change between rows.
                        dbCmd.CommandText = commandBuilder.CreateCommand_INSERT("", "\"" + tableName?.Replace("\"", "\"\"") + "\"", cols, vals).CommandString;
                        dbCmd.CommandTimeout = timeout;
                        dbCmd.Transaction = transaction;
                        foreach (DataRow row in data.Rows)
                        {
                            // Values are copied by column position, so parameter i always matches
                            // DataTable column i.
                            for (int i = 0; i < cols.Length; i++) dbCmd.Parameters[i].Value = row[i];
                            dbCmd.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Hands the start stamp, schema and batch to QueryDataNotification subscribers; with no
        /// subscribers nothing happens.
        /// </summary>
        protected void OnExecuteQueryNotification(object notification, long startTicks, DataSchema schema, List<object[]> data)
        {
            if (QueryDataNotification != null) QueryDataNotification(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
        }
        /// <summary>
        /// The second constructor argument is !done, so it is true in every call except the closing
        /// one from ExecuteQuery_Notification.
        /// </summary>
        protected void OnExecuteQueryStatusNotification(object notification, uint samples, bool cancel, bool done, bool error)
        {
            if (QueryStatusNotification != null) QueryStatusNotification(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
        }
        #endregion

        #region ISQLConnector
        /// <summary>
        /// Both public overloads, and FB_SQLStoredProcedure as well, route to the private overload
        /// below, which throws NotSupportedException.
        /// </summary>
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null; uint rowCount = 0;
            ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out schema, out data, out rowCount);
        }
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }
        // SQLite has no stored procedures.
        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Also throws NotSupportedException, so no schema can be read for a procedure.
        /// </summary>
        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region DB-Administration
        /// <summary>
        /// Creates a new SQLite file from the Data Source in the connection string. The checks run
        /// in order: the string must parse, contain a non-blank Data Source, name a file with an
        /// extension, and point to a file that does not exist yet. Each failed check throws
        /// DBTypeException with code 1. The parent directory is then created if needed, and opening
        /// a connection creates the empty database file.
        /// </summary>
        public void CreateDatabase(string connectionString, string databaseName)
        {
            // A separate ConnectionStringBuilder instance parses the string, so connStrBuilder and
            // its entries are left as they are.
            using (var ConnectionStringBuilder = new ConnectionStringBuilder())
            {
                if (!ConnectionStringBuilder.TryParse(connectionString))
                    throw new DBTypeException(1, "", "Failed to parse connection string.", null);

                var dataSourceEntry = ConnectionStringBuilder.FindEntry("Data Source");
                if (dataSourceEntry == null)
                    throw new DBTypeException(1, "", "Data Source not found in connection string.", null);

                // The extension check below accepts plant.db but rejects plant or a path ending in
                // a directory separator.
                string dataSourcePath = dataSourceEntry.Value;

                if (string.IsNullOrWhiteSpace(dataSourcePath))
                    throw new DBTypeException(1, "", "Data Source path is empty or invalid.", null);

                // Ensure path ends with a valid file name (not just a directory)
                if (string.IsNullOrEmpty(Path.GetExtension(dataSourcePath)))
                    throw new DBTypeException(1, "", "Data Source path must include a file extension (e.g., .db, .sqlite, .sqlite3).", null);

                // Check if file already exists
                if (File.Exists(dataSourcePath))
                    throw new DBTypeException(1, "", "Database already exist.", null);

                // Create parent directory if not exists
                string? directory = Path.GetDirectoryName(dataSourcePath);
                // A bare file name such as plant.db has an empty directory part, so nothing is
                // created and the path is resolved against the process's working directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    try
                    {
                        Directory.CreateDirectory(directory);
                    }
                    catch (Exception ex)
                    {
                        // Directory errors of any type are wrapped with code 1, and the message
                        // names the directory.
                        throw new DBTypeException(1, "", $"Failed to create directory: {directory}. {ex.Message}", ex);
                    }
                }

                // Create SQLite database
                try
                {
                    using var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
                    connection.Open(); // Automatically creates the file if it doesn't exist
                }
                catch (Microsoft.Data.Sqlite.SqliteException ex)
                {
                    throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), "Failed to create database: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Builds and runs a CREATE TABLE from column descriptions. Each TypeID picks a SqliteType
        /// from commandBuilder.DBTypes and a column type from commandBuilder.ColumnTypes, and
        /// ValueLength becomes the column size. The statement runs as a non-query through
        /// ExecuteQuery, so SQLite errors come back as DBTypeException.
        /// </summary>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            ICommandParameter[] parameter = new ICommandParameter[paraList.Count];

            for (int i = 0; i < parameter.Length; i++)
            {
                SQLCommandParameter paraItem = paraList[i];
                Microsoft.Data.Sqlite.SqliteType sqlLiteType = Microsoft.Data.Sqlite.SqliteType.Blob;
                // A TypeID past the end of DBTypes keeps the Blob default, which maps to
                // ParameterType.String below.
                if (paraItem.TypeID < commandBuilder.DBTypes.Length)
                    sqlLiteType = commandBuilder.DBTypes[paraItem.TypeID];
                ParameterType parameterType = ParameterType.String;
                // Only the four SQLite storage classes are handled. Real becomes Double64 and
                // Integer becomes Int64, while Text and Blob both become String; String also stays
                // for any other value.
                switch (sqlLiteType)
                {
                    case Microsoft.Data.Sqlite.SqliteType.Real:
                        parameterType = ParameterType.Double64;
                        break;
                    case Microsoft.Data.Sqlite.SqliteType.Blob:
                        parameterType = ParameterType.String;
                        break;
                    case Microsoft.Data.Sqlite.SqliteType.Text:
                        parameterType = ParameterType.String;
                        break;
                    case Microsoft.Data.Sqlite.SqliteType.Integer:
                        parameterType = ParameterType.Int64;
                        break;
                }
                ICommandParameterType paraType = commandBuilder.CreateCmdParameterType(parameterType, commandBuilder.ColumnTypes[paraItem.TypeID], paraItem.ValueLength);
                // The item's Name is passed both as the parameter name and as the column name, and
                // its Value goes along with it.
                parameter[i] = commandBuilder.CreateCmdParameter(paraItem.Name, paraItem.Name, paraType, paraItem.Value);
            }
            ICommand sqlCmd = commandBuilder.CreateCommand_CREATE_TABLE(nameSpace, tableName, parameter);
            ExecuteQuery(sqlCmd.CommandString, null);
        }

        private System.Collections.Generic.Dictionary<string, int> GetDeclaredColumnLengths(string tableName)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Microsoft.Data.Sqlite.SqliteCommand dbCmd = Conn.CreateCommand())
                {
                    dbCmd.CommandText = "PRAGMA table_info(\"" + tableName?.Replace("\"", "\"\"") + "\")";
                    using (Microsoft.Data.Sqlite.SqliteDataReader dataReader = dbCmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            string colName = dataReader.GetString(1);
                            string colType = dataReader.GetString(2);
                            int len = ParseDeclaredLength(colType);
                            if (len > 0) result[colName] = len;
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Returns the integer between the first '(' and the first ')'. VARCHAR(50) gives p1 7 and
        /// p2 10, so the text 50 parses to 50. NUMERIC(10,2) gives the text 10,2, which does not
        /// parse, so 0. A type starting with '(' or with no parentheses also gives 0.
        /// </summary>
        private int ParseDeclaredLength(string columnType)
        {
            if (string.IsNullOrEmpty(columnType)) return 0;
            int p1 = columnType.IndexOf('(');
            int p2 = columnType.IndexOf(')');
            int result;
            if (p1 > 0 && p2 > p1 && int.TryParse(columnType.Substring(p1 + 1, p2 - p1 - 1), out result))
                return result;
            return 0;
        }

        /// <summary>
        /// Turns the reader's schema table into a DataSchema with one item per result column. It
        /// reads fixed positions of each schema row: 0 for the name, 2 for the length, 3 for
        /// decimal places, 13 for the type name and 17 for the read-only flag. Each value's runtime
        /// type is checked first, so a value of another type leaves the field at its default.
        /// Lengths declared in the table definition then replace the reported length. Any exception
        /// stops the loop and returns the items added so far.
        /// </summary>
        private DataSchema getTableSchema(Microsoft.Data.Sqlite.SqliteDataReader dr)
        {
            DataSchema tableSchema = new DataSchema();
            try
            {
                string baseTableName = null;
                Dictionary<string, int> declaredLengths = null;
                using (DataTable schemaTable = dr.GetSchemaTable())
                {
                    if (schemaTable != null)
                    {
                        try
                        {
                            if (schemaTable.Rows.Count > 0)
                            {
                                // Only the first column's BaseTableName is used, so in a join
                                // every column is matched against the declared lengths of that one
                                // table.
                                object baseName = schemaTable.Rows[0]["BaseTableName"];
                                if (baseName != null && baseName != DBNull.Value)
                                {
                                    baseTableName = baseName.ToString();
                                    if (!string.IsNullOrEmpty(baseTableName))
                                        declaredLengths = GetDeclaredColumnLengths(baseTableName);
                                }
                            }
                        }
                        catch { }

                        for (int ii = 0; ii < schemaTable.Rows.Count; ii++)
                        {
                            DataSchemaItem dsi = new DataSchemaItem();

                            if ((schemaTable.Rows[ii].ItemArray[0] != null) && (schemaTable.Rows[ii].ItemArray[0].GetType().Name == "String")) dsi.ColumnName = schemaTable.Rows[ii].ItemArray[0].ToString();
                            if ((schemaTable.Rows[ii].ItemArray[2] != null) && (schemaTable.Rows[ii].ItemArray[2].GetType().Name == "Int32")) dsi.Length = (int)schemaTable.Rows[ii].ItemArray[2];
                            // A null or DBNull gives -1 decimal places. Any other value must parse
                            // as Int16, or the whole schema build stops at this column.
                            if ((schemaTable.Rows[ii].ItemArray[3] != null) && schemaTable.Rows[ii].ItemArray[3].GetType().Name != "DBNull") dsi.Decimalplaces = Int16.Parse(schemaTable.Rows[ii].ItemArray[3].ToString());
                            else dsi.Decimalplaces = -1;
                            if ((schemaTable.Rows[ii].ItemArray[17] != null) && (schemaTable.Rows[ii].ItemArray[17].GetType().Name == "Boolean")) dsi.IsReadOnly = (bool)schemaTable.Rows[ii].ItemArray[17];

                            // The type name is mapped twice: to a DbType for DriverType, and to a
                            // ColumnType that getTypeName turns into a .NET type name. A name
                            // missing from GetColumnType's list gives (ColumnType)(-1) and the
                            // type name Undefined.
                            if ((schemaTable.Rows[ii].ItemArray[13] != null) && (schemaTable.Rows[ii].ItemArray[13].GetType().Name == "String")) dsi.DriverType = SqliteTypeStringToDbType((string)schemaTable.Rows[ii].ItemArray[13]);
                            if (dsi.DriverType != null) dsi.TcDBSrvColumnType = GetColumnType((string)schemaTable.Rows[ii].ItemArray[13]);
                            if (dsi.DriverType != null) dsi.TypeName = getTypeName(dsi.TcDBSrvColumnType);

                            // Real is reported as 4 bytes to match the float that ConvertValues
                            // produces, but a declared length read next still wins. A column
                            // declared VARCHAR(50) in the base table ends with Length 50, whatever
                            // the schema table reported.
                            if (dsi.TcDBSrvColumnType == ColumnType.Real) dsi.Length = 4;
                            int declaredLength;
                            if (declaredLengths != null && !string.IsNullOrEmpty(dsi.ColumnName) && declaredLengths.TryGetValue(dsi.ColumnName, out declaredLength))
                                dsi.Length = declaredLength;
                            tableSchema.Add(dsi);
                        }
                    }
                }
            }
            catch
            {

            }
            return tableSchema;
        }

        /// <summary>
        /// Gives the .NET type name for a column type, for example Real to Single and BigInt to
        /// Int64. The String and Byte[] names each cover several column types, and any other value,
        /// including (ColumnType)(-1), gives Undefined.
        /// </summary>
        private string getTypeName(ColumnType driverType)
        {
            switch (driverType)
            {
                case ColumnType.BigInt: return "Int64";
                case ColumnType.Integer: return "Int32";
                case ColumnType.SmallInt: return "Int16";
                case ColumnType.TinyInt: return "Byte";
                case ColumnType.Bit: return "Boolean";
                case ColumnType.Money: return "Double";
                case ColumnType.Float: return "Double";
                case ColumnType.Real: return "Single";
                case ColumnType.DateTime: return "DateTime";
                case ColumnType.NChar: return "String";
                case ColumnType.NText: return "String";
                case ColumnType.Char_WStr: return "String";
                case ColumnType.VarChar_WStr: return "String";
                case ColumnType.Text_WStr: return "String";
                case ColumnType.NVarChar: return "String";
                case ColumnType.Binary: return "Byte[]";
                case ColumnType.Image: return "Byte[]";
                case ColumnType.VarBinary: return "Byte[]";
            }
            return "Undefined";
        }

        /// <summary>
        /// Reads every remaining row into data, one object array per row with the reader's
        /// FieldCount entries, and counts the rows in rowCount. The schema is built from the same
        /// reader first, so it describes exactly the columns the rows hold.
        /// </summary>
        private void GetDataValues(Microsoft.Data.Sqlite.SqliteDataReader dr, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = getTableSchema(dr);
            rowCount = 0;
            data = new List<object[]>();
            // The column types are checked once per query, so rows without Real, Bit or DateTime
            // columns skip the per-field loop.
            bool requiresConversion = schema.Any(s => s.TcDBSrvColumnType == ColumnType.Real || s.TcDBSrvColumnType == ColumnType.Bit || s.TcDBSrvColumnType == ColumnType.DateTime);

            while (dr.Read())
            {
                object[] values = new object[dr.FieldCount];
                dr.GetValues(values);

                if (requiresConversion)
                {
                    ConvertValues(dr, schema, values);
                }

                data.Add(values);
                rowCount++;
            }
        }

        /// <summary>
        /// Rewrites values in place by column position, using a schema built from the same reader.
        /// An empty schema, as left by a failed schema read, converts nothing.
        /// </summary>
        private void ConvertValues(Microsoft.Data.Sqlite.SqliteDataReader dr, DataSchema schema, object[] values)
        {
            // Convert fields with TcDBSrvColumnType Real to float, Bit to bool and DateTime to
            // DateTime; DBNull stays as it is.
            for (int ii = 0; ii < schema.Count; ii++)
            {
                if (values[ii] == DBNull.Value) continue;
                if (schema[ii].TcDBSrvColumnType == ColumnType.Real)
                {
                    // The provider returns Real values as double, so they are narrowed to
                    // float to match the 4-byte length reported in the schema.
                    values[ii] = Convert.ToSingle(values[ii]);
                }
                // SQLite keeps Bit as an integer and DateTime as text, so both are read back as
                // the types the schema names.
                else if (schema[ii].TcDBSrvColumnType == ColumnType.Bit) values[ii] = dr.GetBoolean(ii);
                else if (schema[ii].TcDBSrvColumnType == ColumnType.DateTime) values[ii] = dr.GetDateTime(ii);
            }
        }

        /// <summary>
        /// Lowercases the type name and matches it whole, so a name with a size suffix, or any name
        /// not listed, falls to Binary. Integer and bigint both map to Int64, and numeric and money
        /// both map to VarNumeric.
        /// </summary>
        protected DbType SqliteTypeStringToDbType(string TypeString)
        {
            switch (TypeString.ToLower())
            {
                case "integer":
                case "bigint":
                    return DbType.Int64;
                case "int":
                    return DbType.Int32;
                case "smallint":
                    return DbType.Int16;
                case "tinyint":
                    return DbType.Byte;
                case "boolean":
                case "bit":
                    return DbType.Boolean;
                case "double":
                case "float":
                    return DbType.Double;
                case "real":
                    return DbType.Single;
                case "datetime":
                    return DbType.DateTime;
                case "varchar":
                case "nvarchar":
                case "nchar":
                case "ntext":
                case "char":
                case "text":
                    return DbType.String;
                case "binary":
                case "image":
                case "blob":
                case "varbinary":
                    return DbType.Binary;
                case "numeric":
                case "money":
                    return DbType.VarNumeric;
                case "uniqueidentifier":
                    return DbType.Guid;
                default:
                    return DbType.Binary;
            }
        }

        /// <summary>
        /// Uses the same lowercase whole-name match as SqliteTypeStringToDbType, but maps onto the
        /// server's ColumnType. Here numeric becomes Float, varchar becomes NVarChar and nvarchar
        /// becomes VarChar_WStr. Likewise text becomes NText and ntext becomes Text_WStr. An
        /// unknown name gives (ColumnType)(-1), which getTypeName reports as Undefined.
        /// </summary>
        protected ColumnType GetColumnType(string TypeString)
        {
            switch (TypeString.ToLower())
            {
                case "integer":
                case "bigint":
                    return ColumnType.BigInt;
                case "int":
                    return ColumnType.Integer;
                case "smallint":
                    return ColumnType.SmallInt;
                case "tinyint":
                    return ColumnType.TinyInt;
                case "boolean":
                case "bit":
                    return ColumnType.Bit;
                case "double":
                case "float":
                    return ColumnType.Float;
                case "real":
                    return ColumnType.Real;
                case "datetime":
                    return ColumnType.DateTime;
                case "varchar":
                    return ColumnType.NVarChar;
                case "char":
                    return ColumnType.NChar;
                case "text":
                    return ColumnType.NText;
                case "nvarchar":
                    return ColumnType.VarChar_WStr;
                case "nchar":
                    return ColumnType.Char_WStr;
                case "ntext":
                    return ColumnType.Text_WStr;
                case "blob":
                case "varbinary":
                    return ColumnType.VarBinary;
                case "image":
                    return ColumnType.Image;
                case "binary":
                    return ColumnType.Binary;
                case "money":
                    return ColumnType.Money;
                case "numeric":
                    return ColumnType.Float;
                default:
                    return (ColumnType)(-1);
            }
        }

        /// <summary>
        /// Sends the message and the SQL text to DBTypeExtensionStatus subscribers, with this
        /// connector as sender; without subscribers the call does nothing.
        /// </summary>
        protected void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            if (DBTypeExtensionStatus != null) DBTypeExtensionStatus(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
        }

        private DBTypeSettings _Settings;
        /// <summary>
        /// Assigning settings also resets the connection-string builder's entries from them.
        /// RingBuffer_Time reads Helper_TimestampMode from this object.
        /// </summary>
        public DBTypeSettings Settings
        {
            get { return _Settings; }
            set
            {
                _Settings = value;
                connStrBuilder.ResetEntries(_Settings);
            }
        }
        /// <summary>
        /// Writes one row of PLC values. In Append mode it runs an INSERT of every listed writable
        /// column. In Update mode it runs an UPDATE whose WHERE clause matches the column called
        /// Name (case-insensitive) with LIKE, and falls back to an INSERT when no row matched.
        /// Columns missing from the schema or marked read-only are skipped. Each value is bound
        /// with the column's TcDBSrvColumnType as TypeID and the schema length as size.
        /// </summary>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            try
            {
                // The schema is loaded only when the caller passes none; the Update fallback
                // passes it on, so it is not read twice.
                if (schema == null)
                    schema = GetTableSchema(tableName);

                string whereCondition = string.Empty;

                List<String> dbCommandCols = new List<string>();
                List<String> dbCommandColValues = new List<string>();

                List<SQLCommandParameter> para = new List<SQLCommandParameter>();
                int paraIdx = 1;
                for (int ii = 0; ii < columnList.Count; ii++)
                {
                    // Column names must match the schema exactly, including case.
                    DataSchemaItem dataSchemaItem = schema.Find(s => s.ColumnName == columnList[ii]);

                    if (dataSchemaItem != null && !dataSchemaItem.IsReadOnly)
                    {

                        if (writeMode == WriteMode.Update)
                        {
                            if (String.Compare(dataSchemaItem.ColumnName, "Name", true) == 0)
                            {
                                SQLCommandParameter namePara = new SQLCommandParameter("@Name", (int)dataSchemaItem.TcDBSrvColumnType, valueList[ii], dataSchemaItem.Length);
                                para.Add(namePara);
                                whereCondition = "\"Name\" like " + namePara.Name;
                            }
                            else
                            {
                                dbCommandCols.Add(columnList[ii]);
                                // Parameter names count the parameters already added. With columns
                                // Name, Value and Stamp in Update mode, the parameters are @Name,
                                // @2 and @3, and the SET list uses @2 and @3.
                                SQLCommandParameter newPara = new SQLCommandParameter("@" + (para.Count + 1), (int)dataSchemaItem.TcDBSrvColumnType, valueList[ii], dataSchemaItem.Length);
                                para.Add(newPara);
                                dbCommandColValues.Add(newPara.Name);
                                paraIdx++;
                            }
                        }
                        else
                        {
                            // In Append mode the Name column is an ordinary value, so the fallback
                            // after an unmatched UPDATE inserts it together with the other
                            // columns.
                            dbCommandCols.Add(columnList[ii]);
                            SQLCommandParameter newPara = new SQLCommandParameter("@" + (para.Count + 1), (int)dataSchemaItem.TcDBSrvColumnType, valueList[ii], dataSchemaItem.Length);
                            para.Add(newPara);
                            dbCommandColValues.Add(newPara.Name);
                            paraIdx++;
                        }
                    }
                }

                ICommand sqlCmd;
                if (writeMode == WriteMode.Update)
                {
                    // If no Name column was written, whereCondition is still empty when it reaches
                    // the builder.
                    sqlCmd = commandBuilder.CreateCommand_UPDATE("", tableName, dbCommandCols.ToArray(), dbCommandColValues.ToArray(), whereCondition);
                }
                else
                {
                    sqlCmd = commandBuilder.CreateCommand_INSERT("", tableName, dbCommandCols.ToArray(), dbCommandColValues.ToArray());
                }

                // Calls the private ExecuteQuery directly so the affected-row count is available
                // for the fallback check.
                ExecuteQuery(sqlCmd.CommandString, para, false, out _, out _, out uint rowCount);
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
        /// Builds a SELECT from the column list, filter and ordering with an empty namespace, and
        /// returns the rows together with their schema.
        /// </summary>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            rowCount = 0;
            try
            {
                ICommand sqlCmd = commandBuilder.CreateCommand_SELECT("", tableName, columnList.ToArray(), filter, orderBy, orderType);

                ExecuteQuery(sqlCmd.CommandString, null, out schema, out data, out rowCount);
            }
            catch (DBTypeException)
            {
                throw;
            }
        }

        /// <summary>
        /// Passes straight to CreateTable, so errors surface as they do from ExecuteQuery.
        /// </summary>
        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            CreateTable(tableName, nameSpace, paraList);
        }

        public void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            CreateDatabase(connectionString, databaseName);
        }
        #endregion

        #region DBCmd
        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            int i = 1;
            List<SQLCommandParameter> sqlParamLst = new List<SQLCommandParameter>();
            foreach (PLCDBCmdParameterItem paraItem in paraList)
            {
                // The format {{{0}}} yields the name inside literal braces, for example {Speed}.
                if (sExpression.Contains(String.Format("{{{0}}}", paraItem.ParameterName)))
                {
                    SQLCommandParameter sqlPara = null;
                    string paraName = "@" + i.ToString();
                    switch (paraItem.ParameterType)
                    {
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                            // ushort.MinValue is 0, so the fixed-size types get sizes of 1, 2, 4
                            // and 8 bytes. Strings and byte arrays use the size the PLC reports.
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.Bit, paraItem.ParameterValue, ushort.MinValue + 1);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.TinyInt, paraItem.ParameterValue, ushort.MinValue + 1);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
                            // No size: the value is bound as text, which a size would cut short.
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.DateTime, paraItem.ParameterValue, 0);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.SmallInt, paraItem.ParameterValue, ushort.MinValue + 2);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.Integer, paraItem.ParameterValue, ushort.MinValue + 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.BigInt, paraItem.ParameterValue, ushort.MinValue + 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.Float, paraItem.ParameterValue, ushort.MinValue + 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.Real, paraItem.ParameterValue, ushort.MinValue + 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Money:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.Money, paraItem.ParameterValue, ushort.MinValue + 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.NText, paraItem.ParameterValue, (int)paraItem.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.Text_WStr, paraItem.ParameterValue, (int)paraItem.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
                            sqlPara = new SQLCommandParameter(paraName, (int)ColumnType.Binary, paraItem.ParameterValue, (int)paraItem.ParameterSize);
                            break;
                    }
                    if (sqlPara != null)
                    {
                        // For String and WString a placeholder wrapped in single quotes is
                        // replaced together with its quotes, so WHERE n = '{Nm}' becomes WHERE n =
                        // @1 and the value is bound rather than embedded. If no quoted form
                        // exists, bare occurrences are replaced. Replace swaps every occurrence,
                        // so a placeholder used twice maps to the same parameter.
                        if (paraItem.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.String || paraItem.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.WString)
                        {
                            if (sExpression.Contains(String.Format("'{{{0}}}'", paraItem.ParameterName)))
                            {
                                sExpression = sExpression.Replace(String.Format("'{{{0}}}'", paraItem.ParameterName), sqlPara.Name.ToString());
                            }
                            else
                            {
                                sExpression = sExpression.Replace(String.Format("{{{0}}}", paraItem.ParameterName), sqlPara.Name.ToString());
                            }
                        }
                        else
                        {
                            sExpression = sExpression.Replace(String.Format("{{{0}}}", paraItem.ParameterName), sqlPara.Name.ToString());
                        }
                        sqlParamLst.Add(sqlPara);
                        i++;
                    }
                }
            }
            // Always runs in reading mode, so a statement that returns no rows gives an empty data
            // list and a rowCount of 0.
            ExecuteQuery(sExpression, sqlParamLst, out schema, out data, out rowCount);
        }
        #endregion

        #region SQLConnector
        /// <summary>
        /// True only while the shared connection exists and reports Open.
        /// </summary>
        public bool ConnectionOpen
        {
            get { return this.State == ConnectionState.Open; }
        }
        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout)
        {
            Connect(connectionString, CommandTimeout);
        }
        public void FB_SQLConnection_Close()
        {
            Disconnect();
        }
        /// <summary>
        /// Both FB_SQLCommand overloads map to the matching ExecuteQuery overloads without
        /// parameters.
        /// </summary>
        public void FB_SQLCommand(string sqlCmd)
        {
            ExecuteQuery(sqlCmd, null);
        }
        public void FB_SQLCommand(string sqlCmd, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }
        /// <summary>
        /// Both FB_SQLStoredProcedure overloads end in the private ExecuteStoredProcedure and throw
        /// NotSupportedException.
        /// </summary>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null; uint rowCount = 0;
            ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }
        /// <summary>
        /// NoSQL byte streams are not handled by this connector; both overloads throw
        /// NotSupportedException.
        /// </summary>
        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            throw new NotSupportedException();
        }
        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region DB-Function
        /// <summary>
        /// Deletes rows whose Timestamp is older than now minus timespan. The cutoff uses local
        /// time unless the Helper_TimestampMode setting is 1, which selects UTC. With a one-hour
        /// span at 10:00, rows stamped before 09:00 are removed. The cutoff DateTime is bound as a
        /// Text parameter, so it is compared in the provider's text form against the stored values.
        /// </summary>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            try
            {
                DateTime RelevantDateTime = DateTime.Now.Subtract(timespan);
                if (Settings.GetSetting<int>("Helper_TimestampMode") == 1)
                    RelevantDateTime = DateTime.UtcNow.Subtract(timespan);

                using (Microsoft.Data.Sqlite.SqliteCommand dbCmd = Conn.CreateCommand())
                {
                    dbCmd.CommandTimeout = this.CommandTimeout;
                    dbCmd.CommandText = commandBuilder.CreateCommand_DELETE("", tableName, "Timestamp < @1").CommandString;
                    dbCmd.Parameters.Clear();
                    dbCmd.Parameters.Add("@1", Microsoft.Data.Sqlite.SqliteType.Text).Value = RelevantDateTime;
                    dbCmd.ExecuteNonQuery();
                }
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Trims the table to the newest ringBuffPara rows by ID. It counts the rows, reads the
        /// smallest ID, and deletes every row whose ID is below minID plus the excess. With 1200
        /// rows, ringBuffPara 1000 and IDs 1 to 1200, count is 200 and IDs below 201 go, leaving
        /// 1000. When the table holds fewer rows than ringBuffPara, count is negative, the bound
        /// falls below minID and nothing is deleted.
        /// </summary>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            try
            {
                int count = 0;
                int minID = 0;
                object o = null;
                using (Microsoft.Data.Sqlite.SqliteCommand dbCmd = Conn.CreateCommand())
                {
                    dbCmd.CommandTimeout = this.CommandTimeout;
                    dbCmd.CommandText = String.Format("SELECT COUNT(*) FROM \"{0}\"", tableName?.Replace("\"", "\"\""));
                    using (Microsoft.Data.Sqlite.SqliteDataReader dataReader = dbCmd.ExecuteReader())
                    {
                        dataReader.Read();
                        o = dataReader.GetValue(0);
                        // The switch unboxes whichever numeric type the provider returned. A type
                        // not listed leaves the value at 0, for example DBNull from MIN on an
                        // empty table.
                        switch (o.GetType().Name)
                        {
                            case "Int32": count = (int)o - (int)ringBuffPara; break;
                            case "Int64": count = (int)((long)o) - (int)ringBuffPara; break;
                            case "Decimal": count = (int)((decimal)o) - (int)ringBuffPara; break;
                            case "UInt32": count = (int)((uint)o) - (int)ringBuffPara; break;
                            case "UInt64": count = (int)((ulong)o) - (int)ringBuffPara; break;
                            case "Double": count = (int)((double)o) - (int)ringBuffPara; break;
                        }
                    }
                    dbCmd.CommandText = String.Format("SELECT MIN(\"ID\") FROM \"{0}\"", tableName?.Replace("\"", "\"\""));
                    using (Microsoft.Data.Sqlite.SqliteDataReader dataReader = dbCmd.ExecuteReader())
                    {
                        dataReader.Read();
                        o = dataReader.GetValue(0);
                        switch (o.GetType().Name)
                        {
                            case "Int32": minID = (int)o; break;
                            case "Int64": minID = (int)((long)o); break;
                            case "Decimal": minID = (int)((decimal)o); break;
                            case "UInt32": minID = (int)((uint)o); break;
                            case "UInt64": minID = (int)((ulong)o); break;
                            case "Double": minID = (int)((double)o); break;
                        }
                    }

                    // The bound is an integer computed here and written directly into the
                    // statement text, so the command carries no parameters.
                    dbCmd.CommandText = commandBuilder.CreateCommand_DELETE("", tableName, $"\"ID\" < {minID + count}").CommandString;
                    dbCmd.Parameters.Clear();
                    dbCmd.ExecuteNonQuery();
                }
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                throw new DBTypeException(ex.ErrorCode, ex.HResult.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Does nothing for SQLite; the schema passed in is returned unchanged.
        /// </summary>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
        }
        #endregion

        /// <summary>
        /// The single shared connection; null before Connect and after Disconnect.
        /// </summary>
        protected Microsoft.Data.Sqlite.SqliteConnection Conn;
        protected ConnectionStringBuilder_SQLite connStrBuilder;
        /// <summary>
        /// Created in the constructor. It supplies both the SQL text and the DBTypes and
        /// ColumnTypes tables that each TypeID indexes.
        /// </summary>
        protected SQLCommandBuilder_SQLite commandBuilder;


        /// <summary>
        /// Releases the connection, the notification token source from the last run, the
        /// connection-string builder, the settings and the cached class names.
        /// </summary>
        public void Dispose()
        {
            if (Conn is not null) Conn.Dispose();
            NotificationCts?.Dispose();
            ((IDisposable)ConnectionStringBuilder)?.Dispose();
            Settings?.Dispose();
            _ClassNames?.Dispose();
        }

        /// <summary>
        /// Returns the fixed display name SQLite.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
