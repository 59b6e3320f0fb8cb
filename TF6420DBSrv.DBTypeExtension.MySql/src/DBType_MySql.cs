/*
 * Implements a MySQL connector on top of the MySqlConnector library. One shared connection (Conn)
 * is opened by Connect and closed by Disconnect, and it serves schema reads, plain and
 * parameterized queries, stored procedure calls, ring-buffer deletes and the streamed notification
 * query. CreateDatabase and ExecuteQuery_Bulk instead open their own connections from a connection
 * string passed in. SQL text and the type tables that turn type IDs into MySqlDbType and SQL
 * column types come from SQLCommandBuilder_MySql. Results are read into a DataSchema plus a list
 * of object[] rows, stored procedure parameter values are packed into byte buffers, and caught
 * MySqlException errors are rethrown as DBTypeException carrying the server error number. Connect
 * must run before any method that uses Conn.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Data.Common;
using MySqlConnector;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.DBTypeExtension.MySql;

namespace TF6420DBSrv.DBTypeExtension.MySql {
    /// <summary>
    /// The methods share Conn and NotificationCts as plain fields. ExecuteQuery_NotificationStop is
    /// the one method that acts on a query already in progress: it cancels the source that
    /// ExecuteQuery_Notification checks after each row.
    /// </summary>
    public class DBType_MySql : IDBType, IDBConnector, ITcDBSrvConnector {

        /// <summary>
        /// Assembly simple names that CurrentDomain_AssemblyResolve serves from this assembly's own
        /// folder. A request for a name not listed here gets null and is left to the runtime's
        /// normal lookup.
        /// </summary>
        private static readonly Dictionary<string, string> AssemblyRedirects = new Dictionary<string, string> {
            { "System.Runtime.CompilerServices.Unsafe", "6.0.0" },
            { "System.Memory", "4.5.5" },
            { "System.Buffers", "4.5.1" }
        };
        /// <summary>
        /// Holds the names currently being resolved. It guards against re-entry when loading a
        /// listed assembly raises another resolve request for the same name.
        /// </summary>
        private static readonly HashSet<string> ResolvingAssemblies = new HashSet<string>();
        private System.Reflection.Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args) {
            try {
                // HashSet.Add returns false when the name is already in the set, so a nested
                // request for a name still being resolved returns null at once instead of
                // recursing.
                if (!ResolvingAssemblies.Add(args.Name)) {
                    return null;
                }

                // The folder is taken from the location of the executing assembly, this
                // connector's own DLL, not from the process's working directory.
                string applicationFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
                System.Console.WriteLine($"Current Assembly Location: {applicationFolder}");

                // A display name without a comma has no version part, so it skips the lookup and
                // ends with null.
                var parts = args.Name.Split(',');
                if (parts.Length >= 2) {
                    string assemblyName = parts[0];
                    string versionPart = parts[1].Trim();
                    System.Version? requestedVersion = null;
                    if (versionPart.StartsWith("Version=")) {
                        // Version.Parse throws on a malformed value; the empty catch below turns
                        // that into a null result.
                        requestedVersion = System.Version.Parse(versionPart.Substring("Version=".Length));
                    }

                    if (requestedVersion != null && AssemblyRedirects.TryGetValue(assemblyName, out string? _)) {
                        // Try to load from the application folder
                        string localAssemblyPath = System.IO.Path.Combine(applicationFolder, $"{assemblyName}.dll");
                        // If the file is missing, the handler falls through to null and the
                        // runtime goes on with its usual load failure.
                        if (System.IO.File.Exists(localAssemblyPath)) {
                            var assemblyName2 = System.Reflection.AssemblyName.GetAssemblyName(localAssemblyPath);
                            return System.Reflection.Assembly.LoadFrom(localAssemblyPath);
                      }
                    }
                }
            }
            catch (System.Exception) {
            }
            finally {
                // The finally block runs on every exit path, including the early return and
                // exceptions, and removes the name from the set.
                ResolvingAssemblies.Remove(args.Name);
            }
            return null;
        }

        #region Universal DBType members

        public int DBTypeID => 12;

        public string Name => "MySQL";

        public string Description => "TF6420 Database Server Connector (\"MySQL\")";

        public bool CESupported => false;
        /// <summary>
        /// Returns the class names used by this database type.
        /// </summary>
        public ClassDictionary ClassNames {
            // The dictionary is wrapped once, on the first read, and then cached. Dispose sets the
            // cache to null, so a later read rebuilds it from _classDict.
            get {
                if (_ClassNames == null)
                    _ClassNames = new ClassDictionary(_classDict);
                return _ClassNames;
            }
        }
        /// <summary>
        /// The constructor sets this field to a fixed bit pattern, and nothing else in this class
        /// writes it.
        /// </summary>
        protected DBType_Interface _InterfaceType;
        /// <summary>
        /// Returns which interfaces this Database system supports.
        /// </summary>
        public DBType_Interface InterfaceType => _InterfaceType;
        /// <summary>
        /// Raised with the connector itself as sender, for executed and failed queries and for the
        /// unsupported-TIME check.
        /// </summary>
        public event EventHandler<DBTypeExtensionStatusEventArgs>? DBTypeExtensionStatus;

        #endregion

        #region IDBConnector members

        /// <summary>
        /// Cancellation source of the most recent notification query. Each
        /// ExecuteQuery_Notification call replaces it, and ExecuteQuery_NotificationStop cancels
        /// whichever source is current.
        /// </summary>
        private CancellationTokenSource? NotificationCts;
        /// <summary>
        /// The shared connection. It is null before Connect and after a successful Disconnect, and
        /// the methods that use it dereference it without a null check.
        /// </summary>
        private MySqlConnection? Conn;
        /// <summary>
        /// Exposes the same builder instance whose entries the Settings setter resets.
        /// </summary>
        public IConnectionStringBuilder ConnectionStringBuilder => connStrBuilder;
        private ConnectionStringBuilder_MySql connStrBuilder;
        /// <summary>
        /// The connection object is created only when none exists. A second Connect on a live
        /// instance therefore reuses the old connection and ignores the new string, while after
        /// Disconnect a fresh one is built. The timeout is stored before Open, so it is kept even
        /// if opening fails.
        /// </summary>
        public void Connect(string connectionString, int cmdTimeout) {
            try {
                Conn ??= new MySqlConnection(connectionString);
                CommandTimeout = cmdTimeout;
                Conn.Open();
            }
            catch (MySqlException mex) {
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        /// <summary>
        /// Close and Dispose are followed by setting Conn to null, so the next Connect builds a new
        /// connection. Any exception from closing is swallowed, so Disconnect itself does not
        /// throw.
        /// </summary>
        public void Disconnect() {
            try {
                if (Conn != null) {     // Ensure connection instance exists
                    Conn.Close();
                    Conn.Dispose();
                    Conn = null;
                }
            }
            catch { }
        }
        /// <summary>
        /// With no connection object the state reads as Broken, which also makes ConnectionOpen
        /// false.
        /// </summary>
        public ConnectionState State {
            get {
                if (Conn != null)
                    return Conn.State;  // Return connection state
                return ConnectionState.Broken;
            }
        }
        /// <summary>
        /// Timeout in seconds that Connect stores and that several methods copy onto the
        /// MySqlCommand objects they create.
        /// </summary>
        public int CommandTimeout { get; private set; }
        /// <summary>
        /// Backticks inside the name are doubled so that it stays a single quoted identifier; for
        /// example, my`tab becomes `my``tab`. The result is used only for its column metadata.
        /// </summary>
        public DataSchema GetTableSchema(string tableName) {
            return GetCommandSchema($"SELECT * FROM `{tableName?.Replace("`", "``")}` LIMIT 1");        // Create simple SELECT statement for the table of interest --> only the schema is reqired here --> limit 1
        }
        /// <summary>
        /// The mode argument is ignored; both overloads run the same one-row SELECT.
        /// </summary>
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode) {
            return GetTableSchema(tableName);
        }
        /// <summary>
        /// CommandBehavior.KeyInfo asks the reader to include key and base-table metadata, which
        /// getTableSchema reads from the schema table; no data rows are read. The success event
        /// fires after the reader opens, so a failing statement raises only the error event before
        /// the exception is rethrown.
        /// </summary>
        public DataSchema GetCommandSchema(string sqlCmd) {
            DataSchema schema;
            try {
                using (MySqlCommand dbcmd = Conn!.CreateCommand()) {

                    dbcmd.CommandText = sqlCmd;
                    using (MySqlDataReader dr = dbcmd.ExecuteReader(CommandBehavior.KeyInfo)) {             // Get the result dataset
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                        schema = getTableSchema(dr);                                                        // Get table schema
                    }
                }
                return schema;
            }
            catch (MySqlException mex) {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        /// <summary>
        /// Runs the stored procedure once only to get the shape of its result set. Parameters are
        /// added in list order, so Parameters[i] always matches paraList[i]. Unlike
        /// ExecuteStoredProcedure, each objParameterValue is assigned as a whole instead of being
        /// indexed as an array.
        /// </summary>
        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList) {
            try {
                using (MySqlCommand dbcmd = Conn!.CreateCommand()) {

                    dbcmd.CommandText = procedureName;
                    dbcmd.CommandType = System.Data.CommandType.StoredProcedure;
                    dbcmd.CommandTimeout = CommandTimeout;
                    dbcmd.Parameters.Clear();

                    for (int i = 0; i < paraList.Count; i++) {
                        // The DBTypes table is indexed directly by the type ID. An ID past its end
                        // throws IndexOutOfRangeException, which the MySqlException catch does not
                        // wrap.
                        dbcmd.Parameters.Add(paraList[i].ParameterName, commandBuilder.DBTypes[paraList[i].DBParameterTypeID], paraList[i].ParameterValueSize);      // Define parameters used in the stored procedure
                        switch (paraList[i].Type) {
                        case SQLStoredProcedureParameter.ParameterType.Input:
                            dbcmd.Parameters[i].Direction = System.Data.ParameterDirection.Input;
                            break;
                        case SQLStoredProcedureParameter.ParameterType.Output:
                            dbcmd.Parameters[i].Direction = System.Data.ParameterDirection.Output;
                            break;
                        case SQLStoredProcedureParameter.ParameterType.InputOutput:
                            dbcmd.Parameters[i].Direction = System.Data.ParameterDirection.InputOutput;
                            break;
                        case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                            dbcmd.Parameters[i].Direction = System.Data.ParameterDirection.ReturnValue;
                            break;
                        }
                        // Every direction except Output, including ReturnValue, receives the
                        // caller's value.
                        if (dbcmd.Parameters[i].Direction != ParameterDirection.Output)
                            dbcmd.Parameters[i].Value = paraList[i].objParameterValue;
                    }

                    using (MySqlDataReader dr = dbcmd.ExecuteReader(CommandBehavior.KeyInfo)) {             // Get the result dataset
                        return getTableSchema(dr);                                                          // Get table schema
                    }
                }
            }
            catch (MySqlException mex) {
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        /// <summary>
        /// Runs a statement that returns no rows and discards the affected-row count.
        /// </summary>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter>? paraList) {
            ExecuteQuery(sqlCmd, paraList, withReturnData: false, out _, out _, out _);
        }
        /// <summary>
        /// Runs a statement and returns its full result set: the schema, every row as object[] and
        /// the number of rows read.
        /// </summary>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter>? paraList, out DataSchema schema, out List<object[]> data, out uint rowCount) {
            ExecuteQuery(sqlCmd, paraList, withReturnData: true, out schema, out data, out rowCount);
        }
        /// <summary>
        /// The outputs start as null and zero so that they are assigned even when withReturnData is
        /// false. With return data, rowCount is the number of rows read; without it, rowCount is
        /// the affected-row count from ExecuteNonQuery, cast to uint.
        /// </summary>
        private void ExecuteQuery(string sqlCmd, List<SQLCommandParameter>? paraList, bool withReturnData, out DataSchema schema, out List<object[]> data, out uint rowCount) {
            schema = null!;
            data = null!;
            rowCount = 0;
            try {
                using (MySqlCommand dbcmd = Conn!.CreateCommand()) {

                    dbcmd.CommandTimeout = CommandTimeout;
                    dbcmd.CommandText = sqlCmd;                                                         // Set sql command text
                    if (paraList != null) {
                        foreach (SQLCommandParameter para in paraList) {
                            // Each parameter gets its MySqlDbType from the builder's DBTypes table
                            // at TypeID. A ValueLength of 0 uses the Add overload that takes no
                            // size argument.
                            if (para.ValueLength != 0)
                                dbcmd.Parameters.Add(para.Name, commandBuilder.DBTypes[para.TypeID], para.ValueLength).Value = para.Value;
                            else
                                dbcmd.Parameters.Add(para.Name, commandBuilder.DBTypes[para.TypeID]).Value = para.Value;     // Set command parameter here!
                        }
                    }
                    if (withReturnData) {
                        using (MySqlDataReader dr = dbcmd.ExecuteReader()) {
                            getDataValues(dr, out schema, out data, out rowCount);
                        }
                    }
                    else
                        rowCount = (uint)dbcmd.ExecuteNonQuery();
                    // The success event is raised only after the command has run and, if
                    // requested, all of its rows have been read.
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                }
            }
            catch (MySqlException mex) {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        public event EventHandler<QueryDataNotificationEventArgs>? QueryDataNotification;
        public event System.EventHandler<QueryStatusNotificationEventArgs>? QueryStatusNotification;
        /// <summary>
        /// Streams a query result to QueryDataNotification in frames of sampleCount rows, each
        /// frame stamped with a start time in FILETIME ticks. For example, with sampleCount 3 and 7
        /// rows, frames go out after rows 3 and 6 and a last frame carries row 7; with 6 rows the
        /// last frame is empty. A sampleCount of 0 never equals a list that holds at least one row,
        /// so all rows then arrive in the final frame.
        /// </summary>
        public void ExecuteQuery_Notification(object? statusNotification, object? dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd) {
            try {
                long startTicks = 0;
                // A new source is created for each call. ExecuteQuery_NotificationStop, called
                // while this loop runs, cancels it, and the loop stops after the current row.
                NotificationCts = new System.Threading.CancellationTokenSource();
                using (MySqlCommand dbcmd = Conn!.CreateCommand()) {

                    dbcmd.CommandText = sqlCmd;                                                         // Set sql command text
                    dbcmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader dr = dbcmd.ExecuteReader()) {                                // Create a data reader

                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                        var schema = getTableSchema(dr);                                                    // Get table schema

                        // A TIME column stops the query before any status or data notification is
                        // sent.
                        ValidateNoTimeSpanColumns(schema);

                        List<object[]> data = new();

                        // ToFileTime converts the local time to a UTC file time, so the stamp
                        // counts 100 ns ticks since 1601 UTC.
                        startTicks = DateTime.Now.ToFileTime();                                                           // Set Start time

                        uint samples = 0, dataFrames = 0;
                        // The first status event reports 0 samples with running true and done
                        // false.
                        OnExecuteQueryStatusNotification(statusNotification, samples, cancel: false, done: false, error: false);

                        while (dr.Read()) {
                            object[] dataRow = new object[dr.FieldCount];
                            dr.GetValues(dataRow);                                                          // Read complete data row
                            data.Add(dataRow);                                                              // Add data row to data list
                            samples++;
                            // The count is compared right after each add, so a frame is sent
                            // exactly when the buffer reaches sampleCount rows.
                            if (sampleCount == data.Count) {                                                // reached sample count --> Notify
                                OnExecuteQueryStatusNotification(statusNotification, samples, cancel: false, done: false, error: false);
                                OnExecuteQueryNotification(dataNotification, startTicks, schema, data);
                                dataFrames++;
                                // FILETIME ticks are 100 ns each, so one millisecond is 10000
                                // ticks. The next frame's start time moves forward by one cycle
                                // per row sent. For example, 10 rows at 5 ms give 10 * 5 * 10000 =
                                // 500000 ticks, which is 50 ms.
                                startTicks += (long)data.Count * cycleTime_ms * 10000/*ms to ticks*/;   // Add the "wait time" [ticks] for the following sampels
                                data.Clear();
                            }
                            // Cancellation is checked after each row, so at most one more row is
                            // read once Stop has been called.
                            if (NotificationCts.Token.IsCancellationRequested)
                                break;
                        }
                        // On cancellation, rows still in the buffer are not sent. Otherwise the
                        // remainder, which may be empty, goes out as the final frame.
                        if (!NotificationCts.Token.IsCancellationRequested) {
                            dataFrames++;
                            OnExecuteQueryNotification(dataNotification, startTicks, schema, data);
                        }
                        // The final status carries the total number of rows read, whether
                        // cancellation happened, done true and therefore running false.
                        OnExecuteQueryStatusNotification(statusNotification, samples, NotificationCts.Token.IsCancellationRequested, done: true, error: false);
                    }
                }
            }
            catch (MySqlException mex) {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        /// <summary>
        /// Does nothing before the first notification query. After that it cancels the most
        /// recently created source, even if that query has already finished.
        /// </summary>
        public void ExecuteQuery_NotificationStop() {
            if (NotificationCts != null) {
                NotificationCts.Cancel();
            }
        }
        /// <summary>
        /// The caller's notification object is passed as the event sender, so a handler receives
        /// back the object given to ExecuteQuery_Notification.
        /// </summary>
        protected void OnExecuteQueryNotification(object? notification, long startTicks, DataSchema schema, List<object[]> data) {
            if (QueryDataNotification != null) {
                QueryDataNotification.Invoke(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
            }
        }
        /// <summary>
        /// running is always the inverse of done.
        /// </summary>
        protected void OnExecuteQueryStatusNotification(object? notification, uint samples, bool cancel, bool done, bool error) {
            if (QueryStatusNotification != null) {
                QueryStatusNotification.Invoke(notification, new QueryStatusNotificationEventArgs(samples, running: !done, cancel, done, error));
            }
        }
        /// <summary>
        /// Writes the DataTable to a temporary ';'-separated file and loads it into tableName with
        /// MySqlBulkLoader. Columns are written in the DataTable's order with no header line, so
        /// they are loaded into the table's columns in that same order.
        /// </summary>
        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter) {
            string? csvFileName = null;
            try {
                // The ticks suffix keeps file names distinct between calls. The file lies in the
                // system's temporary folder.
                csvFileName = Path.Combine(Path.GetTempPath(), "MySql_Bulk" + DateTime.Now.Ticks.ToString() + ".csv");
                // The file is created empty first; CreateCSVfile then opens it again in overwrite
                // mode and fills it.
                if (!File.Exists(csvFileName)) {
                    FileStream temp = new FileStream(csvFileName, FileMode.Create, FileAccess.Write);
                    temp.Close();
                    temp.Dispose();
                }
                CreateCSVfile(data, csvFileName);

                // The load runs on a fresh connection built from connectionString, not on Conn.
                // The timeout, batchSize and notifyAfter arguments play no part in it. The loader
                // sends the client's file (LOAD DATA LOCAL), which the connection must allow.
                using (MySqlConnection con = new MySqlConnection(new MySqlConnectionStringBuilder(connectionString) { AllowLoadLocalInfile = true }.ConnectionString)) {
                    // The loader's separators must match CreateCSVfile: fields are split by ';'
                    // and lines end in StreamWriter's default NewLine, which is the system's.
                    MySqlBulkLoader bulk = new MySqlBulkLoader(con) {
                        TableName = tableName,
                        FieldTerminator = ";",
                        LineTerminator = Environment.NewLine,
                        FileName = csvFileName,
                        NumberOfLinesToSkip = 0
                    };
                    bulk.Load();
                }
            }
            catch (MySqlException mex) {
                // Only MySqlException is wrapped. File errors while writing or deleting the CSV,
                // and other exceptions, propagate unchanged.
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
            finally {
                // The temporary file is deleted whether or not the load succeeded. A failed delete
                // is ignored so that it cannot replace an exception already being thrown.
                try {
                    if (csvFileName != null)
                        System.IO.File.Delete(csvFileName);
                }
                catch { }
            }
        }
        /// <summary>
        /// Writes one line per DataRow, with fields joined by ';', no trailing separator and no
        /// quoting. For example, a row holding 1, a;b and DBNull becomes 1;a\;b; followed by the
        /// line break.
        /// </summary>
        private void CreateCSVfile(DataTable dtable, string strFilePath) {
            using (StreamWriter sw = new StreamWriter(strFilePath, false)) {
                int iColCount = dtable.Columns.Count;
                foreach (DataRow drow in dtable.Rows) {
                    for (int i = 0; i < iColCount; i++) {
                        // DBNull is written as an empty field. The loader's escape character '\'
                        // goes before each '\', ';' and line break inside a value, so it reads
                        // them as part of the value.
                        if (!System.Convert.IsDBNull(drow[i])) {
                            sw.Write(System.Text.RegularExpressions.Regex.Replace(drow[i].ToString()!, @"[\\;\r\n]", @"\$0"));
                        }
                        if (i < iColCount - 1) {
                            sw.Write(";");
                        }
                    }
                    sw.Write(sw.NewLine);
                }
                sw.Close();
            }
        }
       /// <summary>
       /// Calls the procedure without reading a result set and allows DBNull output values.
       /// </summary>
       public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList) {
            ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out _, out _, out _);
        }
        /// <summary>
        /// Calls the procedure, returns the result set of the last call and allows DBNull output
        /// values.
        /// </summary>
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema? schema, out List<object[]>? data, out uint rowCount) {
            ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }
        /// <summary>
        /// Calls the procedure once per array element: every objParameterValue is an Array, and
        /// call k uses element k of each. The count comes from the first parameter's nArrayCount,
        /// or is 1 when there are no parameters. Only the last call's result set is read when
        /// withReturnData is set. For example, with nArrayCount 3 the procedure runs three times,
        /// and the rows and parameter values of the third run are returned.
        /// </summary>
        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema? schema, out List<object[]>? data, out uint rowCount) {
            paraValueList = null!;
            schema = null;
            data = null;
            rowCount = 0;
            try {
                int arrayLength = 1;
                if (paraList.Count > 0)
                    arrayLength = paraList[0].nArrayCount;                  // All parameters are handles same way --> number of array elements needs to be identical
                for (int Arrayindex = 0; Arrayindex < arrayLength; Arrayindex++) {
                    // A new command is built for each element, so no parameter state carries over
                    // between calls.
                    using (MySqlCommand dbcmd = new MySqlCommand(procedureName, Conn)) {

                        dbcmd.CommandText = procedureName;
                        dbcmd.CommandType = System.Data.CommandType.StoredProcedure;
                        dbcmd.CommandTimeout = CommandTimeout;
                        dbcmd.Parameters.Clear();                                   // Clear all command parameters

                        for (int i = 0; i < paraList.Count; i++) {
                            dbcmd.Parameters.Add(paraList[i].ParameterName, commandBuilder.DBTypes[paraList[i].DBParameterTypeID], paraList[i].ParameterValueSize);    // Define parameters used in the stored procedure
                            switch (paraList[i].Type) {
                            case SQLStoredProcedureParameter.ParameterType.Input:
                                dbcmd.Parameters[i].Direction = System.Data.ParameterDirection.Input;
                                break;
                            case SQLStoredProcedureParameter.ParameterType.Output:
                                dbcmd.Parameters[i].Direction = System.Data.ParameterDirection.Output;
                                break;
                            case SQLStoredProcedureParameter.ParameterType.InputOutput:
                                dbcmd.Parameters[i].Direction = System.Data.ParameterDirection.InputOutput;
                                break;
                            case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                                dbcmd.Parameters[i].Direction = System.Data.ParameterDirection.ReturnValue;
                                break;
                            }
                            // Output and ReturnValue parameters receive no input value.
                            if (dbcmd.Parameters[i].Direction != ParameterDirection.Output && dbcmd.Parameters[i].Direction != ParameterDirection.ReturnValue) {
                                // MySqlDbType.Byte is the signed tiny integer type, so the
                                // caller's byte is reinterpreted as sbyte. For example, 200
                                // becomes -56 and 127 stays 127.
                                if (commandBuilder.DBTypes[paraList[i].DBParameterTypeID] == MySqlDbType.Byte)
                                    dbcmd.Parameters[i].Value = (sbyte)(byte)((Array)paraList[i].objParameterValue!).GetValue(Arrayindex)!;  // Pick class to work around an known issue --> see char handling
                                else
                                    dbcmd.Parameters[i].Value = ((Array)paraList[i].objParameterValue!).GetValue(Arrayindex);
                            }
                        }
                        // On the earlier elements the reader is opened and closed without reading
                        // any rows. getParameterValues runs only after this using block has closed
                        // the reader.
                        using (var dr = dbcmd.ExecuteReader()) {             // Get the result dataset
                            if (withReturnData && Arrayindex == arrayLength - 1) {

                                getDataValues(dr, out schema, out data, out rowCount);
                            }
                        }

                        // Each call replaces paraValueList, so only the last element's parameter
                        // values survive.
                        getParameterValues(dbcmd.Parameters, paraList, dbNullAllowed, out paraValueList);
                    }
                }
            }
            catch (MySqlException mex) {
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        /// <summary>
        /// Uses its own short-lived connection built from the given string, independent of Conn, so
        /// it works before Connect. IF NOT EXISTS lets a repeat call for an existing database
        /// succeed without changes, and backticks in the name are doubled to keep it a single
        /// identifier.
        /// </summary>
        public void CreateDatabase(string connectionString, string databaseName) {
            try {
                using (MySqlConnection Conn = new MySqlConnection(connectionString)) {
                    Conn.Open();
                    string str = $"CREATE DATABASE IF NOT EXISTS `{databaseName?.Replace("`", "``")}`;";
                    using (MySqlCommand cm = new MySqlCommand(str, Conn)) {
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (MySqlException mex) {
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        /// <summary>
        /// Turns each column description into a command parameter for the CREATE TABLE builder. The
        /// MySqlDbType from DBTypes picks the ParameterType, and the builder's ColumnTypes table
        /// plus ValueLength give the SQL type and size. The statement then runs through
        /// ExecuteQuery without parameters.
        /// </summary>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList) {
            ICommandParameter[] cmdPara = new ICommandParameter[paraList.Count];

            for (int i = 0; i < cmdPara.Length; i++) {

                SQLCommandParameter para = paraList[i];
                // Binary is the fallback when TypeID lies past the end of DBTypes; below, it maps
                // to ParameterType.String.
                MySqlDbType dbType = MySqlDbType.Binary;
                if (para.TypeID < commandBuilder.DBTypes.Length)
                    dbType = commandBuilder.DBTypes[para.TypeID];

                ParameterType cmdParaType = ParameterType.String;
                switch (dbType) {
                case MySqlDbType.UByte:
                    cmdParaType = ParameterType.Byte;
                    break;
                case MySqlDbType.Byte:
                    cmdParaType = ParameterType.SByte;
                    break;
                case MySqlDbType.Int16:
                    cmdParaType = ParameterType.Int16;
                    break;
                case MySqlDbType.Int32:
                    cmdParaType = ParameterType.Int32;
                    break;
                case MySqlDbType.Int64:
                    cmdParaType = ParameterType.Int64;
                    break;
                case MySqlDbType.Float:
                    cmdParaType = ParameterType.Single32;
                    break;
                // Decimal columns are handed over as Double64, the same as Double.
                case MySqlDbType.Decimal:
                    cmdParaType = ParameterType.Double64;
                    break;
                case MySqlDbType.Double:
                    cmdParaType = ParameterType.Double64;
                    break;
                case MySqlDbType.Bool:
                    cmdParaType = ParameterType.Boolean;
                    break;
                case MySqlDbType.DateTime:
                    cmdParaType = ParameterType.DateTime;
                    break;
                case MySqlDbType.Time:
                    cmdParaType = ParameterType.String;        // Non existexting datatype in MySQL --> use array of characters...
                    break;
                case MySqlDbType.LongBlob:
                    cmdParaType = ParameterType.VariableByteArray;
                    break;
                case MySqlDbType.Blob:
                case MySqlDbType.Binary:
                    cmdParaType = ParameterType.String;
                    break;
                case MySqlDbType.VarBinary:
                    cmdParaType = ParameterType.VariableByteArray;
                    break;
                case MySqlDbType.Text:
                    cmdParaType = ParameterType.Text;
                    break;
                case MySqlDbType.VarChar:
                    cmdParaType = ParameterType.Text;
                    break;
                default:
                    cmdParaType = ParameterType.String;
                    break;
                }
                var cmdParaDataType = commandBuilder.CreateCmdParameterType(cmdParaType, commandBuilder.ColumnTypes[para.TypeID], para.ValueLength);
                // Column type IDs from Text_WStr upward are the wide-character types. Their columns
                // are created as UTF-16, which is what the encoding lookup later reads back as
                // WString.
                if (para.TypeID >= (int)ColumnType.Text_WStr) {
                    cmdParaDataType.AdditionalInfo = "CHARACTER SET 'utf16'";
                }
                cmdPara[i] = commandBuilder.CreateCmdParameter(para.Name, para.Name, cmdParaDataType, para.Value);
            }

            ICommand cmd = commandBuilder.CreateCommand_CREATE_TABLE(nameSpace, tableName, cmdPara);
            ExecuteQuery(cmd.CommandString, null);       // Build and Execute create table expression
        }
        /// <summary>
        /// Builds one DataSchemaItem per result column by reading the driver's schema table at
        /// fixed column positions. Each value is taken only when it is neither null nor DBNull, so
        /// missing metadata leaves the item's default. Any exception ends the loop silently and
        /// returns the items collected so far, which may be none.
        /// </summary>
        private DataSchema getTableSchema(MySqlDataReader dr) {
            DataSchema schema = new DataSchema();
            try {
                using (DataTable? dbSchemaTable = dr.GetSchemaTable()) {
                    if (dbSchemaTable != null) {
                        for (int i = 0; i < dbSchemaTable.Rows.Count; i++) {
                            DataSchemaItem schemaItem = new DataSchemaItem();
                            if (dbSchemaTable.Rows[i].ItemArray[0] != null && dbSchemaTable.Rows[i].ItemArray[0].GetType().Name != "DBNull")
                                schemaItem.ColumnName = dbSchemaTable.Rows[i].ItemArray[0].ToString()!;                                 // 0 --> ColumnName
                            if (dbSchemaTable.Rows[i].ItemArray[11] != null && dbSchemaTable.Rows[i].ItemArray[11].GetType().Name != "DBNull")
                                schemaItem.TypeName = ((Type)dbSchemaTable.Rows[i].ItemArray[11]!).Name;                                // 11 --> DataType
                            if (dbSchemaTable.Rows[i].ItemArray[2] != null && dbSchemaTable.Rows[i].ItemArray[2].GetType().Name != "DBNull")
                                schemaItem.Length = (int)dbSchemaTable.Rows[i].ItemArray[2]!;                                           // 2 --> ColumnSize
                            // The double cast unboxes the int first. Casting the boxed value
                            // straight to short would throw InvalidCastException, because unboxing
                            // needs the exact type.
                            if (dbSchemaTable.Rows[i].ItemArray[4] != null && dbSchemaTable.Rows[i].ItemArray[4].GetType().Name != "DBNull")
                                schemaItem.Decimalplaces = (short)(int)dbSchemaTable.Rows[i].ItemArray[4];                              // 4 --> NumericScale
                            if (dbSchemaTable.Rows[i].ItemArray[17] != null && dbSchemaTable.Rows[i].ItemArray[17].GetType().Name != "DBNull")
                                schemaItem.IsReadOnly = (bool)dbSchemaTable.Rows[i].ItemArray[17]!;                                     // 17 --> IsReadOnly
                            // The .NET type name is mapped twice: here to a MySqlDbType for
                            // DriverType, and below to a ColumnType. For example, Int32 gives
                            // MySqlDbType.Int32 and ColumnType.Integer, and String gives
                            // MySqlDbType.String and ColumnType.NText.
                            if (dbSchemaTable.Rows[i].ItemArray[11] != null && dbSchemaTable.Rows[i].ItemArray[11].GetType().Name != "DBNull")
                                schemaItem.DriverType = TypeToMySqlDbType(((Type)dbSchemaTable.Rows[i].ItemArray[11]!).Name);
                            if (dbSchemaTable.Rows[i].ItemArray[10] != null && dbSchemaTable.Rows[i].ItemArray[10].GetType().Name != "DBNull")
                                schemaItem.TableName = (string)dbSchemaTable.Rows[i].ItemArray[10]!;                                   // 10 --> BaseTableName
                            if (schemaItem.DriverType != null)
                                schemaItem.TcDBSrvColumnType = TypeToColumnType(((Type)dbSchemaTable.Rows[i].ItemArray[11]!).Name);

                            schema.Add(schemaItem);
                        }
                    }
                }
            }
            catch {
            }
            return schema;
        }
        /// <summary>
        /// Throws on the first column whose .NET type is TimeSpan, the type the driver returns for
        /// TIME columns. Before throwing it raises an error status naming that column, and the
        /// exception carries source DB and code 1000.
        /// </summary>
        private void ValidateNoTimeSpanColumns(DataSchema schema) {
            for (int i = 0; i < schema.Count; i++) {
                if (schema[i].TypeName == "TimeSpan") {
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Unsupported datatype", $"Column '{schema[i].ColumnName}' uses the MySQL TIME datatype which is not yet supported.");
                    throw new DBTypeException(DBTypeException.ExceptionSource.DB, 1000, $"Column '{schema[i].ColumnName}' uses the MySQL TIME datatype which is not yet supported.", null);
                }
            }
        }
        /// <summary>
        /// Reads the whole result set into memory. The schema check runs before the first row, so a
        /// TIME column fails before any data is read.
        /// </summary>
        private void getDataValues(MySqlDataReader dr, out DataSchema schema, out List<object[]> data, out uint rowCount) {
            schema = getTableSchema(dr);
            rowCount = 0;
            data = new();

            ValidateNoTimeSpanColumns(schema);

            while (dr.Read()) {
                object[] dataRow = new object[dr.FieldCount];
                dr.GetValues(dataRow);                          // Read complete data row
                data.Add(dataRow);                              // Add data row to data list
                rowCount++;
            }
        }
        /// <summary>
        /// Converts each command parameter, in collection order, into a byte buffer for the caller.
        /// Input parameters are packed according to the runtime type of their value. Output and
        /// InputOutput parameters get a buffer of the parameter's Size, filled according to their
        /// MySqlDbType. The only remaining direction here, ReturnValue, gets Size zero bytes.
        /// </summary>
        private void getParameterValues(MySqlParameterCollection ParaList, List<SQLStoredProcedureParameter> parameter, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList) {
            paraValueList = new List<ParameterValueInfo>();
            for (int i = 0; i < ParaList.Count; i++) {

                #region input parameters

                if (ParaList[i].Direction == System.Data.ParameterDirection.Input) {
                    switch (ParaList[i].Value.GetType().Name) {
                    case "Int64":
                        // BitConverter uses the machine's byte order, so on a little-endian
                        // machine an Int32 of 1 becomes the bytes 01 00 00 00.
                        paraValueList.Add(new ParameterValueInfo(System.BitConverter.GetBytes((Int64)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                        break;
                    case "Int32":
                        paraValueList.Add(new ParameterValueInfo(System.BitConverter.GetBytes((Int32)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                        break;
                    case "Int16":
                        paraValueList.Add(new ParameterValueInfo(System.BitConverter.GetBytes((Int16)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                        break;
                    case "SByte":
                        // The sbyte's bit pattern is kept; for example, -1 becomes 0xFF.
                        paraValueList.Add(new ParameterValueInfo(new byte[1] { (byte)(sbyte)ParaList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                        break;
                    case "Boolean":
                        // BitConverter.GetBytes(bool) gives a single byte: 1 for true, 0 for
                        // false.
                        paraValueList.Add(new ParameterValueInfo(System.BitConverter.GetBytes((Boolean)ParaList[i].Value), ParameterValueInfo.ValueType.e_OneByteValue));
                        break;
                    case "Byte":
                        paraValueList.Add(new ParameterValueInfo(new byte[1] { (byte)ParaList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                        break;
                    case "Double":
                        paraValueList.Add(new ParameterValueInfo(System.BitConverter.GetBytes((Double)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                        break;
                    case "Single":
                        paraValueList.Add(new ParameterValueInfo(System.BitConverter.GetBytes((Single)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                        break;
                    case "DateTime":
                        paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)ParaList[i].Value)), ParameterValueInfo.ValueType.e_StandardDatatype));    // Special Handling for TwinCAT "DateAndTime" datatype (see Utilities clas for details)
                        break;
                    case "String":
                        byte[] dbBytes = new byte[ParaList[i].Size];    // Array lenth must always be the max field length of the column (in the database --> independent from actual input string length)!
                        byte[]? dbCharBytes = null;
                        // Column type IDs from Text_WStr upward are encoded as UTF-16
                        // (Encoding.Unicode, two bytes per char). Lower IDs use Encoding.Default.
                        if (parameter[i].DBParameterTypeID >= (int)ColumnType.Text_WStr)
                            dbCharBytes = Encoding.Unicode.GetBytes((string)ParaList[i].Value);
                        else
                            dbCharBytes = Encoding.Default.GetBytes((string)ParaList[i].Value);       // https://msdn.microsoft.com/en-us/library/system.text.encoding.getbytes(v=vs.110).aspx
                        // Encoded text longer than the buffer is cut to the buffer size. For
                        // example, with Size 10 a wide "abc" fills bytes 0 to 5 and bytes 8 and 9
                        // are forced to zero. With Size 4, a narrow "hello" keeps "hel" followed
                        // by a zero byte.
                        if (dbCharBytes.Length <= dbBytes.Length)
                            dbCharBytes.CopyTo(dbBytes, 0);
                        else
                            Array.Copy(dbCharBytes, dbBytes, dbBytes.Length);
                        // A one-byte buffer gets no terminator, and the second zero byte is
                        // written only for wide strings whose buffer is longer than two bytes.
                        if (dbBytes.Length > 1)
                            dbBytes[dbBytes.Length - 1] = 0; // end of string
                        if (dbBytes.Length > 2 && parameter[i].DBParameterTypeID >= (int)ColumnType.Text_WStr)
                            dbBytes[dbBytes.Length - 2] = 0; // end of string
                        paraValueList.Add(new ParameterValueInfo(dbBytes, ParameterValueInfo.ValueType.e_StringValue));
                        dbBytes = null;
                        break;
                    case "Byte[]":
                        byte[] blobBytes = new byte[ParaList[i].Size];    // Array lenth must always be the max field length of the column (in the database --> independent from actual input string length)!
                        // Byte arrays get the same fixed-size buffer: shorter values are
                        // zero-padded and longer ones cut, with no terminator.
                        byte[] blobValue = (byte[])ParaList[i].Value;
                        if (blobValue.Length <= blobBytes.Length)
                            blobValue.CopyTo(blobBytes, 0);
                        else
                            Array.Copy(blobValue, blobBytes, blobBytes.Length);
                        paraValueList.Add(new ParameterValueInfo(blobBytes, ParameterValueInfo.ValueType.e_ByteStreamValue));
                        blobBytes = null;
                        break;
                    }

                }
                #endregion

                #region Output	parameter

                else if ((ParaList[i].Direction == System.Data.ParameterDirection.Output || ParaList[i].Direction == System.Data.ParameterDirection.InputOutput)) {
                    // The buffer starts as Size zero bytes, and this is what a DBNull output
                    // returns when dbNullAllowed is true. A non-null number replaces the buffer
                    // with the converted bytes, while strings and binaries are copied into it.
                    byte[] bytes = new byte[ParaList[i].Size];
                    ParameterValueInfo.ValueType valueType = ParameterValueInfo.ValueType.e_StandardDatatype;
                    if (ParaList[i].Value.GetType() == typeof(System.DBNull) && !dbNullAllowed) {        // Data type is wrong, if value is "DBNull"
                        // Unboxing DBNull to Int64 throws InvalidCastException. The calling stored
                        // procedure methods catch only MySqlException, so this exception reaches
                        // their caller unwrapped.
                        bytes = System.BitConverter.GetBytes((Int64)ParaList[i].Value);                    // For sure this line will cause an exception to be thrown --> to  
                    }                                                                                    // throw a meaningfull message given by the .net class!
                    // The switch goes by the parameter's declared MySqlDbType, not by the value's
                    // runtime type. Types not listed here keep the zero buffer and
                    // e_StandardDatatype.
                    switch (ParaList[i].MySqlDbType) {
                    case MySqlDbType.Int64:             /*  Int64  = AdsDataTypeId.         ADST_INT64  (20)    */
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = System.BitConverter.GetBytes((Int64)ParaList[i].Value);
                        break;
                    case MySqlDbType.Int32:             /*  Int32  = AdsDataTypeId.         ADST_INT32  (18)    */
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = System.BitConverter.GetBytes((Int32)ParaList[i].Value);
                        break;
                    case MySqlDbType.Int16:             /*  Int16  = AdsDataTypeId.         ADST_INT16  (16)    */
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = System.BitConverter.GetBytes((Int16)ParaList[i].Value);
                        break;
                    case MySqlDbType.Byte:              /*  SByte  = AdsDataTypeId.         ADST_INT8   (16)    */
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = new byte[1] { (byte)(SByte)ParaList[i].Value };
                        valueType = ParameterValueInfo.ValueType.e_OneByteValue;
                        break;
                    case MySqlDbType.UByte:
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = new byte[1] { (byte)ParaList[i].Value };
                        valueType = ParameterValueInfo.ValueType.e_OneByteValue;
                        break;
                    case MySqlDbType.Bit:               /*  Boolean= AdsDataTypeId.         ADST_BIT    (33)    */
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull)) {
                            bool bitValue = false;
                            // A BIT value can arrive as UInt64, UInt32 or UInt16, so its DbType
                            // picks the unboxing. Any nonzero value counts as true, and the result
                            // is one byte.
                            switch (ParaList[i].DbType) {
                            case DbType.UInt64:
                                bitValue = (UInt64)ParaList[i].Value != 0;
                                break;
                            case DbType.UInt32:
                                bitValue = (UInt32)ParaList[i].Value != 0;
                                break;
                            case DbType.UInt16:
                                bitValue = (UInt16)ParaList[i].Value > 0;
                                break;
                            default:
                                bitValue = (Boolean)ParaList[i].Value;
                                break;
                            }
                            bytes = System.BitConverter.GetBytes(bitValue);
                        }
                        valueType = ParameterValueInfo.ValueType.e_OneByteValue;
                        break;
                    case MySqlDbType.Decimal:           /*  Decimal= AdsDataTypeId.         ADST_REAL80 (5)     */
                        // Decimal is narrowed to double, so digits beyond double precision are
                        // rounded; the result is 8 bytes.
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = System.BitConverter.GetBytes((Double)(Decimal)ParaList[i].Value);
                        break;
                    case MySqlDbType.Double:            /*  Double = AdsDataTypeId.         ADST_REAL64 (5)     */
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = System.BitConverter.GetBytes((Double)ParaList[i].Value);
                        break;
                    case MySqlDbType.Float:             /*  Single = AdsDataTypeId.         ADST_REAL32 (4)     */
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = System.BitConverter.GetBytes((Single)ParaList[i].Value);
                        break;
                    case MySqlDbType.Date:
                    case MySqlDbType.DateTime:          /*  DateTime=  AdsDataTypeId.(DATA_TYPES)   DataType for container.ReadDATA_TYPE:ParaList[i].Size(   1 + 8 +8) (12)    */
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull))
                            bytes = System.BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)ParaList[i].Value));
                        break;
                    case MySqlDbType.VarChar:           /*  String / WString, depending on the column character set     */
                    case MySqlDbType.Text:
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull)) {
                            byte[]? dbCharBytes = null;
                            if (parameter[i].DBParameterTypeID >= (int)ColumnType.Text_WStr)
                                dbCharBytes = Encoding.Unicode.GetBytes((string)ParaList[i].Value);
                            else
                                dbCharBytes = Encoding.Default.GetBytes((string)ParaList[i].Value);     // https://msdn.microsoft.com/en-us/library/system.text.encoding.getbytes(v=vs.110).aspx
                            // Uses the same encoding, truncation and terminator rules as input
                            // strings, but copies into the Size buffer created above.
                            if (dbCharBytes.Length <= bytes.Length)
                                dbCharBytes.CopyTo(bytes, 0);
                            else
                                Array.Copy(dbCharBytes, bytes, bytes.Length);
                            if (bytes.Length > 1)
                                bytes[bytes.Length - 1] = 0; // end of string
                            if (bytes.Length > 2 && parameter[i].DBParameterTypeID >= (int)ColumnType.Text_WStr)
                                bytes[bytes.Length - 2] = 0; // end of string
                        }
                        valueType = ParameterValueInfo.ValueType.e_StringValue;
                        break;
                    case MySqlDbType.Blob:              /*  Binary data --> copied as is */
                    case MySqlDbType.Binary:
                    case MySqlDbType.VarBinary:
                        if (ParaList[i].Value.GetType() != typeof(System.DBNull)) {
                            // Binary values are copied into the Size buffer, zero-padded or cut,
                            // without a terminator.
                            byte[] dbCharBytes = (byte[])ParaList[i].Value;
                            if (dbCharBytes.Length <= bytes.Length)
                                dbCharBytes.CopyTo(bytes, 0);
                            else
                                Array.Copy(dbCharBytes, bytes, bytes.Length);
                        }
                        valueType = ParameterValueInfo.ValueType.e_ByteStreamValue;
                        break;
                    }
                    paraValueList.Add(new ParameterValueInfo(bytes, valueType));
                }

                #endregion

                #region "other" handling

                else {                                                                                      // Neither 'input' nor 'output' parameter --> empty buffer of the parameter size
                    paraValueList.Add(new ParameterValueInfo(new byte[ParaList[i].Size], ParameterValueInfo.ValueType.e_ByteStreamValue));
                }
                #endregion
            }
        }
        /// <summary>
        /// Maps a .NET type name, compared in lower case, to the MySqlDbType stored as DriverType.
        /// Byte and SByte both map to the signed Byte type, Boolean maps to Bit and TimeSpan to
        /// Time. Any unlisted name falls back to VarBinary.
        /// </summary>
        private MySqlDbType TypeToMySqlDbType(string TypeString) {
            switch (TypeString.ToLower()) {
            case "int64": return MySqlDbType.Int64;
            case "sbyte":
            case "byte": return MySqlDbType.Byte;
            case "boolean": return MySqlDbType.Bit;
            case "int16": return MySqlDbType.Int16;
            case "int32": return MySqlDbType.Int32;
            case "uint64": return MySqlDbType.UInt64;
            case "uint32": return MySqlDbType.UInt32;
            case "single": return MySqlDbType.Float;
            case "double": return MySqlDbType.Double;
            case "decimal": return MySqlDbType.Decimal;
            case "datetime": return MySqlDbType.DateTime;
            case "timespan": return MySqlDbType.Time;
            case "string": return MySqlDbType.String;
            case "byte[]": return MySqlDbType.VarBinary;            // Work around known issue --> Latin1/UTF8 issue... -->Take "VarBinary" (see CreateCmdParameter_DB_CHARSET)!!!
            }
            // Default:
            return MySqlDbType.VarBinary;                           // Work around known issue --> Latin1/UTF8 issue... -->Take "VarBinary" (see CreateCmdParameter_DB_CHARSET)!!!
        }
        /// <summary>
        /// Maps a .NET type name, compared in lower case, to the shared ColumnType code. Signed and
        /// unsigned integers of the same width share a code, and Single, Double and Decimal all map
        /// to Float. String maps to NText, while TimeSpan, Byte[] and unlisted names map to
        /// VarBinary.
        /// </summary>
        private ColumnType TypeToColumnType(string type) {
            switch (type.ToLower()) {
            case "uint64":
            case "int64": return ColumnType.BigInt;
            case "uint32":
            case "int32": return ColumnType.Integer;
            case "int16": return ColumnType.SmallInt;
            case "sbyte":
            case "byte": return ColumnType.TinyInt;
            case "boolean": return ColumnType.Bit;
            case "single": return ColumnType.Float;
            case "double":
            case "decimal": return ColumnType.Float;
            case "datetime": return ColumnType.DateTime;
            case "timespan": return ColumnType.VarBinary;           // Work around known issue --> Store as binary... -->Take "VarBinary" (see CreateCmdParameter_DB_CHARSET)!!!
            case "string": return ColumnType.NText;
            case "byte[]": return ColumnType.VarBinary;             // Work around known issue --> Latin1/UTF8 issue... -->Take "VarBinary" (see CreateCmdParameter_DB_CHARSET)!!!
            }
            // Default:
            return ColumnType.VarBinary;                           // Work around known issue --> Latin1/UTF8 issue... -->Take "VarBinary" (see CreateCmdParameter_DB_CHARSET)!!!
        }
        /// <summary>
        /// The connector itself is the sender, and the event is skipped when no handler is
        /// attached.
        /// </summary>
        private void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo) {
            if (DBTypeExtensionStatus != null) {
                DBTypeExtensionStatus.Invoke(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
            }
        }
        #endregion

        #region Command methods

        /// <summary>
        /// Setting Settings also resets the connection string builder's entries from the new value.
        /// The getter returns whatever was last set, which is null before any set.
        /// </summary>
        public DBTypeSettings Settings {
            get { return _Settings; }
            set {
                _Settings = value;
                connStrBuilder.ResetEntries(_Settings);
            }
        }
        /// <summary>
        /// Writes one row from parallel lists of column names and values. Columns missing from the
        /// schema or marked read-only are skipped; the rest become positional ? parameters typed by
        /// the schema's column type and length. In Update mode, a column called Name in any letter
        /// case becomes the condition `Name` like ?, and its parameter is appended last to follow
        /// the SET values. If the update affects no row, the call repeats in Append mode with the
        /// same schema.
        /// </summary>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema? schema) {
            try {
                if (schema == null)
                    schema = GetTableSchema(tableName);

                int i;
                string whereCondition = String.Empty;
                SQLCommandParameter? wherePara = null;
                List<String> cmdColumnList = new List<string>();
                List<String> cmdValueList = new List<string>();
                List<SQLCommandParameter> paraList = new List<SQLCommandParameter>();
                for (i = 0; i < columnList.Count; i++) {
                    // The lookup compares names case-sensitively, so a column name that differs
                    // only in letter case is skipped. The loop index also keeps valueList aligned
                    // with columnList.
                    DataSchemaItem? schemaItem = schema.Find(s => s.ColumnName == columnList[i]);
                    if (schemaItem != null && !schemaItem.IsReadOnly) {
                        if (writeMode == WriteMode.Update) {
                            if (String.Compare(schemaItem.ColumnName, "Name", true) == 0) {
                                whereCondition = "`Name` like ?";
                                wherePara = new SQLCommandParameter("?", (int)schemaItem.TcDBSrvColumnType, valueList[i], (int)schemaItem.Length);
                            }
                            else {
                                cmdColumnList.Add(columnList[i]);
                                paraList.Add(new SQLCommandParameter("?", (int)schemaItem.TcDBSrvColumnType, valueList[i], (int)schemaItem.Length));
                            }
                        }
                        else {
                            cmdColumnList.Add(columnList[i]);
                            paraList.Add(new SQLCommandParameter("?", (int)schemaItem.TcDBSrvColumnType, valueList[i], (int)schemaItem.Length));
                        }
                        cmdValueList.Add("?");
                    }
                }
                if (wherePara != null)
                    paraList.Add(wherePara);
                ICommand cmd;
                if (writeMode == WriteMode.Update)
                    cmd = commandBuilder.CreateCommand_UPDATE("", tableName, cmdColumnList.ToArray(), cmdValueList.ToArray(), whereCondition);
                else
                    cmd = commandBuilder.CreateCommand_INSERT("", tableName, cmdColumnList.ToArray(), cmdValueList.ToArray());
                ExecuteQuery(cmd.CommandString, paraList, false, out _, out _, out uint rowCount);
                // Update inserts the row when no row has its name (WriteMode.Update of the contract).
                if (writeMode == WriteMode.Update && rowCount == 0)
                    FB_PLCDBWrite(tableName, WriteMode.Append, columnList, valueList, schema);
            }
            catch (DBTypeException) {
                throw;                                              // inherent from DBTypeException --> throw "as is"
            }
        }
        /// <summary>
        /// Builds a SELECT for the listed columns with the given filter and ordering, and returns
        /// the whole result in memory.
        /// </summary>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount) {
            rowCount = 0;
            try {
                ICommand cmd = commandBuilder.CreateCommand_SELECT("", tableName, columnList.ToArray(), filter, orderBy, orderType);
                ExecuteQuery(cmd.CommandString, null, out schema, out data, out rowCount);
            }
            catch (DBTypeException) {
                throw;                                              // inherent from DBTypeException --> throw "as is"
            }
        }
        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList) {
            CreateTable(tableName, nameSpace, paraList);
        }
        public void FB_PLCDBCreate_Database(string connectionString, string databaseName) {
            CreateDatabase(connectionString, databaseName);
        }
        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount) {

            int index = 1;
            List<SQLCommandParameter> cmdPara = new List<SQLCommandParameter>();

            foreach (PLCDBCmdParameterItem para in paraList) {

                // The tripled braces in the interpolated string produce the literal text {name}.
                if (sExpression.Contains($"{{{para.ParameterName}}}")) {

                    SQLCommandParameter? newPara = null;
                    string ParameterName = $"@p{index.ToString()}";
                    switch (para.ParameterType) {
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.Bit, para.ParameterValue, 1);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.TinyInt, para.ParameterValue, 1);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.TinyInt, para.ParameterValue, 1);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.DateTime, para.ParameterValue, 4);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.SmallInt, para.ParameterValue, 2);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.Integer, para.ParameterValue, 4);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.BigInt, para.ParameterValue, 8);
                        break;
                    // Unsigned integers share the signed code of the same width, and the value is
                    // passed on as given.
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.SmallInt, para.ParameterValue, 2);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.Integer, para.ParameterValue, 4);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.BigInt, para.ParameterValue, 8);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Money:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.Money, para.ParameterValue, 8);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.Float, para.ParameterValue, 8);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.Float, para.ParameterValue, 4);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.NText, para.ParameterValue, (int)para.ParameterSize);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                        // WString uses the Text_WStr code, which the rest of this class treats as
                        // a wide UTF-16 type.
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.Text_WStr, para.ParameterValue, (int)para.ParameterSize);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
                        newPara = new SQLCommandParameter(ParameterName, (int)ColumnType.Binary, para.ParameterValue, (int)para.ParameterSize);
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.NULL:
                        break;
                    }
                    if (newPara != null) {
                        if (para.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.String || para.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.WString) {
                            if (sExpression.Contains($"'{{{para.ParameterName}}}'"))
                                sExpression = sExpression.Replace($"'{{{para.ParameterName}}}'", newPara.Name);     // Replace single quoted parameter expressions (text containing single quotes would break the command expression otherwise)
                            else
                                sExpression = sExpression.Replace($"{{{para.ParameterName}}}", newPara.Name);  // Just try to replace anything else...
                        }
                        else
                            sExpression = sExpression.Replace($"{{{para.ParameterName}}}", newPara.Name);

                        cmdPara.Add(newPara);
                        index++;
                    }
                }
            }
            // The rewritten text always runs through the data-returning ExecuteQuery overload.
            ExecuteQuery(sExpression, cmdPara, out schema, out data, out rowCount);
        }
        /// <summary>
        /// True only while a connection object exists and reports Open.
        /// </summary>
        public bool ConnectionOpen => (State == System.Data.ConnectionState.Open);
        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout) {
            Connect(connectionString, CommandTimeout);
        }
        public void FB_SQLConnection_Close() {
            Disconnect();
        }
        public void FB_SQLCommand(string sqlCmd) {
            ExecuteQuery(sqlCmd, null);
        }
        public void FB_SQLCommand(string sqlCmd, out DataSchema schema, out List<object[]> data, out uint rowCount) {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }
        /// <summary>
        /// dbNullAllowed is passed through; with false, a DBNull output value makes
        /// getParameterValues throw.
        /// </summary>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList) {
            ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out _, out _, out _);
        }
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount) {
            ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        #endregion

        #region Yet to come - not implemented
        /// <summary>
        /// Both NoSQL overloads throw NotSupportedException as soon as they are called.
        /// </summary>
        public void FB_NoSQLExecuteQuery(byte[] byteStream) {
            throw new NotSupportedException();
        }
        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount) {
            throw new NotSupportedException();
        }
        #endregion

        #region Internals
        /// <summary>
        /// Deletes rows whose Timestamp column is older than now minus timespan. For example, at
        /// 12:00 with a one-hour span, every row stamped before 11:00 is removed.
        /// Helper_TimestampMode 1 compares against UTC and any other value against local time, so
        /// it has to match the clock used when the rows were written.
        /// </summary>
        public void RingBuffer_Time(string tableName, TimeSpan timespan) {
            try {
                var endTimespan = DateTime.Now.Subtract(timespan);
                if (Settings.GetSetting<int>("Helper_TimestampMode") == 1) {
                    endTimespan = DateTime.UtcNow.Subtract(timespan);
                }
                using (MySqlCommand dbcmd = Conn!.CreateCommand()) {

                    dbcmd.CommandTimeout = CommandTimeout;
                    // The cutoff is bound as a DateTime parameter instead of being written into
                    // the statement text.
                    dbcmd.CommandText = commandBuilder.CreateCommand_DELETE("", tableName, "Timestamp < ?").CommandString;
                    dbcmd.Parameters.Clear();
                    dbcmd.Parameters.Add("?", MySqlDbType.DateTime).Value = endTimespan;
                    dbcmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException mex) {
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        /// <summary>
        /// Deletes the lowest IDs so that about ringBuffPara rows remain. The excess is COUNT(*)
        /// minus ringBuffPara, and the cutoff is MIN(ID) plus that excess. For example, 150 rows, a
        /// limit of 100 and a lowest ID of 11 give an excess of 50 and the condition ID &lt; 61,
        /// which removes 50 rows when IDs are contiguous. With fewer rows than the limit, the
        /// excess is negative, the cutoff lies below the lowest ID and nothing is removed.
        /// </summary>
        public void RingBuffer_Count(string tableName, uint ringBuffPara) {
            try {
                int samples = 0;
                int minIndex = 0;
                using (MySqlCommand dbcmd = Conn!.CreateCommand()) {

                    dbcmd.CommandTimeout = CommandTimeout;
                    dbcmd.CommandText = $"SELECT COUNT(*) FROM `{tableName?.Replace("`", "``")}`";
                    using (MySqlDataReader dr = dbcmd.ExecuteReader()) {
                        dr.Read();
                        var dbVal = dr.GetValue(0);
                        // The aggregate can arrive boxed as any of several numeric types, so each
                        // one is unboxed explicitly. A type not listed leaves samples at 0.
                        switch (dbVal.GetType().Name) {
                        case "Int32": samples = (Int32)dbVal - (int)ringBuffPara; break;
                        case "Int64": samples = (int)(Int64)dbVal - (int)ringBuffPara; break;
                        case "Decimal": samples = (int)(Decimal)dbVal - (int)ringBuffPara; break;
                        case "UInt32": samples = (int)((UInt32)dbVal - ringBuffPara); break;
                        case "UInt64": samples = (int)(UInt64)dbVal - (int)ringBuffPara; break;
                        case "Double": samples = (int)(double)dbVal - (int)ringBuffPara; break;
                        }
                    }
                    dbcmd.CommandText = $"SELECT MIN(ID) FROM `{tableName?.Replace("`", "``")}`";
                    using (MySqlDataReader dr = dbcmd.ExecuteReader()) {
                        dr.Read();
                        var dbVal = dr.GetValue(0);
                        // MIN over an empty table is DBNull, which matches no case and leaves
                        // minIndex at 0.
                        switch (dbVal.GetType().Name) {
                        case "Int32": minIndex = (Int32)dbVal; break;
                        case "Int64": minIndex = (int)(Int64)dbVal; break;
                        case "Decimal": minIndex = (int)(Decimal)dbVal; break;
                        case "UInt32": minIndex = (int)(UInt32)dbVal; break;
                        case "UInt64": minIndex = (int)(UInt64)dbVal; break;
                        case "Double": minIndex = (int)(double)dbVal; break;
                        }
                    }

                    // The cutoff written into the condition text is an int computed here, not text
                    // from the caller.
                    dbcmd.CommandText = commandBuilder.CreateCommand_DELETE("", tableName, $"ID < {minIndex + samples}").CommandString;
                    dbcmd.Parameters.Clear();
                    dbcmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException mex) {
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        /// <summary>
        /// Finds the String columns of a schema that have a base table name and asks the server,
        /// through GetColumnEncodings on the connection's current database, which character set
        /// each column uses. GetColumnEncodings returns at once when no such column was found.
        /// </summary>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength) {
            List<KeyValuePair<string, string>>? stringColumnList = null;
            if (schema != null) {
                for (int i = 0; i < schema.Count; i++) {
                    if (schema[i].TypeName == "String") {
                        if (stringColumnList == null)
                            stringColumnList = new List<KeyValuePair<string, string>>();
                        // Columns without a base table name cannot be looked up in
                        // information_schema, so they stay String.
                        if (schema[i].TableName != string.Empty)
                            stringColumnList.Add(new KeyValuePair<string, string>(schema[i].TableName, schema[i].ColumnName));
                    }
                }
                GetColumnEncodings(Conn!.Database, withSizeCheck, MaxStringLength, stringColumnList, schema);
            }
        }
        private void GetColumnEncodings(string database, bool withSizeCheck, int MaxStringLength, List<KeyValuePair<string, string>>? stringColumnList, DataSchema schema) {
            if (stringColumnList == null || stringColumnList.Count == 0 || schema == null)
                return; // Nothing to do...
            try {
                // Build select command
                using (MySqlCommand dbcmd = Conn!.CreateCommand()) {                    

                    // The database name is bound as the @schema parameter, so it travels as data
                    // rather than as SQL text.
                    dbcmd.CommandText = "SELECT character_set_name, TABLE_NAME, COLUMN_NAME FROM information_schema.`COLUMNS` WHERE table_schema = @schema AND (";
                    dbcmd.Parameters.AddWithValue("@schema", database);
                    int paraIndex = 0;
                    foreach (KeyValuePair<string, string> stringColumn in stringColumnList) {
                        dbcmd.CommandText += $"(TABLE_NAME = @table{paraIndex} AND COLUMN_NAME = @column{paraIndex}) OR";
                        dbcmd.Parameters.AddWithValue($"@table{paraIndex}", stringColumn.Key);
                        dbcmd.Parameters.AddWithValue($"@column{paraIndex}", stringColumn.Value);
                        paraIndex++;
                    }
                    // Each clause ends in " OR", so the last one is cut off before the closing
                    // parenthesis is added. The list is known to be non-empty here.
                    dbcmd.CommandText = dbcmd.CommandText.Remove(dbcmd.CommandText.LastIndexOf(" OR"), 3);
                    dbcmd.CommandText += ");";

                    using (MySqlDataReader dr = dbcmd.ExecuteReader(CommandBehavior.KeyInfo)) {
                        while (dr.Read()) {
                            // Each result row is matched to the String column of the schema with
                            // the same table and column name.
                            string tableName = dr.GetString("TABLE_NAME"), columnName = dr.GetString("COLUMN_NAME");
                            // Table and column names are compared ignoring letter case. When
                            // several schema entries share the same table and column, only the
                            // first one is updated.
                            int j = schema.FindIndex(c => c.TypeName == "String" && string.Equals(c.TableName, tableName, StringComparison.OrdinalIgnoreCase) && string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
                            if (dr.HasRows && j >= 0) {
                                string? colCharSet = dr.GetString("character_set_name");
                                // Lookup keys are exact, case-sensitive names. Character sets not
                                // in MySqlEncodingDict leave the column unchanged, and so does
                                // utf8, which is present but acted on by neither branch.
                                if (MySqlEncodingDict.TryGetValue(colCharSet, out var colEncoding)) {
                                    if (colEncoding == System.Text.Encoding.Unicode) {
                                        schema[j].TypeName = "WString";
                                        // For example, with MaxStringLength 255, a UTF-16 column
                                        // of Length 80 becomes 81, while one already at 255 stays
                                        // 255.
                                        if (withSizeCheck)
                                            if (schema[j].Length < MaxStringLength)
                                                schema[j].Length++; // TRICK - TC bug --> Strings on TwinCAT are "1 byte longer" than the MySQL string!
                                    }
                                    // Unlike the UTF-16 case, this increase is not capped by
                                    // MaxStringLength; a UTF-32 column of Length 80 becomes 83.
                                    if (colEncoding == System.Text.Encoding.UTF32) {
                                        if (withSizeCheck)
                                            schema[j].Length += 3; // TRICK - TC bug --> Strings on TwinCAT are "4 times longer" than the MySQL string! - For UTF32 encoding
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (MySqlException mex) {
                throw new DBTypeException(mex.Number, "mySql", mex.Message, mex);
            }
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// Releases the connection, the last notification cancellation source, the connection
        /// string builder and the settings, then drops the cached class names so the next
        /// ClassNames read rebuilds them.
        /// </summary>
        public void Dispose() {
            Conn?.Dispose();
            NotificationCts?.Dispose();
            ((IDisposable)ConnectionStringBuilder)?.Dispose();
            Settings.Dispose();
            _ClassNames = null;
        }
        #endregion

        #region Members

        /// <summary>
        /// Simple names of the connector, connection string builder and command builder classes.
        /// The constructor fills this dictionary, and ClassNames wraps it.
        /// </summary>
        protected Dictionary<ClassType, string> _classDict = new();
        private ClassDictionary? _ClassNames;
        /// <summary>
        /// Supplies the SQL statements and the DBTypes and ColumnTypes tables that translate type
        /// IDs. It is created once, in the constructor.
        /// </summary>
        private SQLCommandBuilder_MySql commandBuilder;
        public override string ToString() { return this.Name; }
        private DBTypeSettings? _Settings;

        /// <summary>
        /// Maps information_schema character set names to encodings for GetColumnEncodings. Both
        /// utf16 and ucs2 map to UTF-16, and that encoding is what marks a column as WString.
        /// </summary>
        private Dictionary<string, Encoding> MySqlEncodingDict = new Dictionary<string, Encoding>
        {
            { "utf8", Encoding.UTF8 },
            { "utf16", Encoding.Unicode },
            { "utf32", Encoding.UTF32 },
            { "ucs2", Encoding.Unicode },
        };
        #endregion

        #region Construction / Destruction
        /// <summary>
        /// Creates both builders before any other member can use them, and records the simple name
        /// of each participating class.
        /// </summary>
        public DBType_MySql() {
            connStrBuilder = new ConnectionStringBuilder_MySql();
            commandBuilder = new SQLCommandBuilder_MySql();

            // GetType().Name gives the runtime type, so a subclass registers its own name as the
            // connector.
            _classDict.Add(ClassType.Connector, this.GetType().Name);
            _classDict.Add(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_MySql).Name);
            _classDict.Add(ClassType.CommandBuilder, typeof(SQLCommandBuilder_MySql).Name);

            // See how it works: Bit 31 = 0 --> other DB! | Byte3 = 0 --> client/embedded | Byte2 = 0/1 SQL/NoSQL | Byte1 = 0/1 Server/NOT | Byte0 = 1 - yes this connextor has server!
            _InterfaceType = (DBType_Interface)0x10000001;
        }
        #endregion
    }
}
