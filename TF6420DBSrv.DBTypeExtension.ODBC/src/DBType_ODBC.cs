/*
 * Connects the database server's connector interfaces to an ODBC data source through one
 * OdbcConnection, which Connect opens and Disconnect or Dispose release; every query method works
 * on that connection, so Connect has to run first. Plain queries, stored procedures and the
 * function-block helpers all build OdbcCommands with the timeout stored by Connect. They read
 * results into a DataSchema from getTableSchema plus a list of row arrays from GetDataValues, and
 * read stored-procedure parameters into byte buffers in GetParameterValues. ODBC errors are
 * rethrown as DBTypeException carrying the first SQLState, and query outcomes are reported through
 * the DBTypeExtensionStatus event. A streaming query sends rows in batches through two
 * notification events and can be cancelled from another caller through the shared NotificationCts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using System.Threading;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    /// <summary>
    /// Implements three interfaces on one object, so the IDBType members, the IDBConnector settings
    /// and the function-block style methods all share the same connection, command builder and
    /// character set.
    /// </summary>
    public class DBType_ODBC : IDBType, IDBConnector, ITcDBSrvConnector
    {
        /// <summary>
        /// Replaced by a new source at the start of every ExecuteQuery_Notification call;
        /// ExecuteQuery_NotificationStop cancels whichever source is current, and the row loop of
        /// the running query checks it after each row.
        /// </summary>
        private CancellationTokenSource NotificationCts;

        /// <summary>
        /// Null until Connect creates it and again after Disconnect; State reports Broken while it
        /// is null. The query methods expect an open connection here.
        /// </summary>
        protected OdbcConnection Conn;
        /// <summary>
        /// Exposed through ConnectionStringBuilder; the Settings setter resets its entries from the
        /// new settings object.
        /// </summary>
        private ConnectionStringBuilder_ODBC connStrBuilder;
        /// <summary>
        /// Supplies the DBTypes and ColumnTypes tables that parameter TypeIDs index into, and
        /// builds the SELECT, INSERT, UPDATE, DELETE and CREATE TABLE statements used by the
        /// function-block methods.
        /// </summary>
        protected SQLCommandBuilder_ODBC commandBuilder;

        /// <summary>
        /// Supplies QuotationMark, LimitExp and LimitExpAtEnd, which decide how identifiers are
        /// quoted and where the row-limit expression goes in generated SQL; CheckTableName also
        /// trims with the same quotation mark.
        /// </summary>
        protected OdbcCharSet SQLCmdCharSet;
        /// <summary>
        /// Created on first use by WStringSupport and only appended to afterwards, so entries from
        /// earlier schemas stay in the list.
        /// </summary>
        protected List<StringColumnInfo> StringColumnList;
        private DBTypeSettings _Settings;

        /// <summary>
        /// Holds the table named by the last statement that GetCommandSchema could parse as a
        /// SELECT, or empty when parsing failed; WStringSupport records columns only while it is
        /// non-empty.
        /// </summary>
        protected string _tableNameForSchema = string.Empty;

        public DBType_ODBC()
        {
            connStrBuilder = new ConnectionStringBuilder_ODBC();
            commandBuilder = new SQLCommandBuilder_ODBC();
            // Fixed at construction; because the field is protected, a derived connector can
            // replace it before any SQL is generated.
            SQLCmdCharSet = new OdbcCharSet(' ', "LIKE", "", false);

            // Maps each class role to a type name; GetType() makes a derived connector report its
            // own class name for the Connector role, while the other two entries stay fixed.
            ClassNames = new ClassDictionary(new KeyValuePair<ClassType, string>[]
            {
                new(ClassType.Connector, GetType().Name),
                new(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_ODBC).Name),
                new(ClassType.CommandBuilder, typeof(SQLCommandBuilder_ODBC).Name)
            });
        }

        #region IDBType implementation
        /// <summary>
        /// Identifies this connector type; derived types can override it together with Name and
        /// Description.
        /// </summary>
        public virtual int DBTypeID => 17;

        public virtual string Name => "ODBC";

        public virtual string Description => "TF6420 Database Server Connector (\"ODBC\")";

        public virtual bool CESupported => false;

        public virtual ClassDictionary ClassNames { get; protected set; }

        /// <summary>
        /// Both interface flags are combined so a caller can use either call style on this
        /// connector.
        /// </summary>
        public virtual DBType_Interface InterfaceType => DBType_Interface.IDBConnector | DBType_Interface.ITcDBSrvConnector;

        /// <summary>
        /// Raised through OnDBTypeExtensionStatus with the executed SQL text as additional info,
        /// after a query succeeds or when it fails.
        /// </summary>
        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        public virtual IConnectionStringBuilder ConnectionStringBuilder => connStrBuilder;

        /// <summary>
        /// Creates the connection object only when none exists, so the connection string is used on
        /// the first Connect or after Disconnect has cleared Conn; a repeated Connect without
        /// Disconnect keeps the earlier object and string.
        /// </summary>
        public virtual void Connect(string connectionString, int cmdTimeout)
        {
            try
            {
                if (Conn == null) Conn = new OdbcConnection(connectionString);

                // Stored before Open, so the timeout is kept even when opening fails.
                CommandTimeout = cmdTimeout;

                Conn.Open();

            }
            catch (OdbcException ex)
            {
                // Every ODBC failure in this class is translated the same way: the first driver
                // error's SQLState becomes the code text, and without driver errors the numeric
                // ErrorCode is used as text instead.
                if (ex.Errors != null && ex.Errors.Count > 0)
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                else
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Errors while closing are swallowed; Conn becomes null only when both Close and Dispose
        /// complete, so a later Connect builds a fresh connection object.
        /// </summary>
        public virtual void Disconnect()
        {
            try
            {
                if (Conn != null)
                {
                    Conn.Close();
                    Conn.Dispose();
                    Conn = null;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Reports Broken rather than Closed when no connection object exists, which also makes
        /// ConnectionOpen false.
        /// </summary>
        public virtual ConnectionState State
        {
            get
            {
                if (Conn != null) return Conn.State;
                else return ConnectionState.Broken;
            }
        }

        /// <summary>
        /// Set only by Connect; applied to commands in ExecuteQuery, GetSPTableSchema, the
        /// stored-procedure runner, the notification query and the ring-buffer helpers, while
        /// GetCommandSchema leaves its command at the default timeout.
        /// </summary>
        public virtual int CommandTimeout
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds a SELECT that places LimitExp before or after the table depending on
        /// LimitExpAtEnd and wraps the cleaned name in quotation marks. For input QdbQ.QtblQ, where
        /// Q is the quotation mark, CheckTableName returns dbQ.Qtbl, and the command reads SELECT
        /// ... * FROM QdbQ.QtblQ; the schema then comes from GetCommandSchema.
        /// </summary>
        public virtual DataSchema GetTableSchema(string tableName)
        {
            StringBuilder sqlCmd = new("SELECT ");
            string stmTableName = CheckTableName(tableName);

            if (!SQLCmdCharSet.LimitExpAtEnd)
                sqlCmd.Append(SQLCmdCharSet.LimitExp);

            sqlCmd.Append(" * FROM ");
            sqlCmd.Append(SQLCmdCharSet.QuotationMark);
            sqlCmd.Append(stmTableName);
            sqlCmd.Append(SQLCmdCharSet.QuotationMark);

            if (SQLCmdCharSet.LimitExpAtEnd)
            {
                sqlCmd.Append(" ");
                sqlCmd.Append(SQLCmdCharSet.LimitExp);
            }

            return GetCommandSchema(sqlCmd.ToString());
        }
        /// <summary>
        /// The mode argument is ignored; both overloads produce the same schema.
        /// </summary>
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            return GetTableSchema(tableName);
        }

        /// <summary>
        /// Executes the statement only to read column metadata: getTableSchema reads the reader's
        /// schema table and no rows are fetched. It also remembers the table name for
        /// WStringSupport. Only OdbcException is translated here; other exceptions reach the caller
        /// unchanged.
        /// </summary>
        public virtual DataSchema GetCommandSchema(string sqlCmd)
        {
            try
            {
                try
                {
                    // Any statement that SQLDataBaseSELECTCommand cannot parse lands in the catch
                    // below, which clears the remembered table name instead of failing the schema
                    // request.
                    SQLDataBaseSELECTCommand cmd = new(sqlCmd);
                    _tableNameForSchema = cmd.DBTable;
                }
                catch
                {
                    _tableNameForSchema = string.Empty;
                }


                using (OdbcCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = sqlCmd;

                    // KeyInfo asks the driver for key and column metadata so the schema table
                    // carries the read-only flag that getTableSchema copies.
                    using (OdbcDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                        return getTableSchema(dr);
                    }
                }
            }
            catch (OdbcException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);

                if (ex.Errors != null && ex.Errors.Count > 0)
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                else
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds a stored-procedure command whose parameters are added in list order, so
        /// paraList[i] and cmd.Parameters[i] refer to the same parameter. Each type comes from
        /// commandBuilder.DBTypes at the parameter's DBParameterTypeID; an index outside that table
        /// throws and is wrapped as an internal error with code 1.
        /// </summary>
        public virtual DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            try
            {
                using (OdbcCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = procedureName;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = CommandTimeout;

                    cmd.Parameters.Clear();

                    for (int i = 0; i < paraList.Count; i++)
                    {
                        cmd.Parameters.Add(paraList[i].ParameterName, commandBuilder.DBTypes[paraList[i].DBParameterTypeID],
                            paraList[i].ParameterValueSize);

                        // A parameter type outside these four cases keeps the default Input
                        // direction of a new OdbcParameter.
                        switch (paraList[i].Type)
                        {
                            case SQLStoredProcedureParameter.ParameterType.Input:
                                cmd.Parameters[i].Direction = System.Data.ParameterDirection.Input;
                                break;
                            case SQLStoredProcedureParameter.ParameterType.Output:
                                cmd.Parameters[i].Direction = System.Data.ParameterDirection.Output;
                                break;
                            case SQLStoredProcedureParameter.ParameterType.InputOutput:
                                cmd.Parameters[i].Direction = System.Data.ParameterDirection.InputOutput;
                                break;
                            case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                                cmd.Parameters[i].Direction = System.Data.ParameterDirection.ReturnValue;
                                break;
                        }

                        // Only Output parameters are left without a value here, so ReturnValue
                        // parameters also receive objParameterValue, used as a single value rather
                        // than an array element.
                        if (cmd.Parameters[i].Direction != System.Data.ParameterDirection.Output)
                            cmd.Parameters[i].Value = paraList[i].objParameterValue;
                    }

                    using (OdbcDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        return getTableSchema(dr);
                    }
                }
            }
            catch (OdbcException ex)
            {
                if (ex.Errors != null && ex.Errors.Count > 0)
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                else
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
            catch (Exception e)
            {
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 1, e.Message, e);
            }
        }

        /// <summary>
        /// Runs the statement as a non-query and discards the outputs; the locals only satisfy the
        /// out parameters of the shared body.
        /// </summary>
        public virtual void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            ExecuteQuery(sqlCmd, paraList, false, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Reads the full result set into schema, rows and row count through GetDataValues.
        /// </summary>
        public virtual void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, paraList, true, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Shared body of both ExecuteQuery overloads. The out values stay null and null unless
        /// withReturnData is true and the reader completes; without return data rowCount is the
        /// number of rows the statement changed.
        /// </summary>
        private void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Assigned before the try block so every out value is set even when an exception
            // leaves the method.
            schema = null;
            data = null;
            rowCount = 0;
            try
            {
                using (OdbcCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.CommandText = sqlCmd;
                    // A null list means the statement runs without parameters, as it does for
                    // FB_SQLCommand and CreateTable.
                    if (paraList != null)
                    {
                        foreach (SQLCommandParameter p in paraList)
                        {
                            // With a ValueLength of 0 the parameter is added without a size,
                            // leaving the size to the driver; otherwise ValueLength becomes the
                            // parameter size. Parameters are positional, so list order must match
                            // the order of the markers in the SQL.
                            if (p.ValueLength != 0)
                                cmd.Parameters.Add(p.Name, commandBuilder.DBTypes[p.TypeID], p.ValueLength).Value = p.Value;
                            else
                                cmd.Parameters.Add(p.Name, commandBuilder.DBTypes[p.TypeID]).Value = p.Value;
                        }
                    }
                    if (withReturnData)
                    {
                        using (OdbcDataReader dr = cmd.ExecuteReader())
                        {
                            GetDataValues(dr, out schema, out data, out rowCount);
                        }
                    }
                    else
                    {
                        // ExecuteNonQuery gives the affected-row count; a negative count from the
                        // driver wraps in the unchecked cast, so -1 turns into 4294967295.
                        rowCount = (uint)cmd.ExecuteNonQuery();
                    }

                    // Reported only after execution and reading have finished without an
                    // exception.
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                }
            }
            catch (OdbcException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);

                if (ex.Errors != null && ex.Errors.Count > 0)
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                else
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
            catch (Exception ex2)
            {
                // Non-ODBC failures, for example a TypeID outside DBTypes, are reported the same
                // way and wrapped as internal errors with code 1.
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 1, ex2.Message, ex2);
            }
        }

        /// <summary>
        /// Raised once per batch of rows collected by ExecuteQuery_Notification, with the batch
        /// start time in file-time ticks.
        /// </summary>
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        /// <summary>
        /// Raised at the start, after each full batch, and at the end or on an ODBC error of
        /// ExecuteQuery_Notification.
        /// </summary>
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;
        /// <summary>
        /// Streams the result in batches of sampleCount rows, with timestamps spaced cycleTime_ms
        /// apart. With sampleCount 10 and cycleTime_ms 100, each batch moves ticks by 10 × 100 × 10
        /// × 1000 = 10,000,000 file-time units, which is one second. With sampleCount 0 the list
        /// never matches, so every row arrives in the final notification.
        /// </summary>
        public virtual void ExecuteQuery_Notification(object statusNotification, object dataNotification,
             uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            uint rowCount_Step = 0;
            try
            {
                long ticks = 0;
                // Created before the command so the catch block can also read the cancellation
                // state; a Stop issued before this line reaches the previous source, not this run.
                NotificationCts = new CancellationTokenSource();

                using (OdbcCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = sqlCmd;
                    cmd.CommandTimeout = CommandTimeout;

                    using (OdbcDataReader dr = cmd.ExecuteReader())
                    {
                        OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

                        DataSchema schema = getTableSchema(dr);

                        List<object[]> data = new();
                        // The start time is the current local time converted to a Windows file
                        // time, in 100-nanosecond units.
                        ticks = DateTime.Now.ToFileTime();
                        uint sampleNo = 0;

                        // The first status notification reports zero rows, before any row is read.
                        OnExecuteQueryStatusNotification(statusNotification, rowCount_Step, false, false, false);
                        while (dr.Read())
                        {
                            object[] values = new object[dr.FieldCount];
                            dr.GetValues(values);
                            data.Add(values);
                            rowCount_Step++;
                            // data.Count equals sampleCount here, so the tick step equals one
                            // batch length times the cycle time.
                            if (sampleCount == data.Count)
                            {
                                OnExecuteQueryStatusNotification(statusNotification, rowCount_Step, false, false, false);
                                OnExecuteQueryNotification(dataNotification, ticks, schema, data);
                                sampleNo++;
                                ticks += (long)data.Count * cycleTime_ms * 10 * 1000;
                                // The list is cleared only after the handler has been invoked, so
                                // a handler that needs the rows later has to copy them.
                                data.Clear();
                            }
                            // Checked after each row has been added, so a stop takes effect at the
                            // next row boundary and rows already collected for a partial batch are
                            // dropped.
                            if (NotificationCts.Token.IsCancellationRequested)
                                break;
                        }

                        // Sends the remaining rows; when the row count is an exact multiple of
                        // sampleCount this notification carries an empty list.
                        if (!NotificationCts.Token.IsCancellationRequested)
                        {
                            sampleNo++;
                            OnExecuteQueryNotification(dataNotification, ticks, schema, data);
                        }

                        // The final status marks the run as done and passes whether it was
                        // cancelled, with the total row count.
                        OnExecuteQueryStatusNotification(statusNotification, rowCount_Step, NotificationCts.Token.IsCancellationRequested, true, false);
                    }
                }
            }
            catch (OdbcException ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                // The error status still reports how many rows were read before the failure;
                // exceptions other than OdbcException skip this status and propagate unchanged.
                OnExecuteQueryStatusNotification(statusNotification, rowCount_Step, NotificationCts.Token.IsCancellationRequested, true, true);

                if (ex.Errors != null && ex.Errors.Count > 0)
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                else
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Has no effect before the first notification query; after a run has ended it only cancels
        /// the stale source.
        /// </summary>
        public virtual void ExecuteQuery_NotificationStop()
        {
            if (NotificationCts != null) NotificationCts.Cancel();
        }

        protected void OnExecuteQueryNotification(object notification, long startTicks, DataSchema schema, List<object[]> data)
        {
            // The notification object, not this connector, is passed as the event sender, which
            // lets a handler tell concurrent requests apart.
            if (QueryDataNotification != null) QueryDataNotification.Invoke(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
        }
        protected void OnExecuteQueryStatusNotification(object notification, uint samples, bool cancel, bool done, bool error)
        {
            // The second argument is the running flag, the inverse of done, so every status except
            // the last one reports a running query.
            if (QueryStatusNotification != null) QueryStatusNotification.Invoke(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
        }

        /// <summary>
        /// Runs the procedure without reading result rows and with dbNullAllowed true, so DBNull
        /// output values become zero-filled buffers.
        /// </summary>
        public virtual void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList,
        out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Same as above but the result set of the last execution is also returned.
        /// </summary>
        public virtual void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList,
             out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Executes the procedure once per array element: the number of runs comes from the first
        /// parameter's nArrayCount, or is 1 when there are no parameters. Every Input or
        /// InputOutput value must be an Array with at least that many elements, since run k uses
        /// element k. paraValueList is rebuilt after every run, so only the last run's parameter
        /// values reach the caller.
        /// </summary>
        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed,
             out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            paraValueList = null;
            schema = null;
            data = null;
            rowCount = 0;
            try
            {
                // Strips the quotation marks so the name goes into the CALL text unquoted.
                string stmProcedure = CheckTableName(procedureName);

                int arrayCount = 1;
                if (paraList.Count > 0) arrayCount = paraList[0].nArrayCount;
                for (int arrayIndex = 0; arrayIndex < arrayCount; arrayIndex++)
                {
                    // The text starts as CALL name ( and is completed below with one marker per
                    // value-carrying parameter and a closing parenthesis.
                    using (OdbcCommand cmd = new($"CALL {stmProcedure} (", Conn))
                    {
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandTimeout = CommandTimeout;

                        cmd.Parameters.Clear();

                        for (int i = 0; i < paraList.Count; i++)
                        {
                            cmd.Parameters.Add(paraList[i].ParameterName, commandBuilder.DBTypes[paraList[i].DBParameterTypeID],
                                paraList[i].ParameterValueSize);

                            switch (paraList[i].Type)
                            {
                                case SQLStoredProcedureParameter.ParameterType.Input:
                                    cmd.Parameters[i].Direction = System.Data.ParameterDirection.Input;
                                    break;
                                case SQLStoredProcedureParameter.ParameterType.Output:
                                    cmd.Parameters[i].Direction = System.Data.ParameterDirection.Output;
                                    break;
                                case SQLStoredProcedureParameter.ParameterType.InputOutput:
                                    cmd.Parameters[i].Direction = System.Data.ParameterDirection.InputOutput;
                                    break;
                                case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                                    cmd.Parameters[i].Direction = System.Data.ParameterDirection.ReturnValue;
                                    break;
                            }

                            // Output and ReturnValue parameters get no value, which matches the
                            // marker count computed below.
                            if ((cmd.Parameters[i].Direction != ParameterDirection.Output) && (cmd.Parameters[i].Direction != ParameterDirection.ReturnValue))
                            {
                                // A non-array value fails the cast and is wrapped as an internal
                                // error with code 1.
                                cmd.Parameters[i].Value = ((Array)paraList[i].objParameterValue).GetValue(arrayIndex); ;
                            }
                        }

                        // Counts only Input and InputOutput parameters. For In, Out, InOut the
                        // count is 2 and the command text becomes CALL name (?,?).
                        if (cmd.Parameters.Count > 0)
                        {
                            int InPara = 0;
                            foreach (OdbcParameter p in cmd.Parameters)
                            {
                                if (p.Direction != ParameterDirection.ReturnValue && p.Direction != ParameterDirection.Output)
                                {
                                    InPara++;
                                }
                            }

                            // string.Join places commas between the repeated markers, so one input
                            // gives a single ? and none gives an empty list.
                            List<char> chars = new();
                            chars.AddRange(Enumerable.Repeat('?', InPara).ToArray());
                            cmd.CommandText += $"{string.Join(",",chars)}";

                        }
                        cmd.CommandText += ")";


                        // The reader is opened on every run because it executes the call; its rows
                        // are read only on the last run and only when result data is wanted.
                        using (OdbcDataReader dr = cmd.ExecuteReader())
                        {
                            // Only need to get last result
                            if (withReturnData && (arrayIndex == arrayCount - 1))
                            {
                                GetDataValues(dr, out schema, out data, out rowCount);
                            }
                        }
                        // Runs after the reader has been disposed, since ODBC fills output
                        // parameter values only once the reader is closed.
                        GetParameterValues(cmd.Parameters, dbNullAllowed, out paraValueList);
                    }
                }
            }
            catch (OdbcException ex)
            {
                if (ex.Errors != null && ex.Errors.Count > 0)
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                else
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
            catch (Exception e)
            {
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 1, e.Message, e);
            }
        }

        /// <summary>
        /// Bulk copy is not available through this connector; callers receive
        /// NotSupportedException.
        /// </summary>
        public virtual void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creating databases is not supported here either; FB_PLCDBCreate_Database forwards to
        /// this method and gets the same exception.
        /// </summary>
        public virtual void CreateDatabase(string connectionString, string databaseName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Turns each column description into a typed command parameter: the TypeID selects an
        /// OdbcType from DBTypes, falling back to Binary when out of range, and that type selects a
        /// ParameterType. The builder then produces the CREATE TABLE statements, and each one is
        /// executed as a separate non-query in order.
        /// </summary>
        public virtual void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            ICommandParameter[] cmdParas = new ICommandParameter[paraList.Count];
            for (int i = 0; i < cmdParas.Length; i++)
            {
                SQLCommandParameter p = paraList[i];

                // Binary and ByteArray are the fallback types, so any OdbcType without a case
                // below, such as Numeric or Timestamp, creates a byte-array column parameter.
                OdbcType cmdType = OdbcType.Binary;

                // TypeID - index for types in SQLCommandBuilder_ODBC.DBTypes - list
                if (p.TypeID < commandBuilder.DBTypes.Length)
                {
                    cmdType = commandBuilder.DBTypes[p.TypeID];
                }
                ParameterType pType = ParameterType.ByteArray;

                switch (cmdType)
                {
                    case OdbcType.BigInt:
                        pType = ParameterType.Int64;
                        break;
                    case OdbcType.Int:
                        pType = ParameterType.Int32;
                        break;
                    case OdbcType.SmallInt:
                        pType = ParameterType.Int16;
                        break;
                    case OdbcType.TinyInt:
                        pType = ParameterType.SByte;
                        break;
                    case OdbcType.Bit:
                        pType = ParameterType.Boolean;
                        break;
                    // Decimal columns are described as 8-byte doubles, the same ParameterType as
                    // Double.
                    case OdbcType.Decimal:
                        pType = ParameterType.Double64;
                        break;
                    case OdbcType.Double:
                        pType = ParameterType.Double64;
                        break;
                    case OdbcType.Real:
                        pType = ParameterType.Single32;
                        break;
                    case OdbcType.DateTime:
                    case OdbcType.Date:
                        pType = ParameterType.DateTime;
                        break;
                    case OdbcType.Char:
                    case OdbcType.Text:
                    case OdbcType.VarChar:
                        pType = ParameterType.String;
                        break;
                    case OdbcType.Binary:
                    case OdbcType.Image:
                    case OdbcType.VarBinary:
                        pType = ParameterType.ByteArray;
                        break;
                    case OdbcType.NChar:
                    case OdbcType.NText:
                    case OdbcType.NVarChar:
                        pType = ParameterType.WString;
                        break;
                }
                // The column type text comes from ColumnTypes at the same TypeID, and ValueLength
                // becomes the declared size.
                ICommandParameterType cmdParaType = commandBuilder.CreateCmdParameterType(pType, commandBuilder.ColumnTypes[p.TypeID], p.ValueLength);

                cmdParas[i] = commandBuilder.CreateCmdParameter(p.Name, p.Name, cmdParaType, p.Value);
            }

            ICommand[] cmds = commandBuilder.CreateCommand_CREATE_TABLE(nameSpace, tableName, cmdParas, true);
            foreach (ICommand c in cmds)
            {
                // A failing statement throws out of the loop, so the statements after it are not
                // executed.
                ExecuteQuery(c.CommandString, null);
            }
        }

        /// <summary>
        /// Builds one DataSchemaItem per row of the reader's schema table, reading fields by
        /// position: 0 as name, 2 as length, 4 as scale, 5 as .NET type, 6 as provider type and 9
        /// as read-only flag. Any exception is swallowed, so the caller can receive a partial or
        /// empty schema without an error.
        /// </summary>
        protected virtual DataSchema getTableSchema(OdbcDataReader dr)
        {
            DataSchema schema = new();

            try
            {
                using (DataTable schemaData = dr.GetSchemaTable())
                {
                    if (schemaData != null)
                    {
                        for (int col = 0; col < schemaData.Rows.Count; col++)
                        {
                            DataSchemaItem item = new();

                            // DBNull is detected by runtime type name; a DBNull field leaves the
                            // item's default value, except scale, which becomes -1 below.
                            if (schemaData.Rows[col].ItemArray[0] != null && schemaData.Rows[col].ItemArray[0].GetType().Name != "DBNull")
                                item.ColumnName = schemaData.Rows[col].ItemArray[0].ToString();

                            if (schemaData.Rows[col].ItemArray[5] != null && schemaData.Rows[col].ItemArray[5].GetType().Name != "DBNull")
                                item.TypeName = ((Type)schemaData.Rows[col].ItemArray[5]).Name;

                            if (schemaData.Rows[col].ItemArray[2] != null && schemaData.Rows[col].ItemArray[2].GetType().Name != "DBNull")
                                item.Length = (int)schemaData.Rows[col].ItemArray[2];

                            if (schemaData.Rows[col].ItemArray[4] != null && schemaData.Rows[col].ItemArray[4].GetType().Name != "DBNull")
                                item.Decimalplaces = (short)schemaData.Rows[col].ItemArray[4];
                            else
                                item.Decimalplaces = -1;

                            if (schemaData.Rows[col].ItemArray[9] != null && schemaData.Rows[col].ItemArray[9].GetType().Name != "DBNull")
                                item.IsReadOnly = (bool)schemaData.Rows[col].ItemArray[9];

                            if (schemaData.Rows[col].ItemArray[6] != null && schemaData.Rows[col].ItemArray[6].GetType().Name != "DBNull")
                                item.DriverType = (OdbcType)schemaData.Rows[col].ItemArray[6];

                            // Only items with a provider type get a column type; a provider type
                            // without a mapping becomes (ColumnType)(-1).
                            if (item.DriverType != null) item.TcDBSrvColumnType = GetColumnType((OdbcType)item.DriverType);


                            // special handling for boolean type
                            if (item.TypeName == "Int16" && item.Length == 1)
                            {
                                item.TypeName = "SByte";
                                item.TcDBSrvColumnType = ColumnType.TinyInt;
                            }

                            schema.Add(item);
                        }
                    }
                }
            }
            catch
            {
            }

            return schema;
        }

        /// <summary>
        /// Maps ODBC types to server column types. Narrow character types map to the N-prefixed
        /// types and wide ones to the _WStr types; Decimal and Numeric map to Money, and every date
        /// or time type maps to DateTime. Any other type yields (ColumnType)(-1), a value no named
        /// member uses here.
        /// </summary>
        protected ColumnType GetColumnType(OdbcType dbType)
        {
            switch (dbType)
            {
                case OdbcType.BigInt:
                    return ColumnType.BigInt;
                case OdbcType.Int:
                    return ColumnType.Integer;
                case OdbcType.SmallInt:
                    return ColumnType.SmallInt;
                case OdbcType.TinyInt:
                    return ColumnType.TinyInt;
                case OdbcType.Bit:
                    return ColumnType.Bit;
                case OdbcType.Decimal:
                case OdbcType.Numeric:
                    return ColumnType.Money;
                case OdbcType.Double:
                    return ColumnType.Float;
                case OdbcType.Real:
                    return ColumnType.Real;
                case OdbcType.DateTime:
                case OdbcType.SmallDateTime:
                case OdbcType.Timestamp:
                case OdbcType.Date:
                case OdbcType.Time:
                    return ColumnType.DateTime;
                case OdbcType.Char:
                    return ColumnType.NChar;
                case OdbcType.Text:
                    return ColumnType.NText;
                case OdbcType.VarChar:
                    return ColumnType.NVarChar;
                case OdbcType.Image:
                    return ColumnType.Image;
                case OdbcType.VarBinary:
                    return ColumnType.VarBinary;
                case OdbcType.Binary:
                    return ColumnType.Binary;
                case OdbcType.NChar:
                    return ColumnType.Char_WStr;
                case OdbcType.NText:
                    return ColumnType.Text_WStr;
                case OdbcType.NVarChar:
                    return ColumnType.VarChar_WStr;
            }
            return (ColumnType)(-1);
        }

        /// <summary>
        /// Reads the schema first and then every remaining row into a new array per row, so
        /// rowCount always equals data.Count and rows do not share storage.
        /// </summary>
        protected virtual void GetDataValues(OdbcDataReader dr, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = getTableSchema(dr);

            rowCount = 0;
            data = new List<object[]>();

            while (dr.Read())
            {
                object[] values = new object[dr.FieldCount];
                dr.GetValues(values);
                data.Add(values);

                rowCount++;
            }
        }

        /// <summary>
        /// Converts parameter values into byte buffers for the caller. Input parameters are
        /// converted by the runtime type of their value, all other directions by their declared
        /// OdbcType. Unmatched types add no entry, so the result can be shorter than the parameter
        /// list, and its positions then no longer match. With dbNullAllowed a null value of the
        /// other directions becomes a zeroed buffer of the parameter's Size.
        /// </summary>
        private void GetParameterValues(OdbcParameterCollection paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            paraValueList = new List<ParameterValueInfo>();
            for (int i = 0; i < paraList.Count; i++)
            {
                // Input parameters are converted by the runtime type of their value, because their
                // declared OdbcType need not match the value the caller supplied.
                if (paraList[i].Direction == ParameterDirection.Input)
                {
                    switch (paraList[i].Value.GetType().Name)
                    {
                        case "Int64":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int64)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "Int32":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((int)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "Int16":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int16)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "SByte":
                            // The sbyte is reinterpreted bit for bit as a byte, so -1 is stored as
                            // 255.
                            paraValueList.Add(new ParameterValueInfo(new byte[] { (byte)(sbyte)paraList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                            break;
                        case "Byte":
                            paraValueList.Add(new ParameterValueInfo(new byte[] { (byte)paraList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                            break;
                        case "Double":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((double)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "Single":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Single)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "DateTime":
                            // Utilities.GetTcDateTimeTicks gives the tick value, and BitConverter
                            // stores it in the machine's byte order, as it does for every numeric
                            // case here.
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)paraList[i].Value)), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "String":
                            // The buffer has the parameter's declared Size; longer encoded text is
                            // cut off at that size.
                            byte[] string_buffer = new byte[paraList[i].Size];
                            byte[] temp = System.Text.Encoding.Default.GetBytes((string)paraList[i].Value);
                            if (temp.Length <= string_buffer.Length)
                            {
                                temp.CopyTo(string_buffer, 0);
                            }
                            else
                            {
                                Array.Copy(temp, string_buffer, string_buffer.Length);
                            }

                            // The last byte is forced to 0 as a terminator, so at most Size-1 text
                            // bytes survive: with Size 5, hello becomes hell followed by a 0 byte.
                            string_buffer[string_buffer.Length - 1] = 0;
                            paraValueList.Add(new ParameterValueInfo(string_buffer, ParameterValueInfo.ValueType.e_StringValue));
                            string_buffer = null;
                            break;
                        case "Byte[]":
                            // Byte arrays are truncated or zero-padded to Size; unlike strings
                            // they get no terminator.
                            byte[] buffer = new byte[paraList[i].Size];
                            byte[] values = (byte[])paraList[i].Value;
                            if (values.Length <= buffer.Length)
                            {
                                values.CopyTo(buffer, 0);
                            }
                            else
                            {
                                Array.Copy(values, buffer, buffer.Length);
                            }

                            paraValueList.Add(new ParameterValueInfo(buffer, ParameterValueInfo.ValueType.e_ByteStreamValue));
                            buffer = null;
                            break;
                    }
                }
                else if (dbNullAllowed && paraList[i].Value is DBNull)
                {
                    // The buffer has the parameter's Size and stays all zeros; the value type is
                    // chosen from the declared OdbcType so the caller can interpret the empty
                    // value.
                    paraValueList.Add(new ParameterValueInfo(new byte[paraList[i].Size], paraList[i].OdbcType switch
                    {
                        OdbcType.TinyInt => ParameterValueInfo.ValueType.e_OneByteValue,
                        OdbcType.Char or OdbcType.VarChar => ParameterValueInfo.ValueType.e_StringValue,
                        OdbcType.Binary or OdbcType.VarBinary => ParameterValueInfo.ValueType.e_ByteStreamValue,
                        _ => ParameterValueInfo.ValueType.e_StandardDatatype
                    }));
                }
                else
                {
                    // Output, InputOutput and ReturnValue values are read by declared OdbcType,
                    // because the driver fills them with the type it was given.
                    switch (paraList[i].OdbcType)
                    {
                        case OdbcType.BigInt:
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int64)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case OdbcType.Int:
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((int)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case OdbcType.SmallInt:
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int16)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case OdbcType.TinyInt:
                            // The driver returns a TinyInt output value boxed as Byte.
                            paraValueList.Add(new ParameterValueInfo(new byte[] { (byte)paraList[i].Value }, ParameterValueInfo.ValueType.e_OneByteValue));
                            break;
                        case OdbcType.Decimal:
                            // Decimal values are converted to double before being stored, so
                            // digits beyond double precision are lost.
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((double)(decimal)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case OdbcType.Double:
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((double)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case OdbcType.Real:
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Single)paraList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case OdbcType.Date:
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)paraList[i].Value)), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case OdbcType.Char:
                        case OdbcType.VarChar:

                            byte[] string_buffer = new byte[paraList[i].Size];
                            // Same truncation and terminator rule as for Input strings.
                            byte[] temp = System.Text.Encoding.Default.GetBytes((string)paraList[i].Value);
                            if (temp.Length <= string_buffer.Length)
                            {
                                temp.CopyTo(string_buffer, 0);
                            }
                            else
                            {
                                Array.Copy(temp, string_buffer, string_buffer.Length);
                            }

                            string_buffer[string_buffer.Length - 1] = 0;
                            paraValueList.Add(new ParameterValueInfo(string_buffer, ParameterValueInfo.ValueType.e_StringValue));
                            string_buffer = null;
                            break;
                        case OdbcType.Binary:
                        case OdbcType.VarBinary:
                            {
                                byte[] buffer = new byte[paraList[i].Size];
                                byte[] values = (byte[])paraList[i].Value;
                                if (values.Length <= buffer.Length)
                                {
                                    values.CopyTo(buffer, 0);
                                }
                                else
                                {
                                    Array.Copy(values, buffer, buffer.Length);
                                }

                                paraValueList.Add(new ParameterValueInfo(buffer, ParameterValueInfo.ValueType.e_ByteStreamValue));
                                buffer = null;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Removes quotation marks and re-quotes only the first dot, so the caller can wrap the
        /// result in one outer pair of marks. With Q as the mark, QdbQ.QtblQ becomes dbQ.Qtbl;
        /// a.b.c becomes aQ.Qb.c, leaving the later dots unquoted. A name without a dot is returned
        /// with leading and trailing marks trimmed.
        /// </summary>
        protected virtual string CheckTableName(string tableName)
        {
            string cleanName = string.Empty;
            // RemoveEmptyEntries drops empty parts, so .tbl counts as a single part and goes
            // through the else branch unchanged apart from the final trim.
            string[] dbTable = tableName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (dbTable.Length > 1)
            {
                // catalog/schema required
                cleanName = dbTable[0].TrimStart(SQLCmdCharSet.QuotationMark).TrimEnd(SQLCmdCharSet.QuotationMark) + "" + SQLCmdCharSet.QuotationMark + "." + SQLCmdCharSet.QuotationMark;

                for (int i = 1; i < dbTable.Length; i++)
                {
                    if (i > 1) cleanName += ".";

                    cleanName += dbTable[i].TrimStart(SQLCmdCharSet.QuotationMark).TrimEnd(SQLCmdCharSet.QuotationMark);
                }
            }
            else
            {
                cleanName = tableName;
            }
            cleanName = cleanName.TrimStart(SQLCmdCharSet.QuotationMark).TrimEnd(SQLCmdCharSet.QuotationMark);

            return cleanName;
        }

        /// <summary>
        /// The connector itself is passed as the sender of status events.
        /// </summary>
        private void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            if (DBTypeExtensionStatus != null)
                DBTypeExtensionStatus.Invoke(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
        }

        #endregion

        #region IDBConnector
        /// <summary>
        /// Assigning settings also resets the connection string builder's entries from them;
        /// RingBuffer_Time reads Helper_TimestampMode from this object and Dispose disposes it.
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
                connStrBuilder.ResetEntries(_Settings);
            }
        }
        #endregion

        #region FBBlock Interface
        /// <summary>
        /// Writes one row from parallel lists, where valueList[i] belongs to columnList[i]. A
        /// missing schema is fetched with GetTableSchema first. Columns that the schema does not
        /// contain under exactly the same name, or that it marks read-only, are skipped without an
        /// error. Update mode turns the Name column into the WHERE condition and appends the row
        /// when no row matched.
        /// </summary>
        public virtual void FB_PLCDBWrite(string tableName, WriteMode writeMode,
            List<string> columnList, List<object> valueList,
            DataSchema schema)
        {
            try
            {
                if (schema == null)
                {
                    schema = GetTableSchema(tableName);
                }

                string condtition = String.Empty;

                List<string> colList = new();
                List<string> paraMarkList = new();
                List<SQLCommandParameter> sqlParaList = new();

                for (int i = 0; i < columnList.Count; i++)
                {
                    // The name comparison is case-sensitive, unlike the check for the Name column
                    // below.
                    DataSchemaItem column = schema.Find(s => s.ColumnName == columnList[i]);
                    if ((column != null) && !column.IsReadOnly)
                    {
                        if (writeMode == WriteMode.Update)
                        {
                            // In update mode the column named "Name" (case-insensitive)
                            // becomes the WHERE condition, Name LIKE the value with single quotes
                            // doubled, instead of a SET column.
                            if (String.Compare(column.ColumnName, "Name", true) == 0)
                            {
                                // Quotes in the value are doubled, so O'Brien becomes 'O''Brien';
                                // the value must be a string for the cast to succeed.
                                condtition = String.Format("{0}Name{0} like '{1}'", SQLCmdCharSet.QuotationMark, ((string)valueList[i])?.Replace("'", "''"));
                            }
                            else
                            {
                                colList.Add(columnList[i]);
                            }
                        }
                        else
                            colList.Add(columnList[i]);

                        // A parameter and a marker are added for every column taken into colList;
                        // Name in update mode is in the condition already. The parameter's type is
                        // the column's ColumnType value and its size is the column length.
                        if (colList.Count > paraMarkList.Count)
                        {
                            // The parameter is positional and its type id is the column's
                            // ColumnType value, so sqlParaList stays in the same order as colList
                            // and the markers.
                            sqlParaList.Add(new SQLCommandParameter("?", (int)column.TcDBSrvColumnType, valueList[i], column.Length));

                            paraMarkList.Add("?");
                        }
                    }
                }

                ICommand cmd;
                if (writeMode == WriteMode.Update)
                    cmd = commandBuilder.CreateCommand_UPDATE("", tableName, colList.ToArray(), paraMarkList.ToArray(), condtition);
                else
                    cmd = commandBuilder.CreateCommand_INSERT("", tableName, colList.ToArray(), paraMarkList.ToArray());

                // The private overload is called so the affected-row count is available for the
                // fallback below.
                ExecuteQuery(cmd.CommandString, sqlParaList, false, out _, out _, out uint rowCount);
                // Update inserts the row when no row has its name (WriteMode.Update of the contract).
                if (writeMode == WriteMode.Update && rowCount == 0)
                    FB_PLCDBWrite(tableName, WriteMode.Append, columnList, valueList, schema);
            }
            catch (DBTypeException)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the SELECT from the column list, filter and ordering through the command builder
        /// with an empty namespace, then returns the schema, rows and row count read by
        /// ExecuteQuery.
        /// </summary>
        public virtual void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType,
            List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            rowCount = 0;
            try
            {
                ICommand cmd = commandBuilder.CreateCommand_SELECT("", tableName, columnList.ToArray(), filter, orderBy, orderType);

                ExecuteQuery(cmd.CommandString, null, out schema, out data, out rowCount);
            }
            catch (DBTypeException)
            {
                throw;
            }
        }

        /// <summary>
        /// Forwards to CreateTable, which maps column types and executes the generated statements.
        /// </summary>
        public virtual void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            CreateTable(tableName, nameSpace, paraList);
        }

        /// <summary>
        /// Forwards to CreateDatabase, which throws NotSupportedException.
        /// </summary>
        public virtual void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            CreateDatabase(connectionString, databaseName);
        }

        /// <summary>
        /// Replaces {Name} placeholders with positional markers and orders the parameters by where
        /// each placeholder occurs in the original text. For WHERE a={x} AND b='{y}' AND c={x} the
        /// dictionary holds x, y, x by position, and the SQL becomes WHERE a=? AND b=? AND c=?,
        /// with the quotes around {y} removed. Parameter names must be distinct, because a repeated
        /// name adds the same positions again and Dictionary.Add rejects duplicate keys.
        /// </summary>
        public virtual void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            Dictionary<int, SQLCommandParameter> paraDict = new();

            foreach (PLCDBCmdParameterItem pi in paraList)
            {
                // The doubled braces in the format string produce literal braces, so a parameter
                // named x gives {x}.
                string par = string.Format("{{{0}}}", pi.ParameterName);

                if (sExpression.Contains(par))
                {
                    string mark = "?";
                    int paraType = 0;
                    int paraLength = 0;

                    int index = 0;

                    switch (pi.ParameterType)
                    {
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.NULL:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Struct:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.XMLTAGName:
                            // continue applies to the foreach, so these items add no parameter.
                            continue;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                            paraType = (int)ColumnType.Bit; // Bit
                            paraLength = 1;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                            paraType = (int)ColumnType.TinyInt; // Int8
                            paraLength = 1;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
                            paraType = (int)ColumnType.DateTime; // Date
                            paraLength = 4;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                            paraType = (int)ColumnType.SmallInt; // Int16
                            paraLength = 2;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                            paraType = (int)ColumnType.Integer; // Int32
                            paraLength = 4;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                            paraType = (int)ColumnType.BigInt; // Int64
                            paraLength = 8;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Money:
                            paraType = (int)ColumnType.Money; // Decimal
                            paraLength = 8;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                            paraType = (int)ColumnType.Float; // Double
                            paraLength = 8;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                            paraType = (int)ColumnType.Real; // Single
                            paraLength = 4;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                            // Both string kinds use the parameter's declared size as the length,
                            // which later becomes the size of the ODBC parameter.
                            paraType = (int)ColumnType.NText;
                            paraLength = (int)pi.ParameterSize;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                            paraType = (int)ColumnType.Text_WStr;
                            paraLength = (int)pi.ParameterSize;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
                            paraType = (int)ColumnType.Binary;
                            paraLength = (int)pi.ParameterSize;
                            break;
                    }

                    // Positions come from the unchanged expression; advancing by the placeholder
                    // length keeps occurrences from overlapping.
                    while ((index = sExpression.IndexOf(par, index, StringComparison.InvariantCulture)) != -1)
                    {
                        paraDict.Add(index, new SQLCommandParameter(mark, paraType, pi.ParameterValue, paraLength));

                        index += par.Length;
                    }

                }
            }

            // Runs after all positions are collected, because each replacement shortens the
            // expression and would shift later positions.
            foreach (PLCDBCmdParameterItem pi in paraList)
            {
                string par = string.Format("{{{0}}}", pi.ParameterName);
                if (sExpression.Contains("\'" + par + "\'"))
                {
                    // Replacing the quoted form removes the surrounding quotes, so the value is
                    // bound as a parameter rather than left inside a string literal.
                    sExpression = sExpression.Replace("\'" + par + "\'", "?");
                }
                else
                {
                    sExpression = sExpression.Replace(par, "?");
                }
            }


            List<SQLCommandParameter> sParaList = new();
            // Sorting by position makes the parameter order follow the order of the ? markers in
            // the rewritten SQL.
            foreach (KeyValuePair<int, SQLCommandParameter> pi in paraDict.OrderBy(p => p.Key))
            {
                sParaList.Add(pi.Value);
            }

            ExecuteQuery(sExpression, sParaList, out schema, out data, out rowCount);
        }
        #endregion

        #region FBBlock - Compatible SQL Interface to TF6420 Database Server
        // SQLConnection - DBType Data Layer Interconnect
        public bool ConnectionOpen => State == ConnectionState.Open;

        /// <summary>
        /// The parameter name hides the CommandTimeout property inside this method; the value is
        /// passed on to Connect, which stores it.
        /// </summary>
        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout)
        {
            Connect(connectionString, CommandTimeout);
        }

        public void FB_SQLConnection_Close()
        {
            // Errors while closing are swallowed by Disconnect.
            Disconnect();
        }

        // SQLCommand - TwinCAT PLC Database Server Data Layer Interconnect
        public void FB_SQLCommand(string sqlCmd)
        {
            // Runs the SQL text without parameters and discards any result.
            ExecuteQuery(sqlCmd, null);
        }
        public void FB_SQLCommand(string sqlCmd,
            out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Runs the SQL text without parameters and returns the full result.
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }

        // SQLStoredProcedure - TwinCAT PLC Database Server Data Layer Interconnect
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed,
            out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;

            // The caller decides dbNullAllowed, unlike the IDBType overloads, which always pass
            // true.
            ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed,
             out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Same as above, with the last execution's result rows returned as well.
            ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        // NoSQL - not supported by ODBC
        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            // The NoSQL entry points of the shared interface are not available through ODBC.
            throw new NotSupportedException();
        }

        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region FBBlock - Helper - RingBuffer
        /// <summary>
        /// Deletes every row whose Timestamp column is older than now minus timespan;
        /// Helper_TimestampMode 1 measures from UTC, any other value from local time. With a
        /// one-hour span at 12:00, rows with Timestamp before 11:00 are deleted.
        /// </summary>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            try
            {
                string stmTableName = CheckTableName(tableName);

                DateTime timeStamp = DateTime.Now.Subtract(timespan);
                if (Settings.GetSetting<int>("Helper_TimestampMode") == 1) timeStamp = DateTime.UtcNow.Subtract(timespan);

                using (OdbcCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandTimeout = CommandTimeout;


                    cmd.CommandText = commandBuilder.CreateCommand_DELETE("", stmTableName, $"{SQLCmdCharSet.QuotationMark}Timestamp{SQLCmdCharSet.QuotationMark} < ?").CommandString;

                    cmd.Parameters.Clear();
                    // The cutoff is bound as a DateTime parameter instead of being formatted into
                    // the SQL text.
                    cmd.Parameters.Add("?", OdbcType.DateTime).Value = timeStamp;
                    cmd.ExecuteNonQuery();
                }

            }
            catch (OdbcException ex)
            {
                if (ex.Errors != null && ex.Errors.Count > 0)
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                else
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Keeps the newest ringBuffPara rows by ID, treating IDs as consecutive from the minimum.
        /// With 120 rows, IDs 1 to 120 and a limit of 100, the excess is 20, the minimum is 1, and
        /// DELETE removes ID &lt; 21. When the table holds no more rows than the limit, the excess
        /// is zero or negative and nothing at or above the minimum ID is deleted.
        /// </summary>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            try
            {
                string stmTableName = CheckTableName(tableName);

                int cmdNumberEntries = 0;
                int cmdIDFirst = 0;

                object value = null;

                using (OdbcCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandTimeout = CommandTimeout;

                    cmd.CommandText = $"SELECT COUNT(*) FROM {SQLCmdCharSet.QuotationMark}{stmTableName}{SQLCmdCharSet.QuotationMark}";

                    using (OdbcDataReader dr = cmd.ExecuteReader())
                    {
                        dr.Read();
                        value = dr.GetValue(0);
                        // The type of COUNT(*) depends on the driver, so the value is converted by
                        // its runtime type; a type without a case leaves the excess at 0.
                        switch (value.GetType().Name)
                        {
                            case "Int32":
                                cmdNumberEntries = (int)value - (int)ringBuffPara;
                                break;
                            case "Int64":
                                cmdNumberEntries = (int)(Int64)value - (int)ringBuffPara;
                                break;
                            case "Decimal":
                                cmdNumberEntries = (int)(decimal)value - (int)ringBuffPara;
                                break;
                            case "UInt32":
                                // The subtraction is done in uint and wraps before the cast, so 5
                                // rows with a limit of 10 give 4294967291, which the unchecked
                                // cast turns back into -5.
                                cmdNumberEntries = (int)((UInt32)value - ringBuffPara);
                                break;
                            case "UInt64":
                                cmdNumberEntries = (int)(UInt64)value - (int)ringBuffPara;
                                break;
                            case "Double":
                                cmdNumberEntries = (int)(double)value - (int)ringBuffPara;
                                break;
                        }
                    }

                    // min ID
                    cmd.CommandText = $"SELECT MIN({SQLCmdCharSet.QuotationMark}ID{SQLCmdCharSet.QuotationMark}) FROM {SQLCmdCharSet.QuotationMark}{stmTableName}{SQLCmdCharSet.QuotationMark}";
                    using (OdbcDataReader dr = cmd.ExecuteReader())
                    {
                        dr.Read();
                        value = dr.GetValue(0);
                        // On an empty table MIN returns DBNull, which matches no case, so the
                        // first ID stays 0.
                        switch (value.GetType().Name)
                        {
                            case "Int32":
                                cmdIDFirst = (int)value;
                                break;
                            case "Int64":
                                cmdIDFirst = (int)(Int64)value;
                                break;
                            case "Decimal":
                                cmdIDFirst = (int)(decimal)value;
                                break;
                            case "UInt32":
                                cmdIDFirst = (int)(UInt32)value;
                                break;
                            case "UInt64":
                                cmdIDFirst = (int)(UInt64)value;
                                break;
                            case "Double":
                                cmdIDFirst = (int)(double)value;
                                break;
                        }
                    }

                    // The ID bound is formatted into the SQL text, so the command needs no
                    // parameters; Clear drops nothing, since none were added to this command.
                    cmd.CommandText = commandBuilder.CreateCommand_DELETE("", stmTableName, $"{SQLCmdCharSet.QuotationMark}ID{SQLCmdCharSet.QuotationMark} < {cmdIDFirst + cmdNumberEntries}").CommandString;
                    cmd.Parameters.Clear();
                    cmd.ExecuteNonQuery();
                }

            }
            catch (OdbcException ex)
            {
                if (ex.Errors != null && ex.Errors.Count > 0)
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                else
                    throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
        }
        #endregion


        #region FBBlock - WSTRING Support

        /// <summary>
        /// For every column whose .NET type name is String, records its position, column name and
        /// the table remembered by the last GetCommandSchema call. Nothing is recorded when that
        /// call could not parse a table name. Entries are only appended, so repeated calls add the
        /// same columns again.
        /// </summary>
        public virtual void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
            if (schema != null)
            {
                foreach (DataSchemaItem column in schema)
                {
                    if ((column.TypeName == "String") && !string.IsNullOrEmpty(_tableNameForSchema))
                    {
                        if (StringColumnList == null) StringColumnList = new List<StringColumnInfo>();

                        StringColumnList.Add(new StringColumnInfo(schema.IndexOf(column), _tableNameForSchema, column.ColumnName));
                    }
                }
            }
        }
        /// <summary>
        /// Identifies a string column by its schema index plus the table and column names it came
        /// from.
        /// </summary>
        protected struct StringColumnInfo
        {
            public int Index;
            public string TableName;
            public string ColumnName;

            public StringColumnInfo(int i, string table, string column)
            {
                Index = i;
                TableName = table;
                ColumnName = column;
            }
        }
        #endregion


        /// <summary>
        /// Disposes the connection without setting Conn to null, disposes the notification source,
        /// connection string builder and settings, and clears ClassNames, so the object is not
        /// meant to be used afterwards.
        /// </summary>
        public void Dispose()
        {
            if (Conn != null) Conn.Dispose();
            NotificationCts?.Dispose();
            ((IDisposable)ConnectionStringBuilder)?.Dispose();

            Settings?.Dispose();
            ClassNames = null;
        }

        /// <summary>
        /// Returns the connector name, ODBC unless a derived type overrides Name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

    }
}
