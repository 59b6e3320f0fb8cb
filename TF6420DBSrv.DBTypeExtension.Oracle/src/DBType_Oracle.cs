/*
 * Connects the host's database interfaces to Oracle through the Oracle managed data access client.
 * One OracleConnection held in Conn serves every call, so Connect must succeed before any query,
 * schema, procedure or ring-buffer method runs, because those call Conn.CreateCommand or pass Conn
 * directly. Plain SQL and the FB_ entry points flow into the private ExecuteQuery worker, and
 * stored procedures flow into the private ExecuteStoredProcedure worker; both turn readers into a
 * DataSchema plus object[] rows through getDataValues and getTableSchema.
 * SQLCommandBuilder_Oracle, created once in the constructor, supplies generated SQL and the
 * DBTypes and ColumnTypes tables that turn numeric type IDs into Oracle types. Every catch of
 * OracleException rewraps it as DBTypeException, and streamed queries share NotificationCts with
 * ExecuteQuery_NotificationStop so that a separate call can end the read loop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.Oracle
{
    /// <summary>
    /// One object serves all three interfaces, so connection state, settings and builders are
    /// shared by the generic IDBConnector calls and the FB_ calls. InterfaceType tells the host
    /// which two of these interfaces it may use.
    /// </summary>
    public class DBType_Oracle : IDBType, IDBConnector, ITcDBSrvConnector
    {
        /// <summary>
        /// The class names registered here identify this extension's builder types to the host by
        /// type name.
        /// </summary>
        public DBType_Oracle()
        {
            // Both builders are created once per instance and kept for its lifetime.
            // connStrBuilder is exposed through ConnectionStringBuilder and reset whenever
            // Settings is assigned, and commandBuilder is used by every method that maps type IDs
            // or generates SQL.
            connStrBuilder = new ConnectionStringBuilder_Oracle();
            commandBuilder = new SQLCommandBuilder_Oracle();

            // GetType().Name yields the runtime type name, so an instance of a derived class would
            // register that class name as the connector rather than DBType_Oracle.
            ClassNames = new ClassDictionary(new KeyValuePair<ClassType, string>[] { new KeyValuePair<ClassType, string>(ClassType.Connector, GetType().Name),
                                                                                     new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_Oracle).Name),
                                                                                     new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_Oracle).Name)});
        }
        public int DBTypeID
        {
            // This fixed ID identifies this database type to the host. Changing it breaks existing
            // configurations that refer to it.
            get { return 19; }
        }
        public string Name
        {
            // ToString returns this same text, so the display name and the log name of the
            // extension stay identical.
            get { return "Oracle ODP"; }
        }
        public string Description
        {
            get { return "TF6420 Database Server Connector (\"Oracle ODP\")"; }
        }
        public bool CESupported
        {
            get { return false; }
        }
        public ClassDictionary ClassNames { get; private set; }
        public DBType_Interface InterfaceType
        {
            // The two flags are combined with a bitwise OR, so the host can test each interface
            // separately against the returned value.
            get { return DBType_Interface.IDBConnector | DBType_Interface.ITcDBSrvConnector; }
        }
        /// <summary>
        /// This event is raised only through OnDBTypeExtensionStatus, which passes this instance as
        /// the sender and does nothing when no handler is attached.
        /// </summary>
        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        /// <summary>
        /// This is replaced with a fresh source at the start of every streamed query.
        /// ExecuteQuery_NotificationStop cancels whichever source is current, and Dispose disposes
        /// the last one created.
        /// </summary>
        private CancellationTokenSource NotificationCts;
        /// <summary>
        /// This is the single connection behind every database call in this class. It is null
        /// before the first Connect, after Disconnect and after any failed Connect, and the query
        /// methods have no check of their own for that state.
        /// </summary>
        private OracleConnection Conn;
        /// <summary>
        /// This builder is the object handed out through ConnectionStringBuilder, and assigning
        /// Settings reloads its entries.
        /// </summary>
        private ConnectionStringBuilder_Oracle connStrBuilder;
        /// <summary>
        /// Its DBTypes table is indexed with the numeric type IDs carried by parameters, and its
        /// ColumnTypes table is indexed the same way in CreateTable. An ID outside either table
        /// throws IndexOutOfRangeException, which is not wrapped as DBTypeException.
        /// </summary>
        private SQLCommandBuilder_Oracle commandBuilder;

        #region IDBConnector
        public IConnectionStringBuilder ConnectionStringBuilder
        {
            get { return connStrBuilder; }
        }
        /// <summary>
        /// Reuses the existing connection unless it is missing or broken, so repeated calls with a
        /// new connection string keep the old one. On any failure the connection is disposed and
        /// set to null, so the next call starts fresh.
        /// </summary>
        public void Connect(string connectionString, int cmdTimeout)
        {
            try
            {
                if (Conn == null || Conn.State == ConnectionState.Broken)
                {
                    // dispose old connection object
                    DisposeConnection();

                    Conn = new OracleConnection(connectionString);
                }

                // The timeout is stored before the open attempt, so it is updated even when
                // opening then fails. ExecuteQuery, ExecuteStoredProcedure, GetSPTableSchema, the
                // streamed query and the ring-buffer helpers copy it onto their commands;
                // GetCommandSchema does not, so its commands keep the provider default.
                CommandTimeout = cmdTimeout;

                // A reused connection that is Closed rather than Broken is reopened here with its
                // original connection string. One that is already Open is left as it is, so
                // calling Connect twice does no harm.
                if (Conn.State != ConnectionState.Open)
                {
                    // open database connection
                    Conn.Open();
                }
            }
            catch (OracleException dbException)
            {
                DisposeConnection();
                // The first entry of the provider's error collection supplies the secondary code.
                // The same pattern is used in every catch block of this class.
                throw new DBTypeException(dbException.Number, dbException.Errors[0].Number.ToString(), dbException.Message, dbException);
            }
            catch
            {
                // Non-Oracle exceptions, for example from a malformed connection string, also drop
                // the connection but are rethrown unchanged rather than wrapped.
                DisposeConnection();
                throw;
            }
        }
        public void Disconnect()
        {
            // This goes through the same helper as the failure path of Connect, so Disconnect
            // never throws and may be called when no connection exists.
            DisposeConnection();
        }
        public ConnectionState State
        {
            // With no connection this reports Broken rather than Closed, which makes Connect build
            // a new connection object.
            get { return (Conn != null) ? Conn.State : ConnectionState.Broken; }
        }
        /// <summary>
        /// The value is passed straight to OracleCommand.CommandTimeout, which counts in seconds,
        /// and only Connect sets it.
        /// </summary>
        public int CommandTimeout { get; private set; }
        #endregion

        #region DBType-Specific Methods
        
        #region IDBType
        #region 

        public DataSchema GetTableSchema(string tableName)
        {
            // The checked name is placed between double quotes, which makes Oracle treat it as
            // case-sensitive. Example: "orders" matches only a table created in lower case, and
            // "Scott.Orders" becomes "Scott"."Orders".
            string tableName_Checked = TableNameCheck(tableName);

            // ROWNUM <= 1 limits the query to one row, because only the reader's column layout is
            // used.
            return GetCommandSchema(string.Format("SELECT * FROM \"{0}\" WHERE ROWNUM <= 1", tableName_Checked));
        }
        /// <summary>
        /// The mode argument is ignored, and every mode yields the same one-row probe.
        /// </summary>
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            return GetTableSchema(tableName);
        }
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            DataSchema schema;

            try
            {
                // The statement is really executed, not just described, so the caller's SQL must
                // be a query that returns a result set for the schema to contain columns.
                using (OracleCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = sqlCmd;

                    // KeyInfo asks the provider for key and base-column details, which fill the
                    // schema table read by getTableSchema.
                    using (OracleDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        // The status event fires after ExecuteReader succeeds but before the
                        // schema is read, so it reports that the query ran, not that the schema
                        // was built.
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

                        schema = getTableSchema(dr);
                    }
                }
            }
            catch (OracleException dbException)
            {
                // Only OracleException produces the failure status event. Other exceptions leave
                // this method without any event and without being wrapped.
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);

                throw new DBTypeException(dbException.Number, dbException.Errors[0].Number.ToString(), dbException.Message, dbException);
            }

            return schema;
        }
        /// <summary>
        /// Executes the procedure only to read the layout of its first result set. Parameters are
        /// bound as in ExecuteStoredProcedure, but without array binding.
        /// </summary>
        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            DataSchema schema;

            try
            {
                using (OracleCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = procedureName;

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = CommandTimeout;

                    cmd.Parameters.Clear();
                    // The loop index p is used both for paraList and for cmd.Parameters. This
                    // works only because exactly one command parameter is added per list entry.
                    for (int p = 0; p < paraList.Count; p++)
                    {
                        if (paraList[p].Type != SQLStoredProcedureParameter.ParameterType.OracleCursor)
                        {
                            // The third argument sets the parameter size from ParameterValueSize.
                            // The OracleDbType comes from DBTypes indexed with DBParameterTypeID,
                            // so that ID must lie within the table.
                            cmd.Parameters.Add(paraList[p].ParameterName, commandBuilder.DBTypes[paraList[p].DBParameterTypeID], paraList[p].ParameterValueSize);

                            switch (paraList[p].Type)
                            {
                                case SQLStoredProcedureParameter.ParameterType.Input:
                                    {
                                        cmd.Parameters[p].Direction = ParameterDirection.Input;
                                    }
                                    break;
                                case SQLStoredProcedureParameter.ParameterType.Output:
                                    {
                                        cmd.Parameters[p].Direction = ParameterDirection.Output;
                                    }
                                    break;
                                case SQLStoredProcedureParameter.ParameterType.InputOutput:
                                    {
                                        cmd.Parameters[p].Direction = ParameterDirection.InputOutput;
                                    }
                                    break;
                                case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                                    {
                                        cmd.Parameters[p].Direction = ParameterDirection.ReturnValue;
                                    }
                                    break;
                            }
                            // Return-value parameters still receive the caller's value here,
                            // unlike in ExecuteStoredProcedure.
                            if (cmd.Parameters[p].Direction != ParameterDirection.Output)
                            {
                                cmd.Parameters[p].Value = paraList[p].objParameterValue;
                            }
                        }
                        else
                        {
                            // A cursor entry is bound as an output RefCursor with no value and no
                            // size. The reader opened below is the only thing read afterwards, so
                            // no output parameter values are collected by this method.
                            cmd.Parameters.Add(paraList[p].ParameterName, OracleDbType.RefCursor, ParameterDirection.Output);
                        }
                    }

                    // KeyInfo is used here as in GetCommandSchema, so the schema table contains
                    // the same key and base-column details for a procedure result.
                    using (OracleDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        schema = getTableSchema(dr);
                    }
                }
            }
            catch (OracleException dbException)
            {
                // Unlike GetCommandSchema, this path raises no DBTypeExtensionStatus event on
                // failure; the exception is only rewrapped.
                throw new DBTypeException(dbException.Number, dbException.Errors[0].Number.ToString(), dbException.Message, dbException);
            }

            return schema;
        }

        #endregion
        #region

        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            // These locals exist only to satisfy the worker's ref parameters. With withReturnData
            // false the worker runs ExecuteNonQuery, and the three values stay at null, null and
            // 0.
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;

            ExecuteQuery(sqlCmd, paraList, false, ref schema, ref data, ref rowCount);
        }

        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // The out parameters are assigned here because C# requires it before passing them by
            // ref. The worker overwrites all three through getDataValues when the reader runs.
            schema = null;
            data = null;
            rowCount = 0;

            ExecuteQuery(sqlCmd, paraList, true, ref schema, ref data, ref rowCount);
        }

        /// <summary>
        /// Both public ExecuteQuery overloads end here. A null paraList means the SQL runs with no
        /// bind parameters, which is how FB_SQLCommand, FB_PLCDBRead and CreateTable call it.
        /// </summary>
        private void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, ref DataSchema schema, ref List<object[]> data, ref uint rowCount)
        {
            try
            {
                using (OracleCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.CommandText = sqlCmd;

                    if (paraList != null)
                    {
                        foreach (var para in paraList)
                        {
                            // A length of 0 means the parameter is added without an explicit size,
                            // so the provider infers it from the value.
                            if (para.ValueLength != 0)
                            {
                                // TypeID is a ColumnType value here: FB_PLCDBWrite passes its
                                // schema's TcDBSrvColumnType cast to int, and FB_PLCDBCmd passes
                                // ColumnType members. DBTypes therefore has to be ordered by
                                // ColumnType number. The value is assigned to the parameter object
                                // that Add returns.
                                cmd.Parameters.Add(para.Name, commandBuilder.DBTypes[para.TypeID], para.ValueLength).Value = para.Value;
                            }
                            else
                            {
                                // Without a size argument the provider works out the size from the
                                // assigned value, which suits numbers and dates whose size is
                                // fixed.
                                cmd.Parameters.Add(para.Name, commandBuilder.DBTypes[para.TypeID]).Value = para.Value;
                            }
                        }
                    }

                    // Choosing ExecuteReader only when data is wanted means a statement such as
                    // INSERT or DELETE run through the first overload never opens a reader.
                    if (withReturnData)
                    {
                        using (OracleDataReader dr = cmd.ExecuteReader())
                        {
                            // The reader is fully consumed inside getDataValues before the using
                            // block disposes it, so every row is already in data when this
                            // returns.
                            getDataValues(dr, out schema, out data, out rowCount);
                        }
                    }
                    else
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // The success status is raised only after the rows have been read or the
                    // statement has finished, so a failure while reading rows produces the failure
                    // status instead.
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                }
            }
            catch (OracleException dbException)
            {
                // The failed SQL text is passed as additional information, so a handler can log
                // the statement that failed before the exception reaches the caller.
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);

                throw new DBTypeException(dbException.Number, dbException.Errors[0].Number.ToString(), dbException.Message, dbException);
            }
        }

        /// <summary>
        /// Data notifications carry a start stamp, the schema and a batch of rows. The notification
        /// object supplied by the caller is used as the sender.
        /// </summary>
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        /// <summary>
        /// Status notifications carry the running row count and the cancel, done and error flags,
        /// with the caller's notification object as the sender.
        /// </summary>
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;
        /// <summary>
        /// Streams a query result in batches of sampleCount rows through QueryDataNotification.
        /// Each batch is stamped with a start time in FILETIME units (100 ns). The call blocks
        /// until the reader is exhausted or ExecuteQuery_NotificationStop is called.
        /// </summary>
        public void ExecuteQuery_Notification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            try
            {
                // The stamp starts at 0 and is set to the current time once the reader is open, so
                // the time spent executing the query is not part of the first stamp.
                long startTicks = 0;

                // A new token source is created on every call. A stop request therefore affects
                // only the query that is running now, and the previous source is dropped.
                NotificationCts = new CancellationTokenSource();
                using (OracleCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = sqlCmd;
                    cmd.CommandTimeout = CommandTimeout;

                    using (OracleDataReader dr = cmd.ExecuteReader())
                    {
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

                        // The schema is read once, before any row, and the same DataSchema
                        // instance is passed with every data notification of this query.
                        DataSchema schema = getTableSchema(dr);

                        // One list is reused for the whole stream. It is cleared after each batch
                        // notification and filled again by the following rows.
                        List<object[]> resultList = new List<object[]>();
                        // ToFileTime gives 100 ns ticks since 1601 UTC. The same unit is used when
                        // the stamp is advanced below.
                        startTicks = DateTime.Now.ToFileTime();
                        uint sampleCnt = 0;
                        uint notificationCnt = 0;

                        // Send first status notification (to get a start point for the samplecount)
                        OnExecuteQueryStatusNotification(statusNotification, sampleCnt, false, false, false);

                        while (dr.Read())
                        {
                            // A new array is allocated for each row, so rows already added to the
                            // batch are not overwritten by the next GetValues call.
                            object[] values = new object[dr.FieldCount];

                            dr.GetValues(values);
                            resultList.Add(values);
                            sampleCnt++;

                            // Equality is only reached when sampleCount is at least 1. With
                            // sampleCount 0 no batch is sent inside the loop, and all rows go out
                            // in the final notification.
                            if (sampleCount == resultList.Count)
                            {
                                // The status notification goes out before the data notification
                                // for the same batch, and its count is cumulative. Example: with
                                // sampleCount 10 and 25 rows, status notifications report 0, 10,
                                // 20 and finally 25.
                                OnExecuteQueryStatusNotification(statusNotification, sampleCnt, false, false, false);
                                OnExecuteQueryNotification(dataNotification, startTicks, schema, resultList);

                                notificationCnt++;
                                // Each batch moves the stamp on by rows × cycle time. cycleTime_ms
                                // × 10000 converts milliseconds to 100 ns ticks. Example: 10 rows
                                // at 100 ms gives 10 × 1,000,000 = 10,000,000 ticks, which is 1 s.
                                startTicks += (long)resultList.Count * cycleTime_ms * 10000L;
                                // Clearing after the stamp update matters, because the stamp
                                // advance uses resultList.Count and would add nothing if the list
                                // were cleared first.
                                resultList.Clear();
                            }

                            // Cancellation is checked once per row, after the row is stored. A
                            // stop therefore ends the loop at the next row boundary, not inside a
                            // blocking Read.
                            if (NotificationCts.Token.IsCancellationRequested)
                            {
                                break;
                            }
                        }

                        //Send last notification if some samples are missing
                        if (!NotificationCts.Token.IsCancellationRequested)
                        {
                            notificationCnt++;
                            OnExecuteQueryNotification(dataNotification, startTicks, schema, resultList);
                        }

                        // The final status reports done = true. OnExecuteQueryStatusNotification
                        // turns this into busy = false.
                        OnExecuteQueryStatusNotification(statusNotification, sampleCnt, NotificationCts.Token.IsCancellationRequested, true, false);
                    }
                }
            }
            catch (OracleException dbException)
            {
                // An Oracle error ends the stream without any final status notification, so
                // listeners of QueryStatusNotification see no done flag for a failed query.
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);

                throw new DBTypeException(dbException.Number, dbException.Errors[0].Number.ToString(), dbException.Message, dbException);
            }
        }

        /// <summary>
        /// This only signals the token. The streaming loop notices it after its current row.
        /// </summary>
        public void ExecuteQuery_NotificationStop()
        {
            // Before the first streamed query there is no source, and then a stop request does
            // nothing.
            if (NotificationCts != null)
            {
                // Cancel only sets the flag on the current source. A later
                // ExecuteQuery_Notification creates a new source and so runs unaffected by this
                // call.
                NotificationCts.Cancel();
            }
        }

        protected void OnExecuteQueryNotification(object notification, long startTicks, DataSchema schema, List<object[]> data)
        {
            // The handler is taken from the event field at the moment of the call, and nothing is
            // raised when no handler is attached.
            if (QueryDataNotification != null)
            {
                QueryDataNotification(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
            }
        }

        protected void OnExecuteQueryStatusNotification(object notification, uint samples, bool cancel, bool done, bool error)
        {
            if (QueryStatusNotification != null)
            {
                // Busy is always the inverse of done. Callers cannot report both at the same time.
                QueryStatusNotification(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
            }
        }

        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            // Bulk loading is not provided by this connector, so the method always throws
            // NotSupportedException.
            throw new NotSupportedException();
        }
        #endregion
        #region

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;

            // The generic interface always allows database nulls in outputs, whereas the
            // FB_SQLStoredProcedure overloads pass the caller's dbNullAllowed flag to the same
            // worker.
            ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out schema, out data, out rowCount);
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Passing true makes the worker read the procedure's result set into schema, data and
            // rowCount as well as collecting the parameter values.
            ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }

        /// <summary>
        /// In array mode, one call binds nArrayCount rows per parameter. In struct mode, where any
        /// parameter is a cursor, each parameter binds a single value taken from element 0 of its
        /// array. The mode is chosen once for the whole list.
        /// </summary>
        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            paraValueList = null;

            schema = null;
            data = null;
            rowCount = 0;

            try
            {
                // With arrayCnt left at 0 and gotStructParameter false, an empty or null list
                // still runs the procedure, but getParameterValues adds nothing to paraValueList.
                int arrayCnt = 0;
                bool gotStructParameter = false;

                if (paraList != null)
                {
                    //Check if Parameter List uses Array or Struct "Mode"
                    gotStructParameter = paraList.Any(p => p.Type == SQLStoredProcedureParameter.ParameterType.OracleCursor);
                    // The array row count is taken from the first parameter only. Every other
                    // parameter array is expected to have at least that many elements.
                    if (paraList.Count > 0 && !gotStructParameter)
                    {
                        arrayCnt = paraList[0].nArrayCount;
                    }
                }
                // The command is built directly on Conn. A null Conn reaches the provider here
                // instead of failing on a CreateCommand call.
                using (OracleCommand cmd = new OracleCommand(procedureName, Conn))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = CommandTimeout;

                    // Clearing a newly created command has no effect on its empty parameter
                    // collection. The same call also appears in GetSPTableSchema.
                    cmd.Parameters.Clear();
                    // Zero means the command is not array bound. This is the case for struct mode
                    // and for an empty or null list.
                    cmd.ArrayBindCount = arrayCnt;

                    if (paraList != null)
                    {
                        for (int p = 0; p < paraList.Count; p++)
                        {
                            if (paraList[p].Type != SQLStoredProcedureParameter.ParameterType.OracleCursor)
                            {
                                // Exactly one parameter is added per list entry, so
                                // cmd.Parameters[p] always refers to the parameter that was just
                                // added.
                                cmd.Parameters.Add(paraList[p].ParameterName, commandBuilder.DBTypes[paraList[p].DBParameterTypeID], paraList[p].ParameterValueSize);

                                switch (paraList[p].Type)
                                {
                                    case SQLStoredProcedureParameter.ParameterType.Input:
                                        {
                                            cmd.Parameters[p].Direction = ParameterDirection.Input;
                                        }
                                        break;
                                    case SQLStoredProcedureParameter.ParameterType.Output:
                                        {
                                            cmd.Parameters[p].Direction = ParameterDirection.Output;
                                        }
                                        break;
                                    case SQLStoredProcedureParameter.ParameterType.InputOutput:
                                        {
                                            cmd.Parameters[p].Direction = ParameterDirection.InputOutput;
                                        }
                                        break;
                                    case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                                        {
                                            cmd.Parameters[p].Direction = ParameterDirection.ReturnValue;
                                        }
                                        break;
                                }
                                // Output and return parameters get no value. The provider fills
                                // them in when the command runs.
                                if (cmd.Parameters[p].Direction != ParameterDirection.Output && cmd.Parameters[p].Direction != ParameterDirection.ReturnValue)
                                {
                                    if (!gotStructParameter)
                                    {
                                        //Wertzuweisung bei ArrayBindings
                                        if (commandBuilder.DBTypes[paraList[p].DBParameterTypeID] == OracleDbType.Byte)
                                        {
                                            // Byte parameters are converted element by element to
                                            // sbyte with an unchecked cast. Example: 200 becomes
                                            // -56 and 255 becomes -1; values up to 127 keep their
                                            // number.
                                            Array inBytes = (Array)paraList[p].objParameterValue;
                                            sbyte[] outBytes = new sbyte[inBytes.Length];
                                            int k = 0;
                                            foreach (byte inByte in inBytes)
                                            {
                                                outBytes[k++] = (sbyte)inByte;
                                            }
                                            cmd.Parameters[p].Value = outBytes;
                                        }
                                        else
                                        {
                                            cmd.Parameters[p].Value = paraList[p].objParameterValue;
                                        }
                                    }
                                    else
                                    {
                                        //Wertzuweisung bei Structures
                                        if (paraList[p].objParameterValue != null)
                                        {
                                            if (commandBuilder.DBTypes[paraList[p].DBParameterTypeID] == OracleDbType.Byte)
                                            {
                                                // Only element 0 is used. It is unboxed as byte, so
                                                // the array must hold byte elements, and then cast
                                                // to sbyte, so 255 becomes -1.
                                                cmd.Parameters[p].Value = (sbyte)(byte)((Array)paraList[p].objParameterValue).GetValue(0);
                                            }
                                            else
                                            {
                                                // Struct mode binds a single scalar per parameter,
                                                // so any further elements of the caller's array are
                                                // ignored.
                                                cmd.Parameters[p].Value = ((Array)paraList[p].objParameterValue).GetValue(0);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The cursor is added as an output RefCursor with no value. It
                                // occupies its own slot at index p, which keeps the
                                // one-entry-per-parameter alignment.
                                cmd.Parameters.Add(paraList[p].ParameterName, OracleDbType.RefCursor, ParameterDirection.Output);
                            }

                            // This checks the first parameter's count on every pass. Each
                            // parameter then receives a Size equal to the parameter count and its
                            // per-element ArrayBindSize.
                            if (paraList[0].nArrayCount > 0 && !gotStructParameter)
                            {
                                cmd.Parameters[p].Size = paraList.Count;
                                cmd.Parameters[p].ArrayBindSize = paraList[p].GetArrayValueSizes();
                            }
                        }
                    }

                    // Both branches run the procedure exactly once. In array mode that single run
                    // covers all ArrayBindCount rows.
                    if (withReturnData)
                    {
                        using (OracleDataReader dr = cmd.ExecuteReader())
                        {
                            getDataValues(dr, out schema, out data, out rowCount);
                        }
                    }
                    else
                    {
                        // Without return data, any result set the procedure produces is not read,
                        // but output parameters are still collected below.
                        cmd.ExecuteNonQuery();
                    }

                    // The output values are read after the reader has been disposed, because the
                    // provider fills output parameters only once the result is consumed.
                    getParameterValues(cmd.Parameters, paraList, dbNullAllowed, gotStructParameter, out paraValueList);
                }
            }
            catch (OracleException dbException)
            {
                // The stored-procedure path raises no status events, either on success or on
                // failure.
                throw new DBTypeException(dbException.Number, dbException.Errors[0].Number.ToString(), dbException.Message, dbException);
            }
        }

        public void CreateDatabase(string connectionString, string databaseName)
        {
            // Database creation is not provided by this connector, so the method always throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Converts provider type indices into column definitions and then runs each generated
        /// statement separately. A Char column with length below 2 is treated as a boolean, and a
        /// longer one as a fixed string.
        /// </summary>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            // parameters is filled in the same order as paraList, so the generated column order
            // follows the caller's list.
            ICommandParameter[] parameters = new ICommandParameter[paraList.Count];

            //Preload SchemaMode Parameters with correct data types
            for (int i = 0; i < parameters.Length; i++)
            {
                SQLCommandParameter para = paraList[i];
                // ByteArray is the starting value, so a TypeID outside DBTypes, or an Oracle type
                // with no case below, produces a binary column.
                ParameterType tempPTypeEnum = ParameterType.ByteArray;
                // An index beyond the driver type table keeps the BLOB default. ColumnTypes is
                // still indexed with the same TypeID, so that table must be at least as long.
                if (para.TypeID < commandBuilder.DBTypes.Length)
                {
                    OracleDbType tempPTypeOracle = commandBuilder.DBTypes[para.TypeID];
                    switch (tempPTypeOracle)
                    {
                        case OracleDbType.Blob:
                            tempPTypeEnum = ParameterType.ByteArray;
                            break;
                        case OracleDbType.Byte:
                            tempPTypeEnum = ParameterType.Byte;
                            break;
                        case OracleDbType.Char:
                            // The length decides between two column kinds that share the same
                            // Oracle type. Example: ValueLength 1, or 0, gives a Boolean column,
                            // and ValueLength 20 gives a Char column of length 20.
                            if (para.ValueLength < 2)
                            {
                                tempPTypeEnum = ParameterType.Boolean;
                            }
                            else
                            {
                                tempPTypeEnum = ParameterType.Char;
                            }
                            break;
                        case OracleDbType.Double:
                            tempPTypeEnum = ParameterType.Double64;
                            break;
                        case OracleDbType.Single:
                            tempPTypeEnum = ParameterType.Single32;
                            break;
                        case OracleDbType.Int16:
                            tempPTypeEnum = ParameterType.Int16;
                            break;
                        case OracleDbType.Int32:
                            tempPTypeEnum = ParameterType.Int32;
                            break;
                        case OracleDbType.Int64:
                            tempPTypeEnum = ParameterType.Int64;
                            break;
                        case OracleDbType.Decimal:
                            // Decimal is mapped to Double64 like Double, so a Decimal parameter
                            // creates the same kind of column as a double.
                            tempPTypeEnum = ParameterType.Double64;
                            break;
                        case OracleDbType.Date:
                            tempPTypeEnum = ParameterType.DateTime;
                            break;
                        case OracleDbType.Varchar2:
                            tempPTypeEnum = ParameterType.String;
                            break;
                        case OracleDbType.NVarchar2:
                            tempPTypeEnum = ParameterType.WString;
                            break;
                        default:
                            tempPTypeEnum = ParameterType.ByteArray;
                            break;
                    }
                }

                // ColumnTypes is indexed with the same TypeID as DBTypes. The mapped
                // ParameterType, the column type text and the declared length together form the
                // column definition.
                ICommandParameterType type = commandBuilder.CreateCmdParameterType(tempPTypeEnum, commandBuilder.ColumnTypes[para.TypeID], para.ValueLength);
                // The parameter name is passed twice, so the column name and the parameter name
                // are identical.
                parameters[i] = commandBuilder.CreateCmdParameter(para.Name, para.Name, type, para.Value);
            }

            // The builder can return more than one statement, for example for related objects, and
            // each one is executed in order.
            ICommand[] commands = commandBuilder.CreateCommand_CREATE_TABLE(nameSpace, tableName, parameters, true);

            //ExecuteQuery
            foreach (var cmd in commands)
            {
                // Each statement runs as its own non-query with its own status events. If one
                // fails, the remaining statements are skipped, and those already run are not
                // undone here.
                ExecuteQuery(cmd.CommandString, null);
            }
        }
        #endregion
        #region IDBConnector

        #region Helper
        /// <summary>
        /// Close and Dispose errors are swallowed. Conn is always null afterwards, and State then
        /// reports Broken.
        /// </summary>
        private void DisposeConnection()
        {
            try
            {
                if (Conn != null)
                {
                    Conn.Close();
                    Conn.Dispose();
                }
            }
            catch
            {
                // NOP
            }
            finally
            {
                Conn = null;
            }
        }

        /// <summary>
        /// Builds the column list from the reader's schema table. The fields are read by ordinal
        /// position (0, 2, 3, 4, 5, 11 and 12), so the mapping depends on the column order of the
        /// provider's schema table. Any exception inside is swallowed, and the columns collected up
        /// to that point are returned.
        /// </summary>
        private DataSchema getTableSchema(OracleDataReader dr)
        {
            // The schema object is created before the try, so even an empty result or a swallowed
            // exception returns an instance, never null.
            DataSchema dataSchema = new DataSchema();

            try
            {
                // GetSchemaTable returns one row per result column, and a null table produces an
                // empty schema.
                using (DataTable dt = dr.GetSchemaTable())
                {
                    if (dt != null)
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            DataSchemaItem item = new DataSchemaItem();
                            short precision = 0;

                            //Get Column Name from DataReader
                            if (dt.Rows[i].ItemArray[0] != null && dt.Rows[i].ItemArray[0].GetType().Name != "DBNull")
                            {
                                item.ColumnName = dt.Rows[i].ItemArray[0].ToString();
                            }

                            //Get .Net Type Name from DataReader
                            if (dt.Rows[i].ItemArray[11] != null && dt.Rows[i].ItemArray[11].GetType().Name != "DBNull")
                            {
                                // The cell holds a System.Type, and only its short name such as
                                // Int32 or Decimal is kept. The type rules below compare against
                                // these short names.
                                item.TypeName = ((Type)dt.Rows[i].ItemArray[11]).Name;
                            }

                            //Get Length from DataReader
                            if (dt.Rows[i].ItemArray[2] != null && dt.Rows[i].ItemArray[2].GetType().Name != "DBNull")
                            {
                                // These casts unbox the cells, so each cell must hold exactly int,
                                // short or bool. A different boxed type throws
                                // InvalidCastException, which the outer catch swallows, ending the
                                // column list at this column.
                                item.Length = (int)dt.Rows[i].ItemArray[2];
                            }

                            //Get Decimalplaces from DataReader
                            if (dt.Rows[i].ItemArray[4] != null && dt.Rows[i].ItemArray[4].GetType().Name != "DBNull")
                            {
                                item.Decimalplaces = (short)dt.Rows[i].ItemArray[4];
                            }

                            //Get "IsReadOnly" from DataReader
                            if (dt.Rows[i].ItemArray[5] != null && dt.Rows[i].ItemArray[5].GetType().Name != "DBNull")
                            {
                                item.IsReadOnly = (bool)dt.Rows[i].ItemArray[5];
                            }

                            //Get Driver Type from DataReader
                            if (dt.Rows[i].ItemArray[12] != null && dt.Rows[i].ItemArray[12].GetType().Name != "DBNull")
                            {
                                item.DriverType = (OracleDbType)dt.Rows[i].ItemArray[12];
                            }

                            //Get "Precision" from DataReader
                            if (dt.Rows[i].ItemArray[3] != null && dt.Rows[i].ItemArray[3].GetType().Name != "DBNull")
                            {
                                precision = (short)dt.Rows[i].ItemArray[3];
                            }

                            // reduce double to single/short/byte
                            if (item.TypeName == "Decimal") //Really Oracle NUMBER?
                            {
                                if (item.Decimalplaces > 0) //NUMBER with decimal places? => double
                                {
                                    if (precision <= 16)
                                    {
                                        item.TypeName = "Single";
                                        item.DriverType = OracleDbType.Single;
                                    }
                                    else
                                    {
                                        item.TypeName = "Double";
                                        item.DriverType = OracleDbType.Double;
                                    }
                                }
                                else
                                {
                                    if (precision == 19) //Special Cases for Signed int64 or uint32
                                    {
                                        item.TypeName = "Int64";
                                        item.DriverType = OracleDbType.Int64;
                                    }
                                    else
                                    {
                                        item.TypeName = "Double";
                                    }
                                }
                            }
                            else
                                if (item.TypeName == "Int64")
                                {
                                    if (precision <= 10)
                                    {
                                        item.TypeName = "Int32";
                                        item.DriverType = OracleDbType.Int32;
                                    }
                                }
                                else
                                    if (item.TypeName == "Int32")
                                    {
                                        if (precision <= 5)
                                        {
                                            item.TypeName = "Int16";
                                            item.DriverType = OracleDbType.Int16;
                                        }
                                    }
                                    else
                                        if (item.TypeName == "Int16")
                                        {
                                            if (precision <= 3)
                                            {
                                                // Only the type name changes to SByte. DriverType
                                                // stays Int16.
                                                item.TypeName = "SByte";
                                            }
                                        }

                            //Set "TcDBSrvType"
                            if (item.DriverType != null)
                            {
                                item.TcDBSrvColumnType = TypeToColumnType(item.TypeName);
                            }

                            // Columns are added in schema-table order, which is the order of the
                            // columns in the result set.
                            dataSchema.Add(item);
                        }
                    }
                }
            }
            catch
            {
            }

            return dataSchema;
        }

        /// <summary>
        /// Maps a .NET type name, case-insensitively, onto the transport column type. Names not
        /// listed, including byte arrays, fall back to Binary.
        /// </summary>
        private ColumnType TypeToColumnType(string type)
        {
            // ToLower makes the match case-insensitive, so the refined names set by
            // getTableSchema, such as Int16 or Single, match the lower-case labels below.
            switch (type.ToLower())
            {
                case "uint64":
                case "int64":
                    return ColumnType.BigInt;

                case "uint32":
                case "int32":
                    return ColumnType.Integer;

                case "int16":
                    return ColumnType.SmallInt;

                case "sbyte":
                    return ColumnType.TinyInt;

                case "boolean":
                    return ColumnType.Bit;

                case "single":
                    return ColumnType.Real;

                case "double":
                // Decimal is sent as Float, the same as Double, so NUMBER values that keep the
                // Decimal name travel as 8-byte floating values.
                case "decimal":
                    return ColumnType.Float;

                case "datetime":
                // TimeSpan is grouped with DateTime, so interval-typed columns are sent with the
                // DateTime column type.
                case "timespan":
                    return ColumnType.DateTime;

                case "string":
                    // Every string column maps to NVarChar here. WStringSupport can later switch
                    // NVARCHAR2 and NCHAR columns to the wide-string type.
                    return ColumnType.NVarChar;

                case "byte[]":
                default:
                    return ColumnType.Binary;
            }
        }

        private void getDataValues(OracleDataReader dr, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // The schema is read before the first Read call, while the reader is still positioned
            // before the first row.
            schema = getTableSchema(dr);

            rowCount = 0;
            data = new List<object[]>();

            // Every row is kept in memory, so the size of the result is limited only by available
            // memory.
            while (dr.Read())
            {
                object[] values = new object[dr.FieldCount];

                dr.GetValues(values);
                data.Add(values);
                // rowCount always equals data.Count when this method returns.
                rowCount++;
            }
        }

        /// <summary>
        /// Packs every parameter, input and output alike, into byte buffers for the caller. In
        /// array mode the result is ordered row by row: for each array index i, one entry per
        /// parameter j. Example: 2 parameters × 3 rows gives 6 entries in the order p0r0, p1r0,
        /// p0r1, ….
        /// </summary>
        private void getParameterValues(OracleParameterCollection ParaList, List<SQLStoredProcedureParameter> ParameterList, bool dbNullAllowed, bool bCursor, out List<ParameterValueInfo> paraValueList)
        {
            // The list exists even when nothing is added, so callers receive an empty list rather
            // than null.
            paraValueList = new List<ParameterValueInfo>();

            if (!bCursor)
            {
                // ParameterList and ParaList are indexed with the same j. This relies on one
                // command parameter per list entry, in the same order.
                for (int i = 0; ParameterList != null && ParameterList.Count > 0 && i < ParameterList[0].nArrayCount; i++)
                {
                    // The inner loop runs over the command's parameters, so every parameter
                    // contributes one entry per array row, in parameter order.
                    for (int j = 0; j < ParaList.Count; j++)
                    {
                        // Input values are echoed back from the bound arrays and converted to the
                        // same byte layout as the outputs.
                        if (ParaList[j].Direction == ParameterDirection.Input)
                        {
                            // The switch goes by the runtime type name of the bound array. An
                            // array type with no case adds no entry for that row, so the entries
                            // after it each move up one place.
                            switch (ParaList[j].Value.GetType().Name)
                            {
                                case "Int64[]":
                                    // BitConverter writes the value in the machine's byte order,
                                    // so an Int64 becomes 8 bytes, an Int32 4 and an Int16 2.
                                    paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(((Int64[])ParaList[j].Value)[i]), ParameterValueInfo.ValueType.e_StandardDatatype));
                                    break;

                                case "Int32[]":
                                    paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(((Int32[])ParaList[j].Value)[i]), ParameterValueInfo.ValueType.e_StandardDatatype));
                                    break;

                                case "Int16[]":
                                    paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(((Int16[])ParaList[j].Value)[i]), ParameterValueInfo.ValueType.e_StandardDatatype));
                                    break;

                                case "SByte[]":
                                    paraValueList.Add(new ParameterValueInfo(new byte[] { Convert.ToByte(((SByte[])ParaList[j].Value)[i]) }, ParameterValueInfo.ValueType.e_OneByteValue));
                                    break;

                                case "Byte[]":
                                    paraValueList.Add(new ParameterValueInfo(new byte[] { ((Byte[])ParaList[j].Value)[i] }, ParameterValueInfo.ValueType.e_OneByteValue));
                                    break;

                                case "Double[]":
                                    paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(((Double[])ParaList[j].Value)[i]), ParameterValueInfo.ValueType.e_StandardDatatype));
                                    break;

                                case "Decimal[]":
                                    // Decimal inputs are returned as an 8-byte double, matching
                                    // how Decimal outputs are packed further down.
                                    paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Convert.ToDouble(((Decimal[])ParaList[j].Value)[i])), ParameterValueInfo.ValueType.e_StandardDatatype));
                                    break;

                                case "Single[]":
                                    paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(((Single[])ParaList[j].Value)[i]), ParameterValueInfo.ValueType.e_StandardDatatype));
                                    break;

                                case "DateTime[]":
                                    // Dates are converted by Utilities.GetTcDateTimeTicks and
                                    // packed in the byte layout of that method's return value.
                                    paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Utilities.GetTcDateTimeTicks(((DateTime[])ParaList[j].Value)[i])), ParameterValueInfo.ValueType.e_StandardDatatype));
                                    break;

                                case "String[]":
                                    {
                                        byte[] byteValue;
                                        // The buffer is sized to the declared ParameterValueSize.
                                        // Longer text is cut off, and the last byte (the last two
                                        // for wide types) is forced to 0 as a terminator. Example:
                                        // size 5 with "hello" gives "hell\0".
                                        byteValue = new byte[ParameterList[j].ParameterValueSize];
                                        byte[] temp = null;

                                        if (ParaList[j].OracleDbType == OracleDbType.NVarchar2 || ParaList[j].OracleDbType == OracleDbType.NChar)
                                        {
                                            // Encoding.Unicode is UTF-16 little endian, two bytes
                                            // per character. Example: "AB" gives 4 bytes.
                                            temp = Encoding.Unicode.GetBytes(((string[])ParaList[j].Value)[i]);
                                        }
                                        else
                                        {
                                            // Encoding.Default is the process default encoding, so
                                            // the bytes produced for non-ASCII text depend on the
                                            // runtime and system settings.
                                            temp = Encoding.Default.GetBytes(((string[])ParaList[j].Value)[i]);
                                        }

                                        if (temp.Length <= byteValue.Length)
                                        {
                                            temp.CopyTo(byteValue, 0);
                                        }
                                        else
                                        {
                                            Array.Copy(temp, byteValue, byteValue.Length);
                                        }
                                        if (byteValue.Length > 1)
                                        {
                                            byteValue[byteValue.Length - 1] = 0;
                                        }
                                        if (byteValue.Length > 2)
                                        {
                                            if (ParaList[j].OracleDbType == OracleDbType.NVarchar2 || ParaList[j].OracleDbType == OracleDbType.NChar)
                                            {
                                                byteValue[byteValue.Length - 2] = 0;
                                            }
                                        }

                                        paraValueList.Add(new ParameterValueInfo(byteValue, ParameterValueInfo.ValueType.e_StringValue));
                                    }
                                    break;

                                case "Byte[][]":
                                    {
                                        byte[] byteValue;
                                        // Binary values are copied or cut to ParameterValueSize
                                        // and padded with zeros, with no terminator. Example: size
                                        // 8 with a 3-byte value gives those 3 bytes followed by 5
                                        // zeros.
                                        byteValue = new byte[ParameterList[j].ParameterValueSize];

                                        byte[] temp = ((byte[][])ParaList[j].Value)[i];

                                        if (temp.Length <= byteValue.Length)
                                        {
                                            temp.CopyTo(byteValue, 0);
                                        }
                                        else
                                        {
                                            Array.Copy(temp, byteValue, byteValue.Length);
                                        }
                                        paraValueList.Add(new ParameterValueInfo(byteValue, ParameterValueInfo.ValueType.e_ByteStreamValue));
                                    }
                                    break;
                            }
                        }// Input Handling - Array
                        else
                        {
                            // This branch takes every direction except Input, so Output,
                            // InputOutput and ReturnValue parameters are all read back from the
                            // provider's value arrays.
                            byte[] byteValue;

                            // The buffer starts zero-filled at the declared size. A null value
                            // that is allowed leaves it that way, and the branches below overwrite
                            // it only for non-null values.
                            byteValue = new byte[ParameterList[j].ParameterValueSize];

                            ParameterValueInfo.ValueType valueType = ParameterValueInfo.ValueType.e_StandardDatatype;//Default case

                            // Only the side effect matters here. When dbNullAllowed is false,
                            // reading the value of a null Oracle value makes the provider throw,
                            // so a null output is rejected. When nulls are allowed, a null leaves
                            // its buffer zero-filled at ParameterValueSize.
                            switch (ParaList[j].OracleDbType)
                            {
                                case OracleDbType.Int32:
                                case OracleDbType.Int64:
                                case OracleDbType.Int16:
                                case OracleDbType.Decimal:
                                case OracleDbType.Double:
                                case OracleDbType.Single:
                                    // The casts in this method assume that array-bound output
                                    // arrives as arrays of Oracle types: OracleDecimal for numeric
                                    // types, OracleDate for dates, OracleString for text and
                                    // OracleBinary for binary types.
                                    if (((OracleDecimal[])ParaList[j].Value)[i].IsNull)
                                    {
                                        if (!dbNullAllowed)
                                        {
                                            ((OracleDecimal[])ParaList[j].Value)[i].ToInt64();
                                        }
                                    }
                                    break;
                                case OracleDbType.Date:
                                    if (((OracleDate[])ParaList[j].Value)[i].IsNull)
                                    {
                                        if (!dbNullAllowed)
                                        {
                                            ((OracleDate[])ParaList[j].Value)[i].Value.ToString();
                                        }
                                    }
                                    break;
                                case OracleDbType.Blob:
                                case OracleDbType.Byte:
                                case OracleDbType.LongRaw:
                                case OracleDbType.Raw:
                                case OracleDbType.BinaryDouble:
                                    if (((OracleBinary[])ParaList[j].Value)[i].IsNull)
                                    {
                                        if (!dbNullAllowed)
                                        {
                                            ((OracleString[])ParaList[j].Value)[i].Value.ToString();
                                        }
                                    }
                                    break;
                                case OracleDbType.Varchar2:
                                case OracleDbType.NVarchar2:
                                case OracleDbType.Char:
                                case OracleDbType.NChar:
                                    if (((OracleString[])ParaList[j].Value)[i].IsNull)
                                    {
                                        if (!dbNullAllowed)
                                        {
                                            ((OracleString[])ParaList[j].Value)[i].Value.ToString();
                                        }
                                    }
                                    break;
                                default:
                                    //Do Nothing
                                    break;
                            }

                            // This second switch does the packing. It tests IsNull again, because
                            // the switch above only decides whether a null is rejected.
                            switch (ParaList[j].OracleDbType)
                            {
                                case OracleDbType.Int64:
                                    if (!((OracleDecimal[])ParaList[j].Value)[i].IsNull)
                                    {
                                        // ToInt64 turns the Oracle number into an 8-byte integer.
                                        // Int32 and Int16 below give 4 and 2 bytes.
                                        byteValue = BitConverter.GetBytes(((OracleDecimal[])ParaList[j].Value)[i].ToInt64());
                                    }
                                    break;
                                case OracleDbType.Int32:
                                    if (!((OracleDecimal[])ParaList[j].Value)[i].IsNull)
                                    {
                                        byteValue = BitConverter.GetBytes(((OracleDecimal[])ParaList[j].Value)[i].ToInt32());
                                    }
                                    break;
                                case OracleDbType.Int16:
                                    if (!((OracleDecimal[])ParaList[j].Value)[i].IsNull)
                                    {
                                        byteValue = BitConverter.GetBytes(((OracleDecimal[])ParaList[j].Value)[i].ToInt16());
                                    }
                                    break;
                                case OracleDbType.Byte:
                                    if (!((OracleBinary[])ParaList[j].Value)[i].IsNull)
                                    {
                                        // For Byte the buffer is replaced by the raw value, so its
                                        // length follows the returned data rather than
                                        // ParameterValueSize.
                                        byteValue = ((OracleBinary[])ParaList[j].Value)[i].Value;
                                    }
                                    // The one-byte type is set even when the value is null, in
                                    // which case the zero-filled buffer of declared size is
                                    // returned.
                                    valueType = ParameterValueInfo.ValueType.e_OneByteValue;
                                    break;
                                case OracleDbType.Double:
                                    if (!((OracleDecimal[])ParaList[j].Value)[i].IsNull)
                                    {
                                        byteValue = BitConverter.GetBytes(((OracleDecimal[])ParaList[j].Value)[i].ToDouble());
                                    }
                                    break;
                                case OracleDbType.Decimal:
                                    if (!((OracleDecimal[])ParaList[j].Value)[i].IsNull)
                                    {
                                        byteValue = BitConverter.GetBytes(((OracleDecimal[])ParaList[j].Value)[i].ToDouble());
                                    }
                                    break;
                                case OracleDbType.Single:
                                    if (!((OracleDecimal[])ParaList[j].Value)[i].IsNull)
                                    {
                                        byteValue = BitConverter.GetBytes(((OracleDecimal[])ParaList[j].Value)[i].ToSingle());
                                    }
                                    break;
                                case OracleDbType.Date:
                                    if (!((OracleDate[])ParaList[j].Value)[i].IsNull)
                                    {
                                        // Date outputs use the same tick conversion as date
                                        // inputs, so input and output dates share one byte layout.
                                        byteValue = BitConverter.GetBytes(Utilities.GetTcDateTimeTicks(((OracleDate[])ParaList[j].Value)[i].Value));
                                    }
                                    break;
                                case OracleDbType.Varchar2:
                                case OracleDbType.Char:
                                    if (!((OracleString[])ParaList[j].Value)[i].IsNull)
                                    {
                                        byte[] temp = Encoding.Default.GetBytes(((OracleString[])ParaList[j].Value)[i].Value);

                                        if (temp.Length <= byteValue.Length)
                                        {
                                            temp.CopyTo(byteValue, 0);
                                        }
                                        else
                                        {
                                            Array.Copy(temp, byteValue, byteValue.Length);
                                        }
                                        // The terminator overwrites the last byte even when the
                                        // text fits exactly. A value of ParameterValueSize
                                        // characters therefore loses its final character.
                                        byteValue[byteValue.Length - 1] = 0;
                                    }
                                    // The string type is reported even for a null value, which
                                    // then arrives as a buffer of zeros.
                                    valueType = ParameterValueInfo.ValueType.e_StringValue;
                                    break;
                                case OracleDbType.NVarchar2:
                                case OracleDbType.NChar:
                                    if (!((OracleString[])ParaList[j].Value)[i].IsNull)
                                    {
                                        byte[] temp = Encoding.Unicode.GetBytes(((OracleString[])ParaList[j].Value)[i].Value);

                                        if (temp.Length <= byteValue.Length)
                                        {
                                            temp.CopyTo(byteValue, 0);
                                        }
                                        else
                                        {
                                            Array.Copy(temp, byteValue, byteValue.Length);
                                        }
                                        // UTF-16 needs two zero bytes as its terminator. Example:
                                        // size 6 and "ABC" give A,0,B,0,0,0, so "AB" plus a
                                        // terminator remains.
                                        byteValue[byteValue.Length - 1] = 0;
                                        byteValue[byteValue.Length - 2] = 0;
                                    }
                                    valueType = ParameterValueInfo.ValueType.e_StringValue;
                                    break;
                                // Binary outputs are copied or cut to the declared size and padded
                                // with zeros. BinaryDouble is handled as binary here, not as a
                                // number.
                                case OracleDbType.Blob:
                                case OracleDbType.LongRaw:
                                case OracleDbType.Raw:
                                case OracleDbType.BinaryDouble:
                                    if (!((OracleBinary[])ParaList[j].Value)[i].IsNull)
                                    {
                                        byte[] temp = ((OracleBinary[])ParaList[j].Value)[i].Value;

                                        if (temp.Length <= byteValue.Length)
                                        {
                                            temp.CopyTo(byteValue, 0);
                                        }
                                        else
                                        {
                                            Array.Copy(temp, byteValue, byteValue.Length);
                                        }
                                    }
                                    valueType = ParameterValueInfo.ValueType.e_ByteStreamValue;
                                    break;
                            }
                            // Each entry is added after both switches, so every non-input
                            // parameter yields exactly one entry per row, whatever its type.
                            paraValueList.Add(new ParameterValueInfo(byteValue, valueType));
                        }// Output Handling - Array
                    }
                }
            }
            else//Ergebniss wird in einem Referenzcusor zurückgegeben
            {
                // In struct mode there is no row loop: each command parameter yields at most one
                // entry, and ParameterList is indexed with the same i.
                for (int i = 0; i < ParaList.Count; i++)
                {
                    // Cursor parameters are bound as Output, so they go to the output branch.
                    // Their OracleDbType is RefCursor, which no case below matches, so each yields
                    // a zero-filled buffer of ParameterValueSize with the standard type.
                    if (ParaList[i].Direction == ParameterDirection.Input)
                    {
                        // Struct-mode values are the scalars taken from element 0 when binding, so
                        // the switch matches scalar type names rather than array names.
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
                                // The unchecked cast reverses the binding conversion. Example: an
                                // input of 200 was bound as -56 and is returned here as the byte
                                // 200.
                                paraValueList.Add(new ParameterValueInfo(new byte[] { (byte)(SByte)ParaList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                                break;

                            case "Byte":
                                paraValueList.Add(new ParameterValueInfo(new byte[] { (Byte)ParaList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                                break;

                            case "Double":
                                paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Double)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                                break;

                            case "Decimal":
                                paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Convert.ToDouble((Decimal)ParaList[i].Value)), ParameterValueInfo.ValueType.e_StandardDatatype));
                                break;

                            case "Single":
                                paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Single)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                                break;

                            case "DateTime":
                                paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)ParaList[i].Value)), ParameterValueInfo.ValueType.e_StandardDatatype));
                                break;

                            case "String":
                                {
                                    byte[] byteValue;
                                    // Struct-mode string inputs are encoded with Encoding.Default
                                    // and receive a single terminator byte, whatever the
                                    // parameter's Oracle type is.
                                    byteValue = new byte[ParameterList[i].ParameterValueSize];
                                    byte[] temp = Encoding.Default.GetBytes((string)ParaList[i].Value);

                                    if (temp.Length <= byteValue.Length)
                                    {
                                        temp.CopyTo(byteValue, 0);
                                    }
                                    else
                                    {
                                        Array.Copy(temp, byteValue, byteValue.Length);
                                    }
                                    byteValue[byteValue.Length - 1] = 0;

                                    paraValueList.Add(new ParameterValueInfo(byteValue, ParameterValueInfo.ValueType.e_StringValue));
                                }
                                break;

                            case "Byte[]":
                                {
                                    byte[] byteValue;
                                    byteValue = new byte[ParameterList[i].ParameterValueSize];

                                    // The byte array is copied or cut to ParameterValueSize with
                                    // zero padding, as for binary inputs in array mode.
                                    byte[] temp = ((byte[])ParaList[i].Value);

                                    if (temp.Length <= byteValue.Length)
                                    {
                                        temp.CopyTo(byteValue, 0);
                                    }
                                    else
                                    {
                                        Array.Copy(temp, byteValue, byteValue.Length);
                                    }
                                    paraValueList.Add(new ParameterValueInfo(byteValue, ParameterValueInfo.ValueType.e_ByteStreamValue));
                                }
                                break;
                        }
                    }// Input Handling - Struct
                    else
                    {
                        byte[] byteValue;

                        // As in array mode, the buffer starts zero-filled at the declared size and
                        // stays that way for an allowed null or an unmatched type.
                        byteValue = new byte[ParameterList[i].ParameterValueSize];

                        ParameterValueInfo.ValueType valueType = ParameterValueInfo.ValueType.e_StandardDatatype;

                        switch (ParaList[i].OracleDbType)
                        {
                            case OracleDbType.Int32:
                            case OracleDbType.Int64:
                            case OracleDbType.Int16:
                            case OracleDbType.Decimal:
                            case OracleDbType.Double:
                            case OracleDbType.Single:
                                // Struct-mode outputs are single Oracle values rather than arrays,
                                // so they are cast to OracleDecimal, OracleDate, OracleString,
                                // OracleBinary or OracleBlob directly.
                                if (((OracleDecimal)ParaList[i].Value).IsNull)
                                {
                                    if (!dbNullAllowed)
                                    {
                                        ((OracleDecimal)ParaList[i].Value).ToInt64();
                                    }
                                }
                                break;
                            case OracleDbType.Date:
                                if (((OracleDate)ParaList[i].Value).IsNull)
                                {
                                    if (!dbNullAllowed)
                                    {
                                        ((OracleDate)ParaList[i].Value).Value.ToString();
                                    }
                                }
                                break;
                            case OracleDbType.Blob:
                            case OracleDbType.Byte:
                            case OracleDbType.LongRaw:
                            case OracleDbType.Raw:
                            case OracleDbType.BinaryDouble:
                                // LOB output can arrive either as OracleBinary or as OracleBlob,
                                // so both forms are checked.
                                if (ParaList[i].Value is OracleBinary)
                                {
                                    if (((OracleBinary)ParaList[i].Value).IsNull)
                                    {
                                        if (!dbNullAllowed)
                                        {
                                            ((OracleBinary)ParaList[i].Value).Value.ToString();
                                        }
                                    }
                                }
                                if (ParaList[i].Value is OracleBlob)
                                {
                                    if (((OracleBlob)ParaList[i].Value).IsNull)
                                    {
                                        if (!dbNullAllowed)
                                        {
                                            ((OracleBlob)ParaList[i].Value).Value.ToString();
                                        }
                                    }
                                }
                                break;
                            case OracleDbType.Varchar2:
                            case OracleDbType.NVarchar2:
                            case OracleDbType.Char:
                            case OracleDbType.NChar:
                                if (((OracleString)ParaList[i].Value).IsNull)
                                {
                                    if (!dbNullAllowed)
                                    {
                                        ((OracleString)ParaList[i].Value).Value.ToString();
                                    }
                                }
                                break;
                            default:
                                //Do Nothing
                                break;
                        }

                        // The packing rules match array mode type for type, except that binary
                        // outputs may also come as OracleBlob.
                        switch (ParaList[i].OracleDbType)
                        {
                            case OracleDbType.Int64:
                                if (!((OracleDecimal)ParaList[i].Value).IsNull)
                                {
                                    byteValue = BitConverter.GetBytes(((OracleDecimal)ParaList[i].Value).ToInt64());
                                }
                                break;
                            case OracleDbType.Int32:
                                if (!((OracleDecimal)ParaList[i].Value).IsNull)
                                {
                                    byteValue = BitConverter.GetBytes(((OracleDecimal)ParaList[i].Value).ToInt32());
                                }
                                break;
                            case OracleDbType.Int16:
                                if (!((OracleDecimal)ParaList[i].Value).IsNull)
                                {
                                    byteValue = BitConverter.GetBytes(((OracleDecimal)ParaList[i].Value).ToInt16());
                                }
                                break;
                            case OracleDbType.Byte:
                                if (!((OracleBinary)ParaList[i].Value).IsNull)
                                {
                                    // As in array mode, the buffer takes the length of the
                                    // returned bytes rather than ParameterValueSize.
                                    byteValue = ((OracleBinary)ParaList[i].Value).Value;
                                }
                                valueType = ParameterValueInfo.ValueType.e_OneByteValue;
                                break;
                            case OracleDbType.Double:
                                if (!((OracleDecimal)ParaList[i].Value).IsNull)
                                {
                                    byteValue = BitConverter.GetBytes(((OracleDecimal)ParaList[i].Value).ToDouble());
                                }
                                break;
                            case OracleDbType.Decimal:
                                if (!((OracleDecimal)ParaList[i].Value).IsNull)
                                {
                                    byteValue = BitConverter.GetBytes(((OracleDecimal)ParaList[i].Value).ToDouble());
                                }
                                break;
                            case OracleDbType.Single:
                                if (!((OracleDecimal)ParaList[i].Value).IsNull)
                                {
                                    byteValue = BitConverter.GetBytes(((OracleDecimal)ParaList[i].Value).ToSingle());
                                }
                                break;
                            case OracleDbType.Date:
                                if (!((OracleDate)ParaList[i].Value).IsNull)
                                {
                                    byteValue = BitConverter.GetBytes(Utilities.GetTcDateTimeTicks(((OracleDate)ParaList[i].Value).Value));
                                }
                                break;
                            case OracleDbType.Varchar2:
                            case OracleDbType.Char:
                                if (!((OracleString)ParaList[i].Value).IsNull)
                                {
                                    byte[] temp = Encoding.Default.GetBytes(((OracleString)ParaList[i].Value).Value);

                                    if (temp.Length <= byteValue.Length)
                                    {
                                        temp.CopyTo(byteValue, 0);
                                    }
                                    else
                                    {
                                        Array.Copy(temp, byteValue, byteValue.Length);
                                    }
                                    byteValue[byteValue.Length - 1] = 0;
                                }
                                valueType = ParameterValueInfo.ValueType.e_StringValue;
                                break;
                            case OracleDbType.NVarchar2:
                            case OracleDbType.NChar:
                                if (!((OracleString)ParaList[i].Value).IsNull)
                                {
                                    byte[] temp = Encoding.Unicode.GetBytes(((OracleString)ParaList[i].Value).Value);

                                    if (temp.Length <= byteValue.Length)
                                    {
                                        temp.CopyTo(byteValue, 0);
                                    }
                                    else
                                    {
                                        Array.Copy(temp, byteValue, byteValue.Length);
                                    }
                                    byteValue[byteValue.Length - 1] = 0;
                                    byteValue[byteValue.Length - 2] = 0;
                                }
                                valueType = ParameterValueInfo.ValueType.e_StringValue;
                                break;
                            case OracleDbType.Blob:
                            case OracleDbType.LongRaw:
                            case OracleDbType.Raw:
                            case OracleDbType.BinaryDouble:
                                // If neither form is present, or the value is null, the buffer
                                // stays zero-filled.
                                byte[] tempVal = null;
                                if (ParaList[i].Value is OracleBinary)
                                {
                                    if (!((OracleBinary)ParaList[i].Value).IsNull)
                                    {
                                        tempVal = ((OracleBinary)ParaList[i].Value).Value;
                                    }
                                }
                                else if (ParaList[i].Value is OracleBlob)
                                {
                                    if (!((OracleBlob)ParaList[i].Value).IsNull)
                                    {
                                        tempVal = ((OracleBlob)ParaList[i].Value).Value;
                                    }
                                }

                                if (tempVal != null)
                                {
                                    if (tempVal.Length <= byteValue.Length)
                                    {
                                        tempVal.CopyTo(byteValue, 0);
                                    }
                                    else
                                    {
                                        Array.Copy(tempVal, byteValue, byteValue.Length);
                                    }
                                }
                                valueType = ParameterValueInfo.ValueType.e_ByteStreamValue;
                                break;
                        }
                        // This adds one entry for every non-input parameter, including cursors, so
                        // the list keeps one entry per command parameter whenever every input type
                        // is matched.
                        paraValueList.Add(new ParameterValueInfo(byteValue, valueType));
                    }  // Output Handling - Struct
                }
            }
        }
        #endregion
        #region Event
        private void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            if (DBTypeExtensionStatus != null)
            {
                // The sender is always this connector, in contrast to the query notifications,
                // which pass the caller's notification object.
                DBTypeExtensionStatus(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
            }
        }
        #endregion

        #endregion
        #endregion
        #endregion

        #region ITcDBSrvConnector
        #region

        /// <summary>
        /// This stays null until Settings is assigned. RingBuffer_Time reads it unconditionally,
        /// and FB_PLCDBCreate_Table reads it when no namespace is given, so both depend on it being
        /// set first.
        /// </summary>
        DBTypeSettings _Settings;
        public DBTypeSettings Settings
        {
            get { return _Settings; }
            // Assigning settings also reloads the connection string builder's entries, so later
            // connection strings reflect them.
            set
            {
                _Settings = value;
                // Assigning null would pass null to ResetEntries, and Dispose later calls Dispose
                // on whatever object is stored here.
                connStrBuilder.ResetEntries(_Settings);
            }
        }

        /// <summary>
        /// Builds an INSERT or UPDATE from the column and value pairs. Columns that are missing
        /// from the schema or flagged read-only are skipped. Values are bound as :p1, :p2, … in the
        /// order they are added. The schema is loaded from the table when none is passed in.
        /// </summary>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            try
            {
                //Check Tablename for SQL compilance
                string tableName_Checked = TableNameCheck(tableName);

                if (schema == null)
                {
                    // GetTableSchema checks the name again. This is harmless, because the check
                    // maps its own output onto itself: a"."b splits into a" and "b, the quotes are
                    // trimmed, and the result is a"."b once more.
                    schema = GetTableSchema(tableName_Checked);
                }

                string where = string.Empty;
                List<string> columns = new List<string>();
                List<string> values = new List<string>();
                List<SQLCommandParameter> paraList = new List<SQLCommandParameter>();

                int paraCnt = 1;

                for (int i = 0; i < columnList.Count; i++)
                {
                    // Column names match exactly and case-sensitively against the schema. Names
                    // not found are skipped without an error, and so are their values.
                    DataSchemaItem item = schema.Find(s => s.ColumnName == columnList[i]);
                    if (item != null && !item.IsReadOnly)
                    {
                        if (writeMode == WriteMode.Update)
                        {
                            // In UPDATE mode a column named Name (in any case) becomes the WHERE
                            // filter, matched with LIKE. Its single quotes are doubled so it stays
                            // inside the literal, and % or _ in the value still act as wildcards.
                            if (string.Compare(item.ColumnName, "Name", true) == 0)
                            {
                                where = "Name like '" + ((string)valueList[i])?.Replace("'", "''") + "'";
                                // The continue keeps the filter column out of the SET list and out
                                // of the bind parameters, so it is never written.
                                continue;
                            }
                            else
                            {
                                columns.Add(columnList[i]);
                            }
                        }
                        else
                        {
                            columns.Add(columnList[i]);
                        }

                        // The parameter name is taken from paraList.Count, not the loop index, so
                        // skipped columns leave no gaps in the numbering.
                        SQLCommandParameter p = new SQLCommandParameter("p" + (paraList.Count + 1).ToString(), (int)item.TcDBSrvColumnType, valueList[i], item.Length);
                        paraList.Add(p);
                        values.Add(":" + p.Name);
                        paraCnt++;
                    }
                }

                ICommand command;
                if (writeMode == WriteMode.Update)
                {
                    // An empty string is passed as the namespace, so the statement refers only to
                    // the checked table name.
                    command = commandBuilder.CreateCommand_UPDATE("", tableName_Checked, columns.ToArray(), values.ToArray(), where);
                }
                else
                {
                    command = commandBuilder.CreateCommand_INSERT("", tableName_Checked, columns.ToArray(), values.ToArray());
                }

                // Only the values are bound. Column names and the WHERE text go into the statement
                // text itself.
                ExecuteQuery(command.CommandString, paraList);
            }
            catch (DBTypeException)
            {
                // Rethrowing with throw keeps the original stack trace. Exceptions of other types
                // are not caught and propagate as well.
                throw;
            }
        }

        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            rowCount = 0;

            try
            {
                //Check Tablename for SQL compilance
                string tableName_Checked = TableNameCheck(tableName);

                // No bind parameters are passed, so the filter conditions are carried entirely by
                // the command text the builder returns.
                ICommand command = commandBuilder.CreateCommand_SELECT("", tableName_Checked, columnList.ToArray(), filter, orderBy, orderType);
                ExecuteQuery(command.CommandString, null, out schema, out data, out rowCount);
            }
            catch (DBTypeException)
            {
                throw;
            }
        }

        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            //Check Tablename for SQL compilance
            string tableName_Checked = TableNameCheck(tableName);

            // With no namespace given, the connection schema setting is used. If that is missing
            // too, the login user is used, which is also the schema owned by that user.
            if (nameSpace == null)
            {
                // When nameSpace is null, Settings must already be assigned, otherwise this line
                // throws NullReferenceException.
                nameSpace = Settings.GetSetting<string>("Connection_Schema");
                if (nameSpace == null)
                {
                    nameSpace = Settings.GetSetting<string>("Authentication_UserID");
                }
            }
            // The checked name goes to CreateTable, which hands it, together with the namespace,
            // to the CREATE TABLE builder.
            CreateTable(tableName_Checked, nameSpace, paraList);
        }

        public void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            // This always ends in NotSupportedException, because CreateDatabase does not support
            // the operation.
            CreateDatabase(connectionString, databaseName);
        }

        /// <summary>
        /// Replaces each {Name} placeholder that appears in the expression with a bind variable
        /// :pN. Numbering counts only the parameters that were actually used. Parameters whose
        /// placeholder is absent are ignored, and RAW or unknown types leave their placeholder text
        /// unchanged.
        /// </summary>
        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            int i = 1;
            List<SQLCommandParameter> para = new List<SQLCommandParameter>();
            SQLCommandParameter p;
            foreach (PLCDBCmdParameterItem item in paraList)
            {
                // The doubled braces in the format string yield literal braces, so for
                // ParameterName x the text searched for is {x}.
                if (sExpression.Contains(string.Format("{{{0}}}", item.ParameterName)))
                {
                    p = null;
                    // The number in name counts only parameters actually bound. Example: with
                    // "a={x} AND b='{y}'", x of type Int32 and y of type String, the text becomes
                    // "a=:p1 AND b=:p2".
                    string name = "p" + i.ToString();

                    switch (item.ParameterType)
                    {
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                            // The sizes passed are the byte widths of the value types; strings and
                            // byte arrays use the caller's ParameterSize.
                            p = new SQLCommandParameter(name, (int)ColumnType.Bit, item.ParameterValue, 1);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                            p = new SQLCommandParameter(name, (int)ColumnType.TinyInt, item.ParameterValue, 1);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                            p = new SQLCommandParameter(name, (int)ColumnType.SmallInt, item.ParameterValue, 2);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                            p = new SQLCommandParameter(name, (int)ColumnType.Integer, item.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                            p = new SQLCommandParameter(name, (int)ColumnType.BigInt, item.ParameterValue, 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                            p = new SQLCommandParameter(name, (int)ColumnType.Real, item.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                            p = new SQLCommandParameter(name, (int)ColumnType.Float, item.ParameterValue, 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
                            // DATETIME is declared with length 4.
                            p = new SQLCommandParameter(name, (int)ColumnType.DateTime, item.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                            // String uses NText and WString uses Text_WStr. ExecuteQuery uses
                            // these numbers to index DBTypes, so those two entries decide the
                            // Oracle text types.
                            p = new SQLCommandParameter(name, (int)ColumnType.NText, item.ParameterValue, (int)item.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                            p = new SQLCommandParameter(name, (int)ColumnType.Text_WStr, item.ParameterValue, (int)item.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
                            p = new SQLCommandParameter(name, (int)ColumnType.Image, item.ParameterValue, (int)item.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Struct:
                            // Struct and unknown types skip the rest of the loop body, so i is not
                            // incremented and the placeholder stays in the SQL text.
                            continue;
                        default:
                            continue;
                    }

                    if (item.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.String || item.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.WString)
                    {
                        // A quoted '{Name}' is replaced including its quotes. Otherwise the bind
                        // variable would sit inside a string literal and be sent as text.
                        if (sExpression.Contains(string.Format("'{{{0}}}'", item.ParameterName)))
                        {
                            sExpression = sExpression.Replace(string.Format("'{{{0}}}'", item.ParameterName), ":" + p.Name);
                        }
                        else
                        {
                            //Add '' to Replace String => Special Case for time/datestring 
                            sExpression = sExpression.Replace(string.Format("{{{0}}}", item.ParameterName), ":" + p.Name);
                        }
                    }
                    else
                    {
                        // Replace changes every occurrence, so a placeholder used twice in the
                        // expression becomes the same bind name twice, while only one parameter is
                        // added.
                        sExpression = sExpression.Replace(string.Format("{{{0}}}", item.ParameterName), ":" + p.Name);
                    }
                    para.Add(p);
                    i++;
                }
            }

            // The expression always runs with return data, so even a statement that returns no
            // rows goes through ExecuteReader.
            ExecuteQuery(sExpression, para, out schema, out data, out rowCount);
        }
        #endregion

        #region FB SQLConnection

        public bool ConnectionOpen
        {
            get
            {
                // Only Open counts. Closed, Broken, Connecting and the missing-connection case all
                // report false.
                return (State == ConnectionState.Open) ? true : false;
            }
        }
        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout)
        {
            // This parameter hides the CommandTimeout property, so the value passed here goes
            // straight to Connect, which stores it.
            Connect(connectionString, CommandTimeout);
        }
        public void FB_SQLConnection_Close()
        {
            Disconnect();
        }
        #endregion

        #region FB SQLCommand

        public void FB_SQLCommand(string sqlCmd)
        {
            // The command runs as a non-query, and the status events of ExecuteQuery report it.
            ExecuteQuery(sqlCmd, null);
        }
        public void FB_SQLCommand(string sqlCmd, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }
        #endregion

        #region FB SQLStoredProcedure

        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;

            // Here the caller decides whether a null output is accepted or rejected with a
            // provider exception.
            ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }
        #endregion

        #region FB NoSQL nyi!

        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            // Both NoSQL overloads always throw NotSupportedException.
            throw new NotSupportedException();
        }
        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Helper

        /// <summary>
        /// Deletes rows whose Timestamp column is older than now minus timespan. Example: a
        /// timespan of 7 days at noon deletes everything before noon seven days earlier.
        /// </summary>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            try
            {
                //Check Tablename for SQL compilance
                string tableName_Checked = TableNameCheck(tableName);

                // The local-time cut-off is computed first and replaced below when UTC mode is
                // configured.
                DateTime time = DateTime.Now.Subtract(timespan);
                // Setting value 1 compares against UTC time. Any other value compares against
                // local time. It must match how the Timestamp column was written, or the cut-off
                // shifts by the UTC offset.
                if (Settings.GetSetting<int>("Helper_TimestampMode") == 1)
                {
                    time = DateTime.UtcNow.Subtract(timespan);
                }

                using (OracleCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandTimeout = CommandTimeout;
                    // The DELETE condition refers to the bind variable :pTS, which the parameter
                    // added below fills in.
                    cmd.CommandText = commandBuilder.CreateCommand_DELETE("", tableName_Checked, "Timestamp < :pTS").CommandString;

                    cmd.Parameters.Clear();
                    // The cut-off is bound as a parameter rather than formatted into the SQL, so
                    // no date literal format is involved.
                    cmd.Parameters.Add("pTS", OracleDbType.Date).Value = time;

                    // The number of deleted rows returned by ExecuteNonQuery is discarded.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (OracleException dbException)
            {
                throw new DBTypeException(dbException.Number, dbException.Errors[0].Number.ToString(), dbException.Message, dbException);
            }
        }

        /// <summary>
        /// Trims the table to at most ringBuffPara rows by deleting the lowest IDs. It assumes an
        /// ID column whose values run contiguously upward from the minimum. Example: 1000 rows,
        /// ringBuffPara 800 and MIN(ID) 5001 give rowsToDelete 200, and the statement deletes ID
        /// &lt; 5201, which is 200 rows if there are no gaps.
        /// </summary>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            try
            {
                //Check Tablename for SQL compilance
                string tableName_Checked = TableNameCheck(tableName);

                int rowsToDelete = 0;
                int minID = 0;
                object o = null;
                using (OracleCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandTimeout = CommandTimeout;
                    // The checked name is placed inside double quotes, the same convention used by
                    // GetTableSchema.
                    cmd.CommandText = string.Format("SELECT COUNT(*) FROM \"{0}\"", tableName_Checked);

                    using (OracleDataReader dr = cmd.ExecuteReader())
                    {
                        // COUNT(*) without GROUP BY always returns exactly one row, so the Read
                        // result is not checked.
                        dr.Read();
                        o = dr.GetValue(0);
                        // COUNT(*) comes back in whatever .NET type the provider chooses, so each
                        // numeric type is unboxed explicitly. A type not listed leaves
                        // rowsToDelete at 0.
                        switch (o.GetType().Name)
                        {
                            case "Int32":
                                // This goes negative when the table holds fewer rows than
                                // ringBuffPara. The delete threshold then falls below MIN(ID) and
                                // nothing is removed.
                                rowsToDelete = (int)o - (int)ringBuffPara;
                                break;
                            case "Int64":
                                rowsToDelete = (int)(Int64)o - (int)ringBuffPara;
                                break;
                            case "Decimal":
                                rowsToDelete = (int)(decimal)o - (int)ringBuffPara;
                                break;
                            case "UInt32":
                                // The subtraction wraps in unsigned arithmetic and the cast
                                // restores the signed difference. Example: 5 rows and ringBuffPara
                                // 10 give 4294967291, which the cast turns into -5.
                                rowsToDelete = (int)((uint)o - ringBuffPara);
                                break;
                            case "UInt64":
                                rowsToDelete = (int)(UInt64)o - (int)ringBuffPara;
                                break;
                            case "Double":
                                rowsToDelete = (int)(Double)o - (int)ringBuffPara;
                                break;
                        }
                    }

                    // The same command object runs the MIN(ID) query; only its text changes, and
                    // it has no parameters.
                    cmd.CommandText = string.Format("SELECT MIN(ID) FROM \"{0}\"", tableName_Checked);
                    using (OracleDataReader dr = cmd.ExecuteReader())
                    {
                        dr.Read();
                        o = dr.GetValue(0);
                        // On an empty table MIN(ID) is DBNull. No case matches, so minID stays
                        // 0 and the threshold becomes a non-positive number.
                        switch (o.GetType().Name)
                        {
                            case "Int32":
                                minID = (int)o;
                                break;
                            case "Int64":
                                minID = (int)(Int64)o;
                                break;
                            case "Decimal":
                                minID = (int)(decimal)o;
                                break;
                            case "UInt32":
                                minID = (int)(uint)o;
                                break;
                            case "UInt64":
                                minID = (int)(UInt64)o;
                                break;
                            case "Double":
                                minID = (int)(Double)o;
                                break;
                        }
                    }

                    // The threshold is a computed integer concatenated into the text, not a bind
                    // variable. Parameters are cleared because the same command object was reused
                    // for the two reads.
                    cmd.CommandText = commandBuilder.CreateCommand_DELETE("", tableName_Checked, "ID < " + (minID + rowsToDelete).ToString()).CommandString;
                    cmd.Parameters.Clear();
                    // As in RingBuffer_Time, the number of deleted rows is not returned to the
                    // caller.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (OracleException dbException)
            {
                throw new DBTypeException(dbException.Number, dbException.Errors[0].Number.ToString(), dbException.Message, dbException);
            }
        }

        // This function will decorate a OracleDataSchema, possibley returned from a SQLStoredProcedure-call or a SQL-query
        // The DriverTypes (OracleDbType) will be analised for NVARCHAR/NCAHR DataTypes
        // All found fields will get the fixed COLUMN-Type WSTRING for transport to PLC/ADS
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
            if (schema != null)
            {
                for (int i = 0; i < schema.Count; i++)
                {
                    // Only NVARCHAR2 and NCHAR columns are changed. All other columns, and any
                    // column with no driver type, keep what getTableSchema set.
                    if (schema[i].DriverType != null && ((OracleDbType)schema[i].DriverType == OracleDbType.NVarchar2 || (OracleDbType)schema[i].DriverType == OracleDbType.NChar))
                    {
                        schema[i].TypeName = "WString";
                        // The length is doubled to count two bytes per character, and with the
                        // size check it is then capped. Example: 50 characters give 100, which
                        // becomes 80 when MaxStringLength is 80.
                        schema[i].Length = schema[i].Length * 2;
                        schema[i].TcDBSrvColumnType = ColumnType.VarChar_WStr;

                        if (withSizeCheck)
                        {
                            if (schema[i].Length > MaxStringLength)
                            {
                                schema[i].Length = MaxStringLength;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a possibly schema-qualified name into the text that callers place between their
        /// own outer double quotes. Every part is first checked for a double quote inside it, and
        /// if one is found an ArgumentException is thrown before any SQL is built. For "a.b" the
        /// result is a"."b, so the caller's "{0}" gives "a"."b". For "s.t.u" the result is s"."t.u,
        /// which gives "s"."t.u". Empty parts from repeated dots are dropped.
        /// </summary>
        private string TableNameCheck(string tableName)
        {
            //Replace Linked Table Seperartor
            string tableName_Checked = string.Empty;
            // RemoveEmptyEntries drops empty parts, so "a..b" is handled like "a.b", and a name of
            // dots only leaves no parts.
            string[] parts = tableName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // Oracle identifiers cannot contain double quotes
                if (part.TrimStart('"').TrimEnd('"').IndexOf('"') >= 0)
                {
                    // The check runs on all parts before any output is built, so nothing partial
                    // is returned when a name is rejected.
                    throw new ArgumentException("Invalid table name.", nameof(tableName));
                }
            }
            if (parts.Length > 1)
            {
                // Only the first part becomes its own quoted identifier. All later parts are
                // joined with plain dots inside the second quoted identifier.
                tableName_Checked = tableName_Checked + parts[0].TrimStart('"').TrimEnd('"') + '"' + '.' + '"';
                for (int i = 1; i < parts.Length; i++)
                {
                    if (i > 1)
                    {
                        tableName_Checked = tableName_Checked + '.';
                    }
                    // Quotes around each later part are trimmed before joining. Example: "S"."T"
                    // becomes S"."T.
                    tableName_Checked = tableName_Checked + parts[i].TrimStart('"').TrimEnd('"');
                }
            }
            else
            {
                // A single-part name keeps its text. Only surrounding quotes are removed by the
                // trim that follows.
                tableName_Checked = tableName;
            }

            // This runs on both branches. It removes leading and trailing quotes, so the callers'
            // outer quotes never end up doubled.
            tableName_Checked = tableName_Checked.TrimStart('"').TrimEnd('"');

            return tableName_Checked;

        }
        #endregion
        #endregion

        #region IDispose
        /// <summary>
        /// Disposes the connection without closing it first and leaves Conn set, so State then
        /// reflects the disposed object.
        /// </summary>
        public void Dispose()
        {
            if (Conn != null)
            {
                // The connection object is disposed but not set to null, so Connect after Dispose
                // sees a non-null Conn and checks its state instead of building a new one.
                Conn.Dispose();
            }

            // The last token source is disposed. Calling ExecuteQuery_NotificationStop afterwards
            // would call Cancel on that disposed source.
            NotificationCts?.Dispose();
            ((IDisposable)ConnectionStringBuilder)?.Dispose();
            // Settings are disposed here, so the DBTypeSettings object assigned to this connector
            // must not be used by anyone else after Dispose.
            Settings?.Dispose();

            // ClassNames is cleared last, so the host cannot look up this extension's class names
            // after disposal.
            ClassNames = null;
        }
        #endregion

        #region OVERRIDES

        public override string ToString()
        {
            // The display name is returned, so logs and lists that call ToString show the same
            // text as Name.
            return Name;
        }
        #endregion
    }
}
