/*
 * Connects the host to Microsoft SQL Server through Microsoft.Data.SqlClient, keeping one
 * SqlConnection in Conn that Connect opens and that the schema, query, stored-procedure and
 * ring-buffer methods all use. Connect must run before any method that calls Conn.CreateCommand;
 * CreateDatabase and the bulk-copy methods instead open their own connection from a connection
 * string they are given. The public FB_ and ExecuteQuery/ExecuteStoredProcedure overloads all pass
 * into two private workers, which read rows through GetDataValues, column metadata through
 * getTableSchema, and output parameters through GetParameterValues, which packs them into byte
 * arrays. Each caught SqlException is rethrown as a DBTypeException carrying its number, state and
 * message, and several paths raise status events before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using TF6420DBSrv.DBTypeDefinition;

using Microsoft.Data.SqlClient;

namespace TF6420DBSrv.DBTypeExtension.MsSQL
{
    /// <summary>
    /// An instance keeps state between calls: the open connection in Conn, the timeout stored by
    /// Connect, and the stop flag shared by ExecuteQuery_Notification and
    /// ExecuteQuery_NotificationStop.
    /// </summary>
    public class DBType_MsSQL : IDBType, IDBConnector, ITcDBSrvConnector
    {
        /// <summary>
        /// ExecuteQuery_Notification clears this flag when it starts and tests it after each row.
        /// ExecuteQuery_NotificationStop sets it, so a stop takes effect after the row being read.
        /// </summary>
        bool cancelNotification;
        /// <summary>
        /// Null until Connect creates it, and null again after a successful Disconnect; every
        /// method that calls Conn.CreateCommand or passes Conn to a SqlCommand needs it to be set
        /// and open.
        /// </summary>
        SqlConnection Conn;
        ConnectionStringBuilder_MsSQL connStrBuilder;
        /// <summary>
        /// Supplies the DBTypes table, which maps numeric type IDs to SqlDbType, and builds the
        /// CREATE, INSERT, UPDATE, SELECT and DELETE statement text used below.
        /// </summary>
        SQLCommandBuilder_MsSQL commandBuilder;
        /// <summary>
        /// Backing field for Settings; RingBuffer_Time reads the Helper_TimestampMode entry from
        /// it.
        /// </summary>
        DBTypeSettings _Settings;

        /// <summary>
        /// The class names registered here identify the connector, connection string builder and
        /// command builder classes to the host under each ClassType.
        /// </summary>
        public DBType_MsSQL()
        {
            // Both builders are created once and kept for the life of the instance; the Settings
            // setter later pushes entries into connStrBuilder.
            this.connStrBuilder = new ConnectionStringBuilder_MsSQL();
            this.commandBuilder = new SQLCommandBuilder_MsSQL();
            // The Connector entry uses GetType().Name, so a derived class registers under its own
            // name, while the other two entries are fixed type names.
            this.ClassNames = new ClassDictionary(new KeyValuePair<ClassType, string>[] 
                {
                    new KeyValuePair<ClassType, string>(ClassType.Connector, GetType().Name),
                    new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_MsSQL).Name),
                    new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_MsSQL).Name)
                });
        }

        #region IDBType
        public int DBTypeID
        {
            get { return 2; }
        }

        public string Name
        {
            get { return "MS SQL Server"; }
        }

        public string Description
        {
            get { return "TF6420 Database Server Connector (\"Microsoft SQL Server\")"; }
        }

        public bool CESupported
        {
            get { return false; }
        }

        /// <summary>
        /// Filled by the constructor and set to null by Dispose.
        /// </summary>
        public ClassDictionary ClassNames { get; private set; }
        #endregion

        #region IDBConnector
        public DBType_Interface InterfaceType
        {
            // The two flags are combined bitwise so a caller can test for either interface in one
            // value.
            get { return DBType_Interface.IDBConnector | DBType_Interface.ITcDBSrvConnector; }
        }

        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        public IConnectionStringBuilder ConnectionStringBuilder
        {
            get { return this.connStrBuilder; }
        }

        /// <summary>
        /// If Conn already exists, no new SqlConnection is made and connectionString is ignored;
        /// only Open is called again on the existing object.
        /// </summary>
        public void Connect(string connectionString, int cmdTimeout)
        {
            try
            {
                if (this.Conn == null)
                {
                    this.Conn = new SqlConnection(connectionString);
                }

                // The timeout is stored before Open, so it is kept even when Open throws; each
                // command created later copies it.
                this.CommandTimeout = cmdTimeout;

                this.Conn.Open();
            }
            catch (SqlException ex)
            {
                // Only SqlException is converted; any other exception from the constructor or Open
                // propagates unchanged.
                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Every exception from Close or Dispose is swallowed; Conn is set to null only if both
        /// calls return normally.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (this.Conn != null)
                {
                    this.Conn.Close();
                    this.Conn.Dispose();

                    this.Conn = null;
                }
            }
            catch { }
        }

        public ConnectionState State
        {
            // Reports Broken when there is no connection object, so ConnectionOpen is false both
            // before Connect and after Disconnect.
            get { return this.Conn != null ? this.Conn.State : ConnectionState.Broken; }
        }

        /// <summary>
        /// Set only by Connect. Before the first Connect it is 0, which SqlCommand treats as no
        /// time limit, and CreateDatabase also uses it.
        /// </summary>
        public int CommandTimeout { get; private set; }

        /// <summary>
        /// Retrieve scheme information of a table.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <returns>Scheme information.</returns>
        public DataSchema GetTableSchema(string tableName)
        {
            // The checked name is wrapped in brackets below, e.g. "dbo.Data" becomes "dbo].[Data"
            // here and the query reads from [dbo].[Data].
            string tableNameChecked = this.TableNameCheck(tableName);

            // TOP 1 keeps the query cheap; the schema comes from the reader's metadata, not its
            // rows, so it is filled in even for an empty table.
            return this.GetCommandSchema(string.Format("SELECT TOP 1 * FROM [{0}];", tableNameChecked));
        }

        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            // The mode argument is not used; both overloads run the same TOP 1 query.
            return GetTableSchema(tableName);
        }

        /// <summary>
        /// Gets the command schema.
        /// </summary>
        /// <param name="sqlCmd">The SQL command.</param>
        /// <returns>Resulting command schema</returns>
        /// <exception cref="DBTypeException"></exception>
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            try
            {
                // This command does not copy the CommandTimeout property, so the SqlCommand
                // default timeout applies here.
                using (SqlCommand comm = this.Conn.CreateCommand())
                {
                    comm.CommandText = sqlCmd;

                    // KeyInfo asks the server for key and read-only column metadata, which
                    // getTableSchema reads; no rows are read from this reader.
                    using (var dr = comm.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        // The success event is raised once the reader opens, before the schema is
                        // read.
                        this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

                        return getTableSchema(dr);
                    }
                }
            }
            catch (SqlException ex)
            {
                this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);

                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds the same parameters as the stored-procedure worker, but uses objParameterValue
        /// directly as one value instead of indexing into an array, and raises no status events.
        /// </summary>
        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            try
            {
                using (SqlCommand comm = this.Conn.CreateCommand())
                {
                    comm.CommandText = procedureName;
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.CommandTimeout = this.CommandTimeout;
                    comm.Parameters.Clear();

                    for (int i = 0; i < paraList.Count; i++)
                    {
                        // Parameters are added in list order after Clear, so comm.Parameters[i] is
                        // the parameter for paraList[i]; the SqlDbType comes from DBTypes at
                        // DBParameterTypeID.
                        comm.Parameters.Add(paraList[i].ParameterName, this.commandBuilder.DBTypes[paraList[i].DBParameterTypeID], paraList[i].ParameterValueSize);
                        switch (paraList[i].Type)
                        {
                            case SQLStoredProcedureParameter.ParameterType.Input:
                                comm.Parameters[i].Direction = ParameterDirection.Input; break;
                            case SQLStoredProcedureParameter.ParameterType.Output:
                                comm.Parameters[i].Direction = ParameterDirection.Output; break;
                            case SQLStoredProcedureParameter.ParameterType.InputOutput:
                                comm.Parameters[i].Direction = ParameterDirection.InputOutput; break;
                            case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                                comm.Parameters[i].Direction = ParameterDirection.ReturnValue; break;
                        }

                        // Only Output parameters are left without a value; ReturnValue parameters
                        // still receive objParameterValue here, unlike in ExecuteStoredProcedure.
                        if (comm.Parameters[i].Direction != ParameterDirection.Output)
                        {
                            comm.Parameters[i].Value = paraList[i].objParameterValue;
                        }
                    }

                    using (var dr = comm.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        return getTableSchema(dr);
                    }
                }
            }
            catch (SqlException ex)
            {
                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Executes the Query. While execute neither a schema nor the resulting data will return
        /// </summary>
        /// <param name="sqlCmd">The SQL command.</param>
        /// <param name="paraList">The para list.</param>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            // The outputs are discarded; withReturnData false makes the worker call
            // ExecuteNonQuery.
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            this.ExecuteQuery(sqlCmd, paraList, false, out schema, out data, out rowCount);
        }

        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            this.ExecuteQuery(sqlCmd, paraList, true, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Shared worker for both public overloads. The outputs start as null and 0 and remain so
        /// when withReturnData is false.
        /// </summary>
        void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;

            try
            {
                using (var cmd = this.Conn.CreateCommand())
                {
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.CommandText = sqlCmd;

                    // A null list means the statement runs without parameters, as FB_SQLCommand
                    // and FB_PLCDBRead use it.
                    if (paraList != null)
                    {
                        foreach (var item in paraList)
                        {
                            // A ValueLength of 0 selects the Add overload without a size, so
                            // SqlClient picks the size from the value; any other length fixes the
                            // parameter size.
                            if (item.ValueLength != 0)
                            {
                                // item.TypeID indexes DBTypes to choose the SqlDbType, and the
                                // value is assigned in the same statement.
                                cmd.Parameters.Add(item.Name, this.commandBuilder.DBTypes[item.TypeID], item.ValueLength).Value = item.Value;
                            }
                            else
                            {
                                cmd.Parameters.Add(item.Name, this.commandBuilder.DBTypes[item.TypeID]).Value = item.Value;
                            }
                        }
                    }

                    // With return data, the reader is read to the end of its first result set by
                    // GetDataValues before it is disposed.
                    if (withReturnData)
                    {
                        using (var dr = cmd.ExecuteReader())
                        {
                            GetDataValues(dr, out schema, out data, out rowCount);
                        }
                    }
                    else
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // The success event is raised only after the statement has run and, when
                    // requested, all rows have been read.
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
                }
            }
            catch (SqlException ex)
            {
                this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);

                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;

        /// <summary>
        /// Executes a query.
        /// </summary>
        /// <param name="statusNotification">The status notification.</param>
        /// <param name="dataNotification">The data notification.</param>
        /// <param name="sampleCount">The sample count.</param>
        /// <param name="cycleTime_ms">The queue time_ms.</param>
        /// <param name="sqlCmd">The SQL command.</param>
        public void ExecuteQuery_Notification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            try
            {
                long notifyTicks = 0;
                // The flag is reset here, so a stop requested before this call starts has no
                // effect on it.
                cancelNotification = false;

                using (var comm = this.Conn.CreateCommand())
                {
                    comm.CommandText = sqlCmd;
                    comm.CommandTimeout = CommandTimeout;

                    using (var dr = comm.ExecuteReader())
                    {
                        this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

                        // The schema is read once, before any row, and the same object is passed
                        // with every block.
                        DataSchema schema = getTableSchema(dr);
                        List<Object[]> data = new List<object[]>();
                        // ToFileTime gives 100-nanosecond intervals, which is why the block
                        // advance below multiplies milliseconds by 10000.
                        notifyTicks = DateTime.Now.ToFileTime();

                        uint totalSampleCount = 0;
                        uint dataSamplesCount = 0;
                        // The first status event reports 0 samples with done false, which
                        // QueryStatusNotificationEventArgs receives as busy true.
                        OnExecuteQueryStatusNotification(statusNotification, totalSampleCount, false, false, false);
                        while (dr.Read())
                        {
                            // A new array per row is needed because each array is kept in the
                            // list; reusing one array would make every stored row show the last
                            // values read.
                            object[] objData = new object[dr.FieldCount];
                            dr.GetValues(objData);
                            data.Add(objData);
                            totalSampleCount++;

                            // send block of data
                            if (sampleCount == data.Count)
                            {
                                // The status event for a block goes out before its data event, and
                                // its sample count already includes that block.
                                OnExecuteQueryStatusNotification(statusNotification, totalSampleCount, false, false, false);
                                OnExecuteQueryNotification(dataNotification, notifyTicks, schema, data);

                                dataSamplesCount++;
                                // Example: 100 rows at cycleTime_ms 10 advance the next block's
                                // start by 100*10*10000 = 10,000,000 ticks, which is 1 s. The
                                // product is computed in long.
                                notifyTicks += (long)data.Count * cycleTime_ms * 10000L;
                                // The same List instance is handed to every data event and is
                                // cleared right after the event returns, so a handler must copy
                                // rows it wants to keep.
                                data.Clear();
                            }

                            if (cancelNotification == true)
                            {
                                break;
                            }
                        }

                        // send last entered data
                        if (cancelNotification == false)
                        {
                            // This final block is sent even when empty, e.g. 200 rows with
                            // sampleCount 100 send two full blocks and then a block of 0 rows;
                            // after a stop, the partial block is not sent.
                            dataSamplesCount++;
                            OnExecuteQueryNotification(dataNotification, notifyTicks, schema, data);
                        }

                        // The closing status carries the total row count, the stop flag, done true
                        // and error false.
                        OnExecuteQueryStatusNotification(statusNotification, totalSampleCount, cancelNotification, true, false);

                    }
                }
            }
            catch (SqlException ex)
            {
                this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);

                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        public void ExecuteQuery_NotificationStop()
        {
            // Only sets the flag; ExecuteQuery_Notification sees it on its next row check and
            // leaves the read loop.
            this.cancelNotification = true;
        }

        protected void OnExecuteQueryNotification(object notification, long startTicks, DataSchema schema, List<object[]> data)
        {
            if (QueryDataNotification != null)
            {
                // The caller's notification object is passed as the event sender, not this
                // instance, so handlers can tell requests apart by it.
                QueryDataNotification(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
            }
        }

        protected void OnExecuteQueryStatusNotification(object notification, uint samples, bool cancel, bool done, bool error)
        {
            if (QueryStatusNotification != null)
            {
                // busy is passed as the inverse of done, so the start and block events report busy
                // and the final event does not.
                QueryStatusNotification(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
            }
        }

        /// <summary>
        /// Executes the bulk query.
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="data">The data.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="batchSize">The batch size.</param>
        /// <param name="notifyAfter">The notify after.</param>
        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, Int32 timeout, Int32 batchSize, Int32 notifyAfter)
        {
            // Writes the whole DataTable over a new connection opened from connectionString, not
            // through Conn. UseInternalTransaction makes SqlBulkCopy commit each batch in its own
            // transaction, so rows from batches before a failure stay written.
            try
            {
                using (var copy = new SqlBulkCopy(connectionString, SqlBulkCopyOptions.UseInternalTransaction))
                {
                    copy.BulkCopyTimeout = timeout;
                    copy.BatchSize = batchSize;
                    copy.NotifyAfter = notifyAfter;
                    copy.DestinationTableName = tableName;

                    // Each column is mapped to a destination column of the same name, so the
                    // DataTable's column names must match the target table's; unmapped target
                    // columns get no value from this copy.
                    foreach (DataColumn column in data.Columns)
                    {
                        copy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                    }

                    copy.WriteToServer(data);
                }
            }
            catch (SqlException ex)
            {
                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Same setup as ExecuteQuery_Bulk but asynchronous; a cancelled token ends the write with
        /// an exception that is not converted, since only SqlException is caught.
        /// </summary>
        public async Task ExecuteQuery_BulkAsync(string connectionString, string tableName, DataTable data, Int32 timeout, Int32 batchSize, Int32 notifyAfter, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                using (var bulkCopy = new SqlBulkCopy(connectionString, SqlBulkCopyOptions.UseInternalTransaction))
                {
                    bulkCopy.BulkCopyTimeout = timeout;
                    bulkCopy.BatchSize = batchSize;
                    bulkCopy.NotifyAfter = notifyAfter;
                    bulkCopy.DestinationTableName = tableName;

                    foreach (DataColumn column in data.Columns)
                    {
                        bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                    }

                    // ConfigureAwait(false) lets the rest of the method run on any thread rather
                    // than the caller's captured context.
                    await bulkCopy.WriteToServerAsync(data, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (SqlException ex)
            {
                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            // The public overloads always pass dbNullAllowed true; only FB_SQLStoredProcedure lets
            // the caller choose it.
            this.ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out schema, out data, out rowCount);
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            this.ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Runs the procedure once per array index. The count comes from the first parameter's
        /// nArrayCount, and each Input or InputOutput parameter's objParameterValue must be an
        /// Array with at least that many elements. Example: nArrayCount 3 executes with elements 0,
        /// 1 and 2; rows are kept only from the third run, and paraValueList is rebuilt each run,
        /// so only the last run's values remain. A null or empty list runs once without parameters;
        /// nArrayCount 0 runs nothing and leaves every output null or 0.
        /// </summary>
        void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            paraValueList = null;
            schema = null;
            data = null;
            rowCount = 0;

            try
            {
                int arrayCount = 1;

                // check for array call
                if (paraList != null && paraList.Count > 0)
                {
                    arrayCount = paraList[0].nArrayCount;
                }

                // array call?
                for (int arrayIndex = 0; arrayIndex < arrayCount; arrayIndex++)
                {
                    // Define command
                    using (SqlCommand comm = new SqlCommand(procedureName, this.Conn))
                    {
                        comm.CommandType = System.Data.CommandType.StoredProcedure;
                        comm.CommandTimeout = this.CommandTimeout;
                        comm.Parameters.Clear();

                        for (int i = 0; paraList != null && i < paraList.Count; i++)
                        {
                            // define parameter
                            comm.Parameters.Add(paraList[i].ParameterName, this.commandBuilder.DBTypes[paraList[i].DBParameterTypeID], paraList[i].ParameterValueSize);
                            switch (paraList[i].Type)
                            {
                                case SQLStoredProcedureParameter.ParameterType.Input:
                                    comm.Parameters[i].Direction = ParameterDirection.Input; break;
                                case SQLStoredProcedureParameter.ParameterType.Output:
                                    comm.Parameters[i].Direction = ParameterDirection.Output; break;
                                case SQLStoredProcedureParameter.ParameterType.InputOutput:
                                    comm.Parameters[i].Direction = ParameterDirection.InputOutput; break;
                                case SQLStoredProcedureParameter.ParameterType.ReturnValue:
                                    comm.Parameters[i].Direction = ParameterDirection.ReturnValue; break;
                            }

                            if ((comm.Parameters[i].Direction != ParameterDirection.Output) && (comm.Parameters[i].Direction != ParameterDirection.ReturnValue))
                            {
                                // Output and ReturnValue parameters get no value; every other
                                // parameter takes the element at the current index of its array.
                                comm.Parameters[i].Value = ((Array)paraList[i].objParameterValue).GetValue(arrayIndex);
                            }
                        }

                        // execute command
                        if (withReturnData)
                        {
                            // A reader is opened on every run, but rows are read only on the last
                            // run; earlier runs' result sets are discarded when the reader is
                            // disposed.
                            using (var dr = comm.ExecuteReader())
                            {
                                if (arrayIndex == arrayCount - 1)
                                {
                                    // Only get return value from last iteration array call!
                                    GetDataValues(dr, out schema, out data, out rowCount);
                                }
                            }
                        }
                        else
                        {
                            comm.ExecuteNonQuery();
                        }

                        // This runs after the reader's using block has closed it, which SqlClient
                        // needs before it fills in output and return values.
                        GetParameterValues(comm.Parameters, dbNullAllowed, out paraValueList);
                    }
                }
            }
            catch (SqlException ex)
            {
                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Opens a separate connection from the given string, so it does not need Connect first;
        /// the CREATE DATABASE text comes from the command builder and runs without a status event.
        /// </summary>
        public void CreateDatabase(string connectionString, string databaseName)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection())
                {
                    conn.ConnectionString = connectionString;
                    conn.Open();

                    using (SqlCommand comm = conn.CreateCommand())
                    {
                        comm.CommandTimeout = CommandTimeout;
                        comm.CommandText = this.commandBuilder.CreateCommand_CREATE_DB(databaseName).CommandString;
                        comm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// For each column, TypeID selects a SqlDbType from DBTypes, which is mapped to a
        /// ParameterType for the builder. A TypeID beyond DBTypes falls back to Binary and so
        /// ByteArray, and any SqlDbType not listed also stays ByteArray. For example, an entry that
        /// maps to NVarChar gives WString. The CREATE TABLE text then runs through the no-data
        /// ExecuteQuery, so the status events fire.
        /// </summary>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            var cmdColumns = new ICommandParameter[paraList.Count];
            for (int i = 0; i < cmdColumns.Length; i++)
            {
                SQLCommandParameter para = paraList[i];

                SqlDbType columnDBType = SqlDbType.Binary;
                if (para.TypeID < this.commandBuilder.DBTypes.Length)
                {
                    columnDBType = this.commandBuilder.DBTypes[para.TypeID];
                }

                ParameterType columnType = ParameterType.ByteArray;
                switch (columnDBType)
                {
                    case SqlDbType.BigInt: columnType = ParameterType.Int64; break;
                    case SqlDbType.Int: columnType = ParameterType.Int32; break;
                    case SqlDbType.SmallInt: columnType = ParameterType.Int16; break;
                    case SqlDbType.TinyInt: columnType = ParameterType.Byte; break;
                    case SqlDbType.Bit: columnType = ParameterType.Boolean; break;
                    case SqlDbType.Money: columnType = ParameterType.Double64; break;
                    case SqlDbType.Float: columnType = ParameterType.Double64; break;
                    case SqlDbType.Real: columnType = ParameterType.Single32; break;
                    case SqlDbType.Date:
                    case SqlDbType.DateTime: columnType = ParameterType.DateTime; break;
                    case SqlDbType.Text:
                    case SqlDbType.VarChar: columnType = ParameterType.String; break;
                    case SqlDbType.Char: columnType = ParameterType.Char; break;
                    case SqlDbType.VarBinary: columnType = ParameterType.VariableByteArray; break;
                    case SqlDbType.Binary: columnType = ParameterType.ByteArray; break;
                    case SqlDbType.NVarChar: columnType = ParameterType.WString; break;
                    case SqlDbType.NChar: columnType = ParameterType.WString; break;
                }

                // ColumnTypes is indexed with the same TypeID, but without the range check used
                // for DBTypes above.
                ICommandParameterType cmdColumnType = this.commandBuilder.CreateCmdParameterType(columnType, this.commandBuilder.ColumnTypes[para.TypeID], para.ValueLength);
                cmdColumns[i] = this.commandBuilder.CreateCmdParameter(para.Name, para.Name, cmdColumnType, para.Value);
            }

            ICommand cmd = this.commandBuilder.CreateCommand_CREATE_TABLE(nameSpace, tableName, cmdColumns);
            // The statement is run with no SqlParameters; column values passed to
            // CreateCmdParameter go only to the command builder.
            this.ExecuteQuery(cmd.CommandString, null);
        }

        /// <summary>
        /// Builds a DataSchema from the reader's schema table, reading its columns by position. Any
        /// exception is swallowed, so on failure the caller gets the columns collected so far,
        /// possibly none.
        /// </summary>
        private DataSchema getTableSchema(SqlDataReader dr)
        {
            DataSchema schema = new DataSchema();

            try
            {
                using (var dt = dr.GetSchemaTable())
                {
                    if (dt != null)
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // One item per schema-table row, which is one per result column, added
                            // in column order.
                            DataSchemaItem column = new DataSchemaItem();

                            // Column name 
                            if (dt.Rows[i].ItemArray[0] != null && dt.Rows[i].ItemArray[0].GetType().Name != "DBNull")
                            { column.ColumnName = dt.Rows[i].ItemArray[0].ToString(); }

                            // Data Type
                            if (dt.Rows[i].ItemArray[12] != null && dt.Rows[i].ItemArray[12].GetType().Name != "DBNull")
                            { column.TypeName = ((Type)dt.Rows[i].ItemArray[12]).Name; }

                            // Length
                            if (dt.Rows[i].ItemArray[2] != null && dt.Rows[i].ItemArray[2].GetType().Name != "DBNull")
                            { column.Length = (int)dt.Rows[i].ItemArray[2]; }

                            // Scale
                            if (dt.Rows[i].ItemArray[4] != null && dt.Rows[i].ItemArray[4].GetType().Name != "DBNull")
                            { column.Decimalplaces = (short)dt.Rows[i].ItemArray[4]; }

                            // Is ReadOnly
                            if (dt.Rows[i].ItemArray[22] != null && dt.Rows[i].ItemArray[22].GetType().Name != "DBNull")
                            { column.IsReadOnly = (bool)dt.Rows[i].ItemArray[22]; }

                            // Driver Type (Specific data type on driver)
                            if (dt.Rows[i].ItemArray[14] != null && dt.Rows[i].ItemArray[14].GetType().Name != "DBNull")
                            { column.DriverType = (SqlDbType)Enum.ToObject(typeof(SqlDbType), dt.Rows[i].ItemArray[14]); }

                            // Database specific AlgVar
                            if (column.DriverType != null)
                            { column.TcDBSrvColumnType = GetColumnType((SqlDbType)column.DriverType); }

                            // store column to collection
                            schema.Add(column);

                        }
                    }
                }
            }
            catch { }

            // An empty schema is returned when the reader has no schema table.
            return schema;
        }

        /// <summary>
        /// The schema is read before the rows; SQL NULL values arrive as DBNull.Value in the row
        /// arrays, and rowCount always equals data.Count.
        /// </summary>
        void GetDataValues(SqlDataReader dr, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            schema = getTableSchema(dr);

            rowCount = 0;
            data = new List<object[]>();

            while (dr.Read())
            {
                Object[] objData = new Object[dr.FieldCount];
                dr.GetValues(objData);
                data.Add(objData);

                rowCount = rowCount + 1;
            }
        }

        /// <summary>
        /// Packs each parameter's value into a byte array for the caller, in collection order.
        /// Input parameters are encoded by the runtime type of their value, and a type not listed
        /// in the switch adds no entry, so later entries move up by one. Every other direction adds
        /// exactly one entry, encoded by the declared SqlDbType.
        /// </summary>
        void GetParameterValues(SqlParameterCollection ParaList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            paraValueList = new List<ParameterValueInfo>();

            for (int i = 0; i < ParaList.Count; i++)
            {
                if (ParaList[i].Direction == ParameterDirection.Input)
                {
                    string objType = ParaList[i].Value.GetType().Name;

                    switch (objType)
                    {
                        case "Int64":
                            // BitConverter writes the value in the machine's byte order.
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int64)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "Int32":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int32)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "Int16":
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes((Int16)ParaList[i].Value), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "SByte":
                            // SByte and Byte values are reported as one raw byte flagged e_OneByteValue.
                            // This is the same flag that TinyInt outputs use below.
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
                            // DateTime values are converted to a tick count by
                            // Utilities.GetTcDateTimeTicks before being turned into bytes.
                            paraValueList.Add(new ParameterValueInfo(BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)ParaList[i].Value)), ParameterValueInfo.ValueType.e_StandardDatatype));
                            break;
                        case "String":
                            // The buffer is the parameter's Size in bytes. N types use UTF-16
                            // (Encoding.Unicode, two bytes per character) and all others
                            // AdsProtocolEncoding; longer text is cut off and shorter text is zero
                            // padded.
                            byte[] strByteArray = new byte[ParaList[i].Size];
                            byte[] strbuf = null;
                            if ((ParaList[i].SqlDbType == SqlDbType.NVarChar) || (ParaList[i].SqlDbType == SqlDbType.NChar))
                            {
                                strbuf = Encoding.Unicode.GetBytes((String)ParaList[i].Value);
                            }
                            else
                            {
                                strbuf = AdsProtocolEncoding.Encoding.GetBytes((String)ParaList[i].Value);
                            }
                            if (strbuf.Length <= strByteArray.Length)
                            {
                                strbuf.CopyTo(strByteArray, 0);
                            }
                            else
                            {
                                Array.Copy(strbuf, strByteArray, strByteArray.Length);
                            }
                            // Forcing the last byte to 0 keeps a terminator even after truncation.
                            // Example: Size 10 and VarChar "HELLOWORLD!" (11 bytes) leave
                            // "HELLOWORL" plus a 0 byte.
                            if (strByteArray.Length > 1)
                            {
                                strByteArray[strByteArray.Length - 1] = 0x00;
                            }
                            // For N types the last two bytes are zeroed to form a two-byte
                            // terminator. Example: Size 10 and NVarChar "ABCDE" (10 bytes) keep
                            // "ABCD"; a Size of 0 gives an empty array with no terminator.
                            if (strByteArray.Length > 2)
                            {
                                if ((ParaList[i].SqlDbType == SqlDbType.NVarChar) || (ParaList[i].SqlDbType == SqlDbType.NChar))
                                {
                                    strByteArray[strByteArray.Length - 2] = 0x00;
                                }
                            }

                            paraValueList.Add(new ParameterValueInfo(strByteArray, ParameterValueInfo.ValueType.e_StringValue));
                            strByteArray = null;
                            break;
                        case "Byte[]":
                            // Byte arrays are cut or zero padded to Size bytes and get no
                            // terminator.
                            byte[] dstByteArray = new byte[ParaList[i].Size];
                            byte[] srcByteArray = (byte[])ParaList[i].Value;
                            if (srcByteArray.Length <= dstByteArray.Length)
                            {
                                srcByteArray.CopyTo(dstByteArray, 0);
                            }
                            else
                            {
                                Array.Copy(srcByteArray, dstByteArray, dstByteArray.Length);
                            }

                            paraValueList.Add(new ParameterValueInfo(dstByteArray, ParameterValueInfo.ValueType.e_ByteStreamValue));
                            dstByteArray = null;
                            break;
                    }
                }
                else
                {
                    // The buffer starts as Size zero bytes; for a DBNull value with dbNullAllowed
                    // true, no branch below replaces it, so the caller receives Size zero bytes.
                    byte[] value = new byte[ParaList[i].Size];
                    ParameterValueInfo.ValueType valueType = ParameterValueInfo.ValueType.e_StandardDatatype;

                    if (ParaList[i].Value.GetType() == typeof(DBNull) && !dbNullAllowed)
                    {
                        value = BitConverter.GetBytes((Int64)ParaList[i].Value);
                    }

                    // The switch uses the declared SqlDbType. Numeric branches replace the Size
                    // buffer with the type's own width, e.g. Int always yields 4 bytes whatever
                    // Size is.
                    switch (ParaList[i].SqlDbType)
                    {
                        case SqlDbType.BigInt:
                            if(ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                value = BitConverter.GetBytes((Int64)ParaList[i].Value);
                            }
                            break;
                        case SqlDbType.Int:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                value = BitConverter.GetBytes((Int32)ParaList[i].Value);
                            }
                            break;
                        case SqlDbType.SmallInt:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                value = BitConverter.GetBytes((Int16)ParaList[i].Value);
                            }
                            break;
                        case SqlDbType.TinyInt:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                // TinyInt values may arrive as Int16, Byte or SByte; any other
                                // runtime type yields a single zero byte.
                                switch (ParaList[i].Value.GetType().Name)
                                {
                                    case "Int16": value = new byte[] { (byte)(Int16)ParaList[i].Value }; break;
                                    case "Byte": value = new byte[] { (byte)ParaList[i].Value }; break;
                                    case "SByte": value = new byte[] { (byte)(sbyte)ParaList[i].Value }; break;
                                    default: value = new byte[1]; break;
                                }
                            }
                            // TinyInt and Bit are flagged as one-byte values even when DBNull
                            // leaves the Size-length zero buffer in place.
                            valueType = ParameterValueInfo.ValueType.e_OneByteValue;
                            break;
                        case SqlDbType.Bit:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                value = BitConverter.GetBytes((Boolean)ParaList[i].Value);
                            }

                            valueType = ParameterValueInfo.ValueType.e_OneByteValue;
                            break;
                        case SqlDbType.Money:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                // Money arrives as decimal and is converted to double, which can
                                // round values that a double cannot represent exactly.
                                value = BitConverter.GetBytes((Double)(decimal)ParaList[i].Value);
                            }
                            break;
                        case SqlDbType.Float:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                value = BitConverter.GetBytes((Double)ParaList[i].Value);
                            }
                            break;
                        case SqlDbType.Real:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                value = BitConverter.GetBytes((Single)ParaList[i].Value);
                            }
                            break;
                        case SqlDbType.Date:
                        case SqlDbType.DateTime:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                value = BitConverter.GetBytes(Utilities.GetTcDateTimeTicks((DateTime)ParaList[i].Value));
                            }
                            break;
                        case SqlDbType.Char:
                        case SqlDbType.Text:
                        case SqlDbType.VarChar:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                byte[] dbStr = AdsProtocolEncoding.Encoding.GetBytes((String)ParaList[i].Value);
                                if (dbStr.Length <= value.Length)
                                {
                                    dbStr.CopyTo(value, 0);
                                }
                                else
                                {
                                    Array.Copy(dbStr, value, value.Length);
                                }
                                // The last byte is always cleared, so at most Size - 1 bytes of
                                // text survive, e.g. Size 5 and "ABCDE" give "ABCD" plus 0.
                                value[value.Length - 1] = 0x00;
                            }
                            valueType = ParameterValueInfo.ValueType.e_StringValue;
                            break;
                        case SqlDbType.NChar:
                        case SqlDbType.NText:
                        case SqlDbType.NVarChar:
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                byte[] dbuStr = Encoding.Unicode.GetBytes((String)ParaList[i].Value);
                                if (dbuStr.Length <= value.Length)
                                {
                                    dbuStr.CopyTo(value, 0);
                                }
                                else
                                {
                                    Array.Copy(dbuStr, value, value.Length);
                                }
                                // The last two bytes are cleared when Size is at least 2. Example:
                                // Size 8 and "ABCD" (8 bytes) give "ABC" plus a two-byte
                                // terminator.
                                if (value.Length >= 2)
                                {
                                    value[value.Length - 1] = 0x00;
                                    value[value.Length - 2] = 0x00;
                                }
                            }
                            valueType = ParameterValueInfo.ValueType.e_StringValue;
                            break;
                        case SqlDbType.Binary:
                        case SqlDbType.VarBinary:
                            // Binary output is cut or zero padded to Size bytes and gets no
                            // terminator.
                            if (ParaList[i].Value.GetType() != typeof(DBNull))
                            {
                                byte[] dstArray = (byte[])ParaList[i].Value;
                                if (dstArray.Length <= value.Length)
                                {
                                    dstArray.CopyTo(value, 0);
                                }
                                else
                                {
                                    Array.Copy(dstArray, value, value.Length);
                                }
                            }
                            valueType = ParameterValueInfo.ValueType.e_ByteStreamValue;
                            break;
                    }

                    // Declared types with no case here add Size zero bytes flagged as a standard
                    // data type.
                    paraValueList.Add(new ParameterValueInfo(value, valueType));
                }
            }
        }

        /// <summary>
        /// Several driver types share one ColumnType, e.g. Decimal and Float both give Float, and
        /// every date or time type gives DateTime. Types not listed, such as UniqueIdentifier, give
        /// (ColumnType)(-1).
        /// </summary>
        ColumnType GetColumnType(SqlDbType dbType)
        {
            switch (dbType)
            {
                case SqlDbType.BigInt: return ColumnType.BigInt;
                case SqlDbType.Int: return ColumnType.Integer;
                case SqlDbType.SmallInt: return ColumnType.SmallInt;
                case SqlDbType.TinyInt: return ColumnType.TinyInt;
                case SqlDbType.Bit: return ColumnType.Bit;
                case SqlDbType.Money: return ColumnType.Money;
                case SqlDbType.Decimal:
                case SqlDbType.Float: return ColumnType.Float;
                case SqlDbType.Real:
                case SqlDbType.SmallMoney: return ColumnType.Real;
                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime:
                case SqlDbType.Timestamp:
                case SqlDbType.Date:
                case SqlDbType.Time:
                case SqlDbType.DateTime2: return ColumnType.DateTime;
                case SqlDbType.Text: return ColumnType.NText;
                case SqlDbType.Char: return ColumnType.NChar;
                // VarChar is reported as NVarChar here, while CreateTable maps VarChar to
                // String.
                case SqlDbType.VarChar: return ColumnType.NVarChar;
                case SqlDbType.Image: return ColumnType.Image;
                case SqlDbType.Binary: return ColumnType.Binary;
                case SqlDbType.VarBinary: return ColumnType.VarBinary;
                case SqlDbType.NText: return ColumnType.NText;
                case SqlDbType.NChar: return ColumnType.NChar;
                case SqlDbType.NVarChar: return ColumnType.NVarChar;
                default: return (ColumnType)(-1);
            }
        }

        /// <summary>
        /// Called when [DBTypeExtensionStatus].
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="msg">The This message.</param>
        /// <param name="additionalInfo">The additional information.</param>
        void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            // Nothing is raised when no handler is attached; the connector itself is the sender.
            if (DBTypeExtensionStatus != null)
            {
                DBTypeExtensionStatus(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
            }
        }
        #endregion

        #region ITcDBSrvConnector
        public DBTypeSettings Settings
        {
            get
            {
                return this._Settings;
            }

            // Setting the value also resets the connection-string builder's entries from it, so
            // builder entries follow the most recent Settings.
            set
            {
                this._Settings = value;
                this.connStrBuilder.ResetEntries(this._Settings);
            }
        }

        #endregion

        /// <summary>
        /// Initializes all ADS-Function Block entry points.
        /// </summary>
        #region ADS-Function Block (ADSDB.lib)

        /// <summary>
        /// Inserts the specified values into a table of the entire DB.
        /// </summary>
        /// <param name="tableName">Table name into which the values are to be inserted.</param>
        /// <param name="writeMode">Determines whether an INSERT or UPDATE command is executed on the DB.</param>
        /// <param name="columnList">List of the column names of the values to be inserted. </param>
        /// <param name="valueList">List of the values to be inserted. </param>
        /// <param name="schema">Schema of the table; read from the DB if not given.</param>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            try
            {
                // check table name
                string tableNameChecked = this.TableNameCheck(tableName);

                // check Schema
                if (schema == null)
                {
                    // Without a schema, a TOP 1 query runs first. Checking the name again gives
                    // the same result, e.g. "dbo].[T" splits into "dbo]" and "[T" and is rebuilt
                    // as "dbo].[T".
                    schema = this.GetTableSchema(tableNameChecked);
                }

                string whereCondition = string.Empty;
                List<string> insertColumnList = new List<string>();
                List<string> cmdParaNameList = new List<string>();
                List<SQLCommandParameter> cmdParaList = new List<SQLCommandParameter>();

                int paramCount = 1;
                for (int i = 0; i < columnList.Count; i++)
                {
                    // get column type by column name
                    DataSchemaItem item = schema.Find(new Predicate<DataSchemaItem>(s => s.ColumnName == columnList[i]));

                    // Find matches ColumnName with ordinal, case-sensitive equality, so a column
                    // list that differs in case from the schema is skipped.
                    if(item != null && (item.IsReadOnly == false))
                    {
                        if (writeMode == WriteMode.Update)
                        {
                            if (String.Compare(item.ColumnName, "Name", true) == 0)
                            {
                                // The condition compares with LIKE, so wildcard characters in the
                                // value act as patterns; if no Name column is given,
                                // whereCondition stays empty.
                                SQLCommandParameter cmdPara = new SQLCommandParameter("@pCondName", (int)item.TcDBSrvColumnType, valueList[i], item.Length);
                                cmdParaList.Add(cmdPara);
                                whereCondition = "[Name] like @pCondName";
                                continue;
                            }
                            else
                            {
                                insertColumnList.Add(columnList[i]);
                            }
                        }
                        else
                        {
                            insertColumnList.Add(columnList[i]);
                        }

                        // The column's TcDBSrvColumnType, as an int, and its schema Length go into
                        // the parameter, so the value is sent with the column's own type and size.
                        SQLCommandParameter cmdPara2 = new SQLCommandParameter("@p" + (cmdParaList.Count + 1), (int)item.TcDBSrvColumnType, valueList[i], item.Length);
                        cmdParaList.Add(cmdPara2);
                        cmdParaNameList.Add(cmdPara2.Name);

                        paramCount++;
                    }
                }

                ICommand cmd = null;
                if (writeMode == WriteMode.Update)
                {
                    cmd = commandBuilder.CreateCommand_UPDATE("", tableNameChecked, insertColumnList.ToArray(), cmdParaNameList.ToArray(), whereCondition);
                }
                else
                {
                    cmd = commandBuilder.CreateCommand_INSERT("", tableNameChecked, insertColumnList.ToArray(), cmdParaNameList.ToArray());
                }

                // Runs without return data, so the success or failure status event is raised by
                // ExecuteQuery.
                this.ExecuteQuery(cmd.CommandString, cmdParaList);
            }
            catch (DBTypeException) { throw; }
        }

        /// <summary>
        /// Read from a table of DB.
        /// </summary>
        /// <param name="tableName">Table name from which the values are to be read.</param>
        /// <param name="columnList">List of column names of the values to be read.</param>
        /// <param name="orderBy">Defines the sorting of the read values in the DB.</param>
        /// <param name="orderType">Determines the sort according to ascending or descending order.</param>
        /// <param name="filter">Defines the selection (filter) of a record set.</param>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // rowCount is set here because the out parameters must be assigned before the try
            // block; the worker sets it again.
            rowCount = 0;

            try
            {
                // check table name
                string tableNameChecked = this.TableNameCheck(tableName);

                // The SELECT text, including ordering and filter, is built entirely by the command
                // builder and then run with no SqlParameters.
                var cmd = commandBuilder.CreateCommand_SELECT("", tableNameChecked, columnList.ToArray(), filter, orderBy, orderType);
                this.ExecuteQuery(cmd.CommandString, null, out schema, out data, out rowCount);
            }
            catch (DBTypeException) { throw; }
        }

        /// <summary>
        /// Creates a new table in DB.
        /// </summary>
        /// <param name="tableName">Table name to be created.</param>
        /// <param name="nameSpace">Namespace of the new table.</param>
        /// <param name="paraList">Columns of the new table.</param>
        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            // check table name
            string tableNameChecked = this.TableNameCheck(tableName);

            // CreateTable receives the name already stripped of its outer brackets.
            this.CreateTable(tableNameChecked, nameSpace, paraList);
        }

        /// <summary>
        /// Creates a new DB.
        /// </summary>
        /// <param name="connectionString">Methods and properties from SqlConnection that establish an ADO.net connection</param>
        /// <param name="databaseName">Name of the DB to be created. </param>
        public void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            this.CreateDatabase(connectionString, databaseName);
        }

        /// <summary>
        /// Executes an SQL expression whose placeholders are replaced by command parameters.
        /// </summary>
        /// <param name="sExpression">SQL query record</param>
        /// <param name="paraList">List of CmdPlaceholder</param>
        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            int iCnt = 1;
            List<SQLCommandParameter> prmList = new List<SQLCommandParameter>();

            foreach (PLCDBCmdParameterItem item in paraList)
            {
                // The doubled braces produce literal braces, e.g. ParameterName "x" gives "{x}".
                string alias = String.Format("{{{0}}}", item.ParameterName);
                if (sExpression.Contains(alias))
                {
                    SQLCommandParameter prm = null;
                    switch (item.ParameterType)
                    {
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.Bit, item.ParameterValue, 1);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.TinyInt, item.ParameterValue, 1);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.DateTime, item.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.SmallInt, item.ParameterValue, 2);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.Integer, item.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.BigInt, item.ParameterValue, 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.Float, item.ParameterValue, 8);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.Real, item.ParameterValue, 4);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.NText, item.ParameterValue, (int)item.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.VarChar_WStr, item.ParameterValue, (int)item.ParameterSize);
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
                            prm = new SQLCommandParameter("@p" + iCnt.ToString(), (int)ColumnType.Binary, item.ParameterValue, (int)item.ParameterSize);
                            break;
                    }

                    if (prm != null)
                    {
                        if (item.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.String || item.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.WString)
                        {
                            // For string types a quoted placeholder loses its quotes as well,
                            // because the value is now sent as a parameter rather than as literal
                            // text.
                            if (sExpression.Contains(string.Format("'{0}'", alias)))
                            {
                                sExpression = sExpression.Replace(string.Format("'{0}'", alias), prm.Name);
                            }
                            else
                            {
                                sExpression = sExpression.Replace(alias, prm.Name);
                            }
                        }
                        else
                        {
                            sExpression = sExpression.Replace(alias, prm.Name);
                        }
                        prmList.Add(prm);
                        iCnt++;
                    }
                }
            }

            // Runs with return data even for statements that return no rows; data is then an empty
            // list.
            ExecuteQuery(sExpression, prmList, out schema, out data, out rowCount);
        }

        #endregion ADS-Function Block (ADSDB.lib)

        /// <summary>
        /// Initializes all JNT-Function Block entry points.
        /// </summary>
        #region JNT-Function Block (dbCommander.lib)

        /// <summary>
        /// Gets the connection open.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [connection open]; otherwise, <c>false</c>.
        /// </value>
        public bool ConnectionOpen
        {
            // Goes through State, so it is false when Conn is null.
            get { return this.State == ConnectionState.Open; }
        }

        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout)
        {
            // The argument named CommandTimeout hides the property of the same name; it is the
            // value Connect stores.
            this.Connect(connectionString, CommandTimeout);
        }

        public void FB_SQLConnection_Close()
        {
            this.Disconnect();
        }

        // Querys without return values

        public void FB_SQLCommand(string sqlCmd)
        {
            // Runs with no parameters and no return data.
            ExecuteQuery(sqlCmd, null);
        }

        // Queary which return values
        public void FB_SQLCommand(string sqlCmd, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }

        // Stored procedure without return values
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            // Unlike the ExecuteStoredProcedure overloads, these pass the caller's dbNullAllowed
            // to GetParameterValues.
            this.ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        // Stored procedure which return values
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            this.ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            // NoSQL queries are not handled by this connector; both overloads always throw.
            throw new NotSupportedException();
        }

        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }
        #endregion JNT-Function Block (dbCommander.lib)

        #region Utilities

        /// <summary>
        /// Removes the time span of the table content (Ring Buffer).
        /// </summary>
        /// <param name="tableName">Table to be checked.</param>
        /// <param name="timespan">Timespan of the deleting time difference.</param>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            try
            {
                // create table name for sql Commander
                string tableNameChecked = this.TableNameCheck(tableName);

                // check dateTime
                DateTime dateTimeLimit = DateTime.Now.Subtract(timespan);
                if (this.Settings.GetSetting<Int32>("Helper_TimestampMode") == 1)
                {
                    dateTimeLimit = DateTime.UtcNow.Subtract(timespan);
                }

                using (SqlCommand comm = Conn.CreateCommand())
                {
                    comm.CommandTimeout = CommandTimeout;
                    comm.CommandText = string.Format(@"DELETE FROM [{0}] WHERE [Timestamp] < @p1", tableNameChecked);
                    comm.Parameters.Clear();
                    // The limit is passed as a typed DateTime parameter rather than formatted into
                    // the statement text.
                    comm.Parameters.Add("@p1", SqlDbType.DateTime).Value = dateTimeLimit;

                    comm.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// Removes entries out of the table (RingBuffer).
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="ringBuffPara">The ring buff para.</param>
        /// <exception cref="DBTypeException"></exception>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            try
            {
                // create table name for sql Commander
                string tableNameChecked = this.TableNameCheck(tableName);
                int rows2Delete = 0;
                int ringBufferClean = 0;
                object value = null;

                using (SqlCommand comm = Conn.CreateCommand())
                {
                    comm.CommandTimeout = CommandTimeout;
                    comm.CommandText = string.Format(@"SELECT COUNT(*) FROM [{0}]", tableNameChecked);
                    using (var dr = comm.ExecuteReader())
                    {
                        dr.Read();
                        value = dr.GetValue(0);

                        // The count's runtime type is checked by name before casting; a type not
                        // listed leaves rows2Delete at 0, and the method then returns without
                        // deleting.
                        switch (value.GetType().Name)
                        {
                            case "Int32": rows2Delete = ((Int32)value) - (Int32)ringBuffPara; break;
                            case "Int64": rows2Delete = ((Int32)(Int64)value) - (Int32)ringBuffPara; break;
                            case "Decimal": rows2Delete = ((Int32)(Decimal)value) - (Int32)ringBuffPara; break;
                            case "UInt32": rows2Delete = ((Int32)((UInt32)value - ringBuffPara)); break;
                            case "UInt64": rows2Delete = ((Int32)(UInt64)value) - (Int32)ringBuffPara; break;
                            case "Double": rows2Delete = ((Int32)(Double)value) - (Int32)ringBuffPara; break;
                        }
                    }

                    // Nothing to delete
                    if (rows2Delete <= 0)
                    {
                        // Returning here skips the MIN query when the table holds no more rows
                        // than ringBuffPara.
                        return;
                    }

                    // The same command object is reused with new text; it has no parameters at
                    // this point.
                    comm.CommandText = String.Format("SELECT MIN([ID]) FROM [{0}]", tableNameChecked);
                    using (var dr = comm.ExecuteReader())
                    {
                        dr.Read();
                        value = dr.GetValue(0);

                        switch (value.GetType().Name)
                        {
                            case "Int32": ringBufferClean = ((Int32)value); break;
                            case "Int64": ringBufferClean = ((Int32)(Int64)value); break;
                            case "Decimal": ringBufferClean = ((Int32)(Decimal)value); break;
                            case "UInt32": ringBufferClean = ((Int32)(UInt32)value); break;
                            case "UInt64": ringBufferClean = ((Int32)(UInt64)value); break;
                            case "Double": ringBufferClean = ((Int32)(Double)value); break;
                        }
                    }

                    // RingBuffer_Count
                    comm.CommandText = commandBuilder.CreateCommand_DELETE("", tableNameChecked, "[ID] < @threshold").CommandString;
                    comm.Parameters.Clear();
                    // The threshold is an int, so AddWithValue sends it as an int parameter.
                    comm.Parameters.AddWithValue("@threshold", ringBufferClean + rows2Delete);

                    comm.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw new DBTypeException(ex.Number, ex.State.ToString(), ex.Message, ex);
            }
        }

        /// <summary>
        /// For String columns whose driver type is NText, NChar or NVarChar, sets the type name to
        /// "WString" and doubles Length to count bytes at two per character. With withSizeCheck the
        /// doubled length is capped. Example: NVarChar with Length 50 becomes 100, or 80 when
        /// MaxStringLength is 80.
        /// </summary>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
            if (schema != null)
            {
                for (int i = 0; i < schema.Count; i++)
                {
                    if (schema[i].TypeName == "String")
                    {
                        if (((schema[i].DriverType != null) && ((SqlDbType)schema[i].DriverType == SqlDbType.NText)) ||
                           ((SqlDbType)schema[i].DriverType == SqlDbType.NChar) ||
                            ((SqlDbType)schema[i].DriverType == SqlDbType.NVarChar))
                        {
                            schema[i].TypeName = "WString";
                            schema[i].Length = schema[i].Length * 2;
                            if (withSizeCheck && (schema[i].Length > MaxStringLength))
                            {
                                schema[i].Length = MaxStringLength;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check table name and cut the DB namespace out (if available).
        /// </summary>
        /// <param name="tableName">Name of the table to be checked</param>
        /// <returns></returns>
        string TableNameCheck(string tableName)
        {
            string tableNameChecked = string.Empty;

            string[] subString = tableName.Split('.');
            if (subString.Length > 1)
            {
                // With the argument order given, the format string yields the first part followed
                // by "].[" .
                tableNameChecked = string.Format("{0}{2}{1}.{3}", new object[] { subString[0].TrimStart('[').TrimEnd(']'), "]", "", "[" });
                for (int i = 1; i < subString.Length; i++)
                {
                    if (!string.IsNullOrEmpty(subString[i]))
                    {
                        if (i > 1)
                        {
                            tableNameChecked += ".";
                        }

                        tableNameChecked += subString[i].TrimStart('[').TrimEnd(']');
                    }
                }
            }
            else
            {
                tableNameChecked = tableName;
            }            

            // Removing the outer brackets lets callers add their own without doubling them.
            tableNameChecked = tableNameChecked.TrimStart('[').TrimEnd(']');
            return tableNameChecked;
        }
        #endregion Utilities

        #region IDisposable Members

        /// <summary>
        /// SqlConnection.Dispose also closes an open connection. The connection-string builder is
        /// disposed through IDisposable, and Settings is disposed as well.
        /// </summary>
        public void Dispose()
        {
            this.Conn?.Dispose();
            ((IDisposable)this.ConnectionStringBuilder)?.Dispose();
            this.Settings?.Dispose();

            this.ClassNames = null;
        }

        #endregion

        public override string ToString()
        {
            // Returns the display name "MS SQL Server" from Name.
            return Name;
        }
    }
}
