/*
 * Connects the TF6420 database server to an InfluxDB server by turning SQL-style commands, PLC
 * read and write requests and binary PLC sample streams into InfluxDB queries and point writes.
 * Settings must be assigned first. Connect then builds the shared _client that most other methods
 * use directly, plus an optional batch writer that FB_PLCDBWrite feeds. Text commands go through
 * the private ExecuteQuery, which fills in {name} parameters and sends INSERT text to the write
 * endpoint and everything else to the query endpoint; GetCmdSchema, ColumnIndexList and
 * TransformedData then turn the returned series into a DataSchema and object rows. Binary streams
 * go through ExecuteQuery_NoSQL, which parses symbol descriptions and samples and builds points
 * with CreateDataPoint. Most client tasks are waited on by WaitForTaskResultOrTimeout under
 * CommandTimeout, the ThrowDBTypeException overloads convert failures into DBTypeException, and
 * the status event reports executed and failed queries.
 */
using InfluxData.Net.InfluxDb;
using InfluxData.Net.InfluxDb.ClientSubModules;
using InfluxData.Net.InfluxDb.Models;
using InfluxData.Net.InfluxDb.Models.Responses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using TF6420DBSrv.DBTypeDefinition;
using TwinCAT.IoT.Communication.PayLoad;
using System.IO;
using System.Diagnostics;
using InfluxData.Net.Common.Enums;
using InfluxData.Net.Common.Helpers;
using TwinCAT.IoT.Communication.Stream;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using InfluxData.Net.Common.Infrastructure;

namespace TF6420DBSrv.DBTypeExtension.InfluxDB
{
    /// <summary>
    /// One instance holds one client. Connect, CreateDatabase, the queries and the writes all read
    /// the database name and credentials from Settings, so Settings must be assigned before any of
    /// them runs.
    /// </summary>
    public class DBType_InfluxDB : IDBType, IDBConnector, IDBConnectorNoSQL, ITcDBSrvConnector
    {
        /// <summary>
        /// Replaced by a new source at the start of each ExecuteQuery_Notification call.
        /// ExecuteQuery_NotificationStop cancels it, and the streaming loop checks it after each
        /// full buffer. It stays null until the first notification query.
        /// </summary>
        CancellationTokenSource NotificationCts;

        /// <summary>
        /// Precision used for queries and binary inserts, so time cells come back as integer
        /// nanoseconds since the Unix epoch; TransformedData and RingBuffer_Count rely on this.
        /// FB_PLCDBWrite writes with "ms" instead.
        /// </summary>
        private const string _epochFormat = "ns";
        /// <summary>
        /// Type name and byte length of the time column. GetCmdSchema also uses both for integer
        /// fields, so every integer column reports as an 8-byte Int64.
        /// </summary>
        private const string _timeColumnDataType = "Int64";
        private const int _timeColumnLength = 8;
        /// <summary>
        /// Static, so it is shared by all instances; it is passed to every InfluxDbClient this
        /// class creates, in Connect and in CreateDatabase.
        /// </summary>
        private static InfluxDbVersion version;
        /// <summary>
        /// When true, Connect creates BatchWriter and FB_PLCDBWrite queues points on it instead of
        /// writing each point at once; Disconnect then stops the writer.
        /// </summary>
        private bool _batching;
        /// <summary>
        /// Passed to BatchWriter.Start as its interval when batching is on.
        /// </summary>
        private int _batchingInterval;
        /// <summary>
        /// Passed to BatchWriter.SetMaxBatchSize when batching is on.
        /// </summary>
        private long _batchingPointCount;
        /// <summary>
        /// Full path of TcBaseTypes.tmc in the application base directory. When the file exists, it
        /// is handed to TcIoTStream_Symbols while a binary stream is parsed.
        /// </summary>
        private string _tcBaseTypesPath;
        /// <summary>
        /// Null until Connect runs. State checks for null; the query and write methods use it
        /// without a check.
        /// </summary>
        private IInfluxDbClient _client;
        private IBatchWriter BatchWriter;
        private ConnectionStringBuilder_InfluxDB connStrBuilder;
        private SQLCommandBuilder_InfluxDB commandBuilder;
        private DBTypeSettings _Settings;
        /// <summary>
        /// Only stored and returned by JsonWriterSettings.
        /// </summary>
        private string jsonWriterSettings;

        /// <summary>
        /// Indexed by SQLCommandParameter.TypeID 0 to 17. CreateTable uses it to pick a default
        /// value per column. The grouping matches the parameter switch in ExecuteQuery: 0-3 and 8
        /// integer, 4 boolean, 5-7 float, 9-17 text. Any other TypeID makes the array lookup throw
        /// IndexOutOfRangeException.
        /// </summary>
        private string[] InfluxDbColumnTypes = new string[]
        {
            "integer",
            "integer",
            "integer",
            "integer",
            "boolean",
            "float",
            "float",
            "float",
            "integer",
            "text",
            "text",
            "text",
            "text",
            "text",
            "text",
            "text",
            "text",
            "text",
        };

        /// <summary>
        /// Starts with batching off and with fresh builders; no connection is made here.
        /// </summary>
        public DBType_InfluxDB()
        {
            connStrBuilder = new ConnectionStringBuilder_InfluxDB();
            commandBuilder = new SQLCommandBuilder_InfluxDB();
            _batching = false;
            _batchingInterval = 0;
            _batchingPointCount = 0;
            // Records the class names of this connector, its connection-string builder and its
            // command builder under their ClassType roles.
            ClassNames = new ClassDictionary(new KeyValuePair<ClassType, String>(ClassType.Connector, GetType().Name),
                                             new KeyValuePair<ClassType, String>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_InfluxDB).Name),
                                             new KeyValuePair<ClassType, String>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_InfluxDB).Name));
            // AppDomain.BaseDirectory is the folder of the running application, so the file is
            // looked up beside the executable, not in the working directory.
            _tcBaseTypesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TcBaseTypes.tmc");
        }

        public int DBTypeID
        {
            get { return 23; }
        }

        public string Name
        {
            get { return "InfluxDB"; }
        }

        public string Description
        {
            get { return "TF6420 Database Server Connector (\"InfluxDB\")"; }
        }

        public bool CESupported
        {
            get { return false; }
        }

        public ClassDictionary ClassNames { get; private set; }

        public DBType_Interface InterfaceType
        {
            get
            {
                // Reports the three interfaces that callers may use on this type as combined
                // flags.
                return DBType_Interface.IDBConnector | DBType_Interface.IDBConnectorNoSQL | DBType_Interface.ITcDBSrvConnector;
            }
        }

        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        public IConnectionStringBuilder ConnectionStringBuilder
        {
            get { return connStrBuilder; }
        }

        /// <summary>
        /// Stores the timeout, creates the client, pings the server and, if batching is on, starts
        /// the batch writer. Any exception is converted by ThrowDBTypeException.
        /// </summary>
        public void Connect(string connectionString, int cmdTimeout)
        {
            try
            {
                // Must be set before the ping, because WaitForTaskResultOrTimeout reads
                // CommandTimeout.
                CommandTimeout = cmdTimeout;

                // ServicePointManager.SecurityProtocol is process-wide, so this choice of TLS 1.2
                // applies to every HTTP connection the process makes from now on.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;             

                _client = new InfluxDbClient(connectionString, Settings.GetSetting<string>("Authentication_UserID"), Settings.GetSetting<string>("Authentication_Password"), version, QueryLocation.FormData, null, false);

                var pingTask = _client.Diagnostics.PingAsync();
                // A ping that faults or takes longer than CommandTimeout makes Connect throw
                // through the catch below.
                WaitForTaskResultOrTimeout(pingTask);
                var pingResult = pingTask.Result;

                // The batch writer is created only when batching is enabled. Its OnError handler
                // reports a failed write through the status event.
                if (_batching == true)
                {
                    // Points queued later are written to the Connection_Database setting with
                    // nanosecond precision.
                    BatchWriter = _client.Serie.CreateBatchWriter(Settings.GetSetting<string>("Connection_Database"), null, _epochFormat);
                    BatchWriter.SetMaxBatchSize(_batchingPointCount);
                    BatchWriter.Start(_batchingInterval);
                    BatchWriter.OnError += batchWriter_OnError;
                }
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }
        }

        /// <summary>
        /// Only the batch writer is stopped; _client is kept. Every exception is swallowed, so
        /// Disconnect never throws.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_batching == true)
                {
                    BatchWriter.Stop();
                }
            }
            catch { }
        }

        /// <summary>
        /// Each read sends a real ping and waits up to CommandTimeout. A null client, a failed ping
        /// or any exception gives Broken; the only other result is Open.
        /// </summary>
        public ConnectionState State
        {
            get
            {
                try
                {
                    if (_client != null)
                    {
                        var pingTask = _client.Diagnostics.PingAsync();
                        WaitForTaskResultOrTimeout(pingTask);
                        var pingResult = pingTask.Result;
                        if (pingResult.Success == true)
                        {
                            return ConnectionState.Open;
                        }
                    }
                }
                catch { }

                return ConnectionState.Broken;
            }
        }

        /// <summary>
        /// In seconds. It is set only by Connect and used as the wait limit in
        /// WaitForTaskResultOrTimeout.
        /// </summary>
        public int CommandTimeout { get; private set; }

        /// <summary>
        /// Infers the schema from a one-row SELECT * on the measurement instead of reading the
        /// server's key metadata. The name goes through QuoteIdentifier, so names with spaces or
        /// quotes stay valid.
        /// </summary>
        public DataSchema GetTableSchema(string tableName)
        {
            DataSchema schema = null;
            try
            {
                // SELECT * makes SQLCmdHasTimeColumn return true, so the time column stays in the
                // schema.
                return GetCommandSchema(String.Format("SELECT * FROM {0} LIMIT 1", QuoteIdentifier(tableName)));
            }
            catch(DBTypeException) {
                // Rethrown as is, so an exception that was already converted is not wrapped a
                // second time by the general catch.
                throw;
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }
            // ThrowDBTypeException always throws, so control only reaches this return path after a
            // successful call.
            return schema;
        }

        /// <summary>
        /// The mode is ignored; both overloads build the schema the same way.
        /// </summary>
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            return GetTableSchema(tableName);
        }

        /// <summary>
        /// Runs the full command and keeps only the schema built from its result, which
        /// GetCmdSchema derives from the measurement's field and tag keys. Success and failure are
        /// both reported through the status event along with the command text.
        /// </summary>
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            DataSchema schema = null;
            try
            {
                // Must be computed on the command text before the query, because GetCmdSchema
                // needs it to decide whether the time column is kept.
                bool hasTime = SQLCmdHasTimeColumn(sqlCmd);

                var queryTask = _client.Client.QueryAsync(sqlCmd, new { }, Settings.GetSetting<string>("Connection_Database"), _epochFormat);
                WaitForTaskResultOrTimeout(queryTask);
                IEnumerable<Serie> queryResult = queryTask.Result;

                GetCmdSchema(queryResult, hasTime, out schema);

                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
            }
            catch (DBTypeException)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw;
            }
            catch (Exception e)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                ThrowDBTypeException(e);
            }
            return schema;
        }

        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs the command without converting any result. withReturnData false skips
        /// GetDataValues, so the out values stay null and zero.
        /// </summary>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            DataSchema schema = null;
            List<Object[]> data = null;
            uint rowCount = 0;
            ExecuteQuery(sqlCmd, paraList, false, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Runs the command and returns the schema, the rows and the row count built by
        /// GetDataValues.
        /// </summary>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, paraList, true, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Fills in the parameters as text, sends the command, and for queries with withReturnData
        /// converts the series into schema and rows. The out values start as null and 0 and keep
        /// those values for INSERT commands.
        /// </summary>
        private void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;
            try
            {

                #region replace all query ?parameters with their content 
                // Placeholders are written as {name} in the command and are replaced by plain text
                // substitution, in list order. Every occurrence is replaced. With a null list the
                // command is sent unchanged.
                if (paraList != null)
                {
                    bool hasStringType = false;
                    string strValue = string.Empty;
                    foreach (SQLCommandParameter para in paraList)
                    {
                        strValue = string.Empty;
                        hasStringType = false;
                        // TypeID picks the literal form. An unlisted TypeID leaves strValue empty,
                        // so its placeholder is simply removed from the command.
                        switch (para.TypeID)
                        {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                            case 8:
                                // The trailing i marks an integer in InfluxDB line protocol, e.g.
                                // value 42 becomes 42i.
                                strValue = para.Value.ToString() + "i";
                                break;
                            case 4:
                                if ((bool)para.Value == true)
                                    strValue = "True";
                                else
                                    strValue = "False";
                                break;
                            case 5:
                            case 6:
                                // ToString uses the current culture, so under a culture with a
                                // decimal comma 3,5 is produced; the comma is turned back into a
                                // point, giving 3.5.
                                strValue = ((double)(para.Value)).ToString().Replace(",", ".");
                                break;
                            case 7:
                                // Same culture handling as for double, for a float value.
                                strValue = ((Single)(para.Value)).ToString().Replace(",", ".");
                                break;
                            case 9:
                            case 10:
                            case 11:
                            case 12:
                            case 13:
                            case 14:
                            case 15:
                            case 16:
                            case 17:
                                hasStringType = true;
                                // Backslashes are doubled before quotes are escaped, so the
                                // backslash added for a quote is not doubled again: a"b\ becomes
                                // a\"b\\.
                                strValue = ((string)(para.Value))?.Replace("\\", "\\\\").Replace("\"", "\\\"");
                                break;
                        }

                        if (hasStringType == true)
                        {
                            // If the command already has quotes around the placeholder, e.g.
                            // s="{p}", the escaped value goes in bare. Otherwise, e.g. s={p},
                            // quotes are added; with p = ab both forms give s="ab".
                            if (sqlCmd.Contains(String.Format("\"{{{0}}}\"", para.Name)))
                            {
                                sqlCmd = sqlCmd.Replace(String.Format("{{{0}}}", para.Name), strValue);
                            }
                            else {
                                sqlCmd = sqlCmd.Replace(String.Format("{{{0}}}", para.Name), "\"" + strValue + "\"");
                            }
                        }
                        else {
                            sqlCmd = sqlCmd.Replace(String.Format("{{{0}}}", para.Name), strValue);
                        }
                    }
                }
                #endregion


                // Commands starting with INSERT, in any case, are posted as a write: the text after
                // INSERT is line protocol. Everything else goes through the query endpoint.
                if (sqlCmd.StartsWith("INSERT", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    // The word INSERT is cut off and the rest trimmed, e.g. "INSERT m,t=a v=1i"
                    // posts "m,t=a v=1i" to the Connection_Database setting.
                    var writeTask = _client.RequestClient.PostWriteAsync(sqlCmd.Substring("INSERT".Length).Trim(), Settings.GetSetting<string>("Connection_Database"));
                    WaitForTaskResultOrTimeout(writeTask);
                }
                else
                {
                    var queryTask = _client.Client.QueryAsync(sqlCmd, Settings.GetSetting<string>("Connection_Database"), _epochFormat);
                    WaitForTaskResultOrTimeout(queryTask);
                    IEnumerable<Serie> queryResult = queryTask.Result;

                    if (withReturnData == true)
                    {
                        // Checked on the text after substitution, the same text that was sent.
                        bool hasTime = SQLCmdHasTimeColumn(sqlCmd);
                        GetDataValues(queryResult, hasTime, out schema, out data, out rowCount);
                    }
                }

                // Reached only after the write or the query and any conversion succeeded.
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
            }
            catch (DBTypeException)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw;
            }
            catch (Exception e)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                ThrowDBTypeException(e);
            }
        }

        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;

        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;

        /// <summary>
        /// Runs the query once, then hands the rows to QueryDataNotification in buffers of
        /// sampleCount rows, with statusNotification and dataNotification passed through as event
        /// senders. Each buffer carries a start time that advances by cycleTime_ms per row. The
        /// method runs to completion on the calling thread; ExecuteQuery_NotificationStop can end
        /// it early between buffers.
        /// </summary>
        public void ExecuteQuery_Notification(Object statusNotification, Object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            uint samples_total = 0;
            try
            {
                uint cyclecount = 0;
                long startTicks = 0;
                // A fresh source per call, so a stop requested for an earlier run does not cancel
                // this one.
                NotificationCts = new CancellationTokenSource();

                var queryTask = _client.Client.QueryAsync(sqlCmd, Settings.GetSetting<string>("Connection_Database"), _epochFormat);
                WaitForTaskResultOrTimeout(queryTask);
                IEnumerable<Serie> queryResult = queryTask.Result;
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);



                // Current time as a FILETIME, in 100 ns ticks since 1601 UTC; this is the time
                // stamp of the first buffer.
                startTicks = DateTime.Now.ToFileTime();

                // read table schema and update PlcDB
                DataSchema schema = null;

                bool hasTime = SQLCmdHasTimeColumn(sqlCmd);
                GetCmdSchema(queryResult, hasTime, out schema);

                List<Object[]> data = new List<Object[]>();

                // update PlcDBStatus
                OnExecuteQueryStatusNotification(statusNotification, samples_total, false, false, false);

                // Indexes come from the first series only, so later series are read with the same
                // column positions. An empty result makes First throw, which ends in the error
                // status below.
                List<int> columnIndexList = ColumnIndexList(queryResult.First(), schema);

                foreach (var serie in queryResult)
                {

                    if (serie.Values.Any())
                    {
                        // iterate over nested class rows of InfluxDB query result
                        foreach (var valuepoint in serie.Values)
                        {
                            // add current nested row to the notification buffer
                            data.Add(TransformedData(valuepoint, schema, columnIndexList, hasTime).ToArray());
                            samples_total++;

                            // The buffer is sent when it reaches exactly sampleCount rows. With
                            // sampleCount 0 it never matches, because the count is at least 1
                            // after an Add, so every row waits for the final notification.
                            if (data.Count == sampleCount)
                            {
                                // update PlcDBStatus
                                OnExecuteQueryStatusNotification(statusNotification, samples_total, false, false, false);
                                // send notification buffer to db-server while cancellation is not requested
                                OnExecuteQueryNotification(dataNotification, startTicks, schema, data);
                                cyclecount++;
                                // calculate notification Time-Stamp
                                startTicks += data.Count * (cycleTime_ms * 10000L);
                                if (NotificationCts.Token.IsCancellationRequested)
                                {
                                    break;
                                }
                                // empty notification buffer
                                data.Clear();
                            }
                        }
                    }
                }

                // Sends the remaining rows unless a stop was requested. If the rows divided evenly
                // into buffers, this sends an empty list.
                if (!NotificationCts.Token.IsCancellationRequested)
                {
                    cyclecount += 1;
                    OnExecuteQueryNotification(dataNotification, startTicks, schema, data);
                }
                //update PlcDBStatus
                OnExecuteQueryStatusNotification(statusNotification, samples_total, NotificationCts.Token.IsCancellationRequested, true, false);
            }
            catch (DBTypeException)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                // Reports done together with the error flag before rethrowing, so a status
                // receiver never waits for a run that has ended.
                OnExecuteQueryStatusNotification(statusNotification, samples_total, NotificationCts.Token.IsCancellationRequested, true, true);
                throw;
            }
            catch (Exception e)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                OnExecuteQueryStatusNotification(statusNotification, samples_total, NotificationCts.Token.IsCancellationRequested, true, true);
                ThrowDBTypeException(e);
            }

        }

        /// <summary>
        /// Only requests the stop; the running loop notices it after its next full buffer. It has
        /// no effect before the first notification query.
        /// </summary>
        public void ExecuteQuery_NotificationStop()
        {
            if (NotificationCts != null)
            {
                NotificationCts.Cancel();
            }
        }


        /// <summary>
        /// Raised with the caller's notification object as sender, not this connector.
        /// </summary>
        protected void OnExecuteQueryNotification(Object notification, long startTicks, DataSchema schema, List<object[]> data)
        {
            if (QueryDataNotification != null)
            {
                QueryDataNotification(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
            }
        }

        protected void OnExecuteQueryStatusNotification(Object notification, uint samples, bool cancel, bool done, bool error)
        {
            if (QueryStatusNotification != null)
            {
                // The busy flag is the inverse of done.
                QueryStatusNotification(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
            }
        }

        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            throw new NotImplementedException();
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out schema, out data, out rowCount);
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }

        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Uses its own temporary client built from connectionString, so it works before Connect.
        /// Null credentials become empty strings. The database created is the one named by the
        /// Connection_Database setting. Its task is read with Result, so CommandTimeout does not
        /// limit it.
        /// </summary>
        public void CreateDatabase(string connectionString, string databaseName)
        {
            try
            {
                var userid = Settings.GetSetting<string>("Authentication_UserID");
                var pass = Settings.GetSetting<string>("Authentication_Password");

                if (userid == null)
                    userid = string.Empty;

                if (pass == null)
                    pass = string.Empty;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var client = new InfluxDbClient(connectionString, userid, pass, version, QueryLocation.FormData, null, false);

                var result = client.Database.CreateDatabaseAsync(Settings.GetSetting<string>("Connection_Database")).Result;
                _ = result.Success;
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }
        }

        /// <summary>
        /// InfluxDB creates a measurement on its first write, so the table is created by writing
        /// one point with a default value for each declared column. Columns named time, in any
        /// case, are skipped.
        /// </summary>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            // Default literals in line protocol form: integers get the i suffix, text is quoted,
            // and tag values are written bare.
            Dictionary<string, string> influxTypeDefaults = new Dictionary<string, string>()
            {
                { "boolean", "false" },
                { "integer", "0i" },
                { "float", "0.0" },
                { "text", "\"DefaultTextValue\"" },
                { "tag", "DefaultTagValue" }
            };

            string influxTags = string.Empty;
            string influxFields = string.Empty;

            foreach (var para in paraList)
            {
                if (para.Name.ToLower() == "time")
                    continue;
                else if(((string)para.Value).ToLower() == "tag" || para.TypeID == (int)ColumnType.Tag)
                {
                    var tagField = string.Format("{0}={1}", para.Name, influxTypeDefaults["tag"]);
                    // Joining onto an empty string adds a leading comma, e.g.
                    // ",t=DefaultTagValue", which is the comma line protocol needs between the
                    // measurement name and its tags.
                    influxTags = String.Join(",", influxTags, tagField);
                }
                else
                {
                    var field = String.Format("{0}={1}", para.Name, influxTypeDefaults[InfluxDbColumnTypes[para.TypeID]]);
                    influxFields = String.Join(",", influxFields, field);
                }
            }

            // Fields follow a space, not a comma, so the leading comma is removed. For tag t,
            // integer v and text s the command becomes INSERT m,t=DefaultTagValue
            // v=0i,s="DefaultTextValue".
            influxFields = influxFields.Remove(0, 1);

            var insertCommand = String.Format("INSERT {0}{1} {2}", tableName, influxTags, influxFields);

            // Sent through the INSERT path of ExecuteQuery with no parameters.
            ExecuteQuery(insertCommand, null);
        }

        /// <summary>
        /// Decides whether a query's result should keep its time column. Only commands starting
        /// with upper-case SELECT are inspected; for any other command the answer is true.
        /// </summary>
        private bool SQLCmdHasTimeColumn(string sqlCmd)
        {
            var hasTimeColumn = true;

            if (sqlCmd.StartsWith("SELECT") == true)
            {
                // Adding 7 skips the text "SELECT ", so the select list starts right after it.
                int selectStartIdx = sqlCmd.ToUpper().IndexOf("SELECT ") + 7;
                int selectStopIdx = sqlCmd.ToUpper().IndexOf(" FROM ");

                // Quotes are removed so a quoted "time" matches. E.g. SELECT "time", v FROM m
                // gives the list time, v and therefore true; SELECT v FROM m gives false.
                var selectStr = sqlCmd.Substring(selectStartIdx, selectStopIdx - selectStartIdx).Replace("\"", "");

                string[] selectArgs = selectStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < selectArgs.Length; i++)
                    selectArgs[i] = selectArgs[i].Trim();
                hasTimeColumn = selectArgs.Contains("time") || selectArgs.Contains("*");

            }

            return hasTimeColumn;
        }


        /// <summary>
        /// Builds the schema from the server's metadata rather than from a query. It returns null
        /// when the database has no measurement of that name. Otherwise the columns come in this
        /// order: time first, then the field keys, then the tag keys.
        /// </summary>
        private void GetTableSchema(string tableName, out DataSchema schema)
        {

            schema = new DataSchema();

            var measurementsTask = _client.Serie.GetMeasurementsAsync(Settings.GetSetting<string>("Connection_Database"), null);
            WaitForTaskResultOrTimeout(measurementsTask);

            // The name comparison is exact and case-sensitive.
            bool tableExists = measurementsTask.Result.Any(m => m.Name == tableName);
            if (tableExists == false)
            {
                schema = null;
                return;
            }

            var fieldKeysTask = _client.Serie.GetFieldKeysAsync(Settings.GetSetting<string>("Connection_Database"), tableName);
            WaitForTaskResultOrTimeout(fieldKeysTask);
            IEnumerable<FieldKey> fieldKeys = fieldKeysTask.Result;

            // time is always the first column
            schema.Add(new DataSchemaItem("time", _timeColumnDataType, _timeColumnLength, -1, false, null, ColumnType.Undefined));

            // arrange datatype names
            foreach (var fk in fieldKeys)
            {
                // Float and double fields get 10 decimal places; all other types get -1.
                short decimalPlaces = fk.Type.ToLower() == "float" || fk.Type.ToLower() == "double" ? (short)10 : (short)-1;
                int len = 0;
                ColumnType tcDBSrv_API_ColType = ColumnType.Undefined;
                switch (fk.Type.ToLower())
                {
                    case "int64":
                    case "integer":
                        len = 8;
                        // Type names are rewritten to the server's own type names. A type not
                        // listed keeps its name, with length 0 and ColumnType.Undefined.
                        fk.Type = "Int64";
                        tcDBSrv_API_ColType = ColumnType.BigInt;
                        break;
                    case "double":
                    case "float":
                        len = 8;
                        fk.Type = "Double";
                        tcDBSrv_API_ColType = ColumnType.Float;
                        break;
                    case "boolean":
                        len = 1;
                        fk.Type = "Boolean";
                        tcDBSrv_API_ColType = ColumnType.Bit;
                        break;
                    case "string":
                        len = Settings.GetSetting<int>("Helper_MaxStringLength") + 1; //1 for null termination
                        fk.Type = "String";
                        tcDBSrv_API_ColType = ColumnType.NVarChar;
                        break;
                }

                schema.Add(new DataSchemaItem(fk.Name, fk.Type, len, decimalPlaces, false, null, tcDBSrv_API_ColType));
            }

            // get tags
            var tagKeysTask = _client.Serie.GetTagKeysAsync(Settings.GetSetting<string>("Connection_Database"), tableName);
            WaitForTaskResultOrTimeout(tagKeysTask);
            foreach (var tagKey in tagKeysTask.Result)
            {
                // Tags have the plain maximum string length, without the extra byte that string
                // fields get.
                schema.Add(new DataSchemaItem(tagKey, "tag", Settings.GetSetting<int>("Helper_MaxStringLength"), -1, false, null, ColumnType.Tag));
            }

        }

        /// <summary>
        /// Types each result column from the field keys of the first series' measurement. Columns
        /// that are not field keys, such as time or a function result, are typed from their value
        /// in the first row. Tag columns are left out here and appended after the other columns.
        /// Any exception, such as First on an empty result, is swallowed and leaves the schema as
        /// built so far, possibly empty.
        /// </summary>
        private void GetCmdSchema(IEnumerable<Serie> series, bool withTime, out DataSchema schema)
        {

            schema = new DataSchema();

            try
            {
                DataSchemaItem schemaItem;

                // Only the first series' measurement is asked for keys, so every series is typed
                // by that measurement.
                var fieldKeysTask = _client.Serie.GetFieldKeysAsync(Settings.GetSetting<string>("Connection_Database"), series.First().Name);
                WaitForTaskResultOrTimeout(fieldKeysTask);
                IEnumerable<FieldKey> fieldKeys = fieldKeysTask.Result;


                var tagKeysTask = _client.Serie.GetTagKeysAsync(Settings.GetSetting<string>("Connection_Database"), series.First().Name);
                WaitForTaskResultOrTimeout(tagKeysTask);
                IEnumerable<string> tagKeys = tagKeysTask.Result;


                for (int j = 0; j < series.First().Columns.Count; j++)
                {
                    schemaItem = new DataSchemaItem();
                    schemaItem.ColumnName = series.First().Columns[j];
                    // check if column not tag
                    if(tagKeys.FirstOrDefault(t=>t == schemaItem.ColumnName) == null)
                    {
                        var columnFieldkey = fieldKeys.FirstOrDefault(f=>f.Name == schemaItem.ColumnName);
                        if(columnFieldkey != null)
                        {
                            switch (columnFieldkey.Type)
                            {
                                case "int64":
                                case "integer":
                                    // Integer fields reuse the time column's Int64 type and 8-byte
                                    // length.
                                    schemaItem.TypeName = _timeColumnDataType;
                                    schemaItem.Length = _timeColumnLength;
                                    schemaItem.TcDBSrvColumnType = ColumnType.BigInt;
                                    break;
                                case "double":
                                case "float":
                                    schemaItem.TypeName = "Double";
                                    schemaItem.Length = _timeColumnLength;
                                    schemaItem.Decimalplaces = 10;
                                    schemaItem.TcDBSrvColumnType = ColumnType.Float;
                                    break;
                                case "boolean":
                                    schemaItem.TypeName = "Boolean";
                                    schemaItem.Length = 1;
                                    schemaItem.TcDBSrvColumnType = ColumnType.Bit;
                                    break;
                                case "string":
                                    schemaItem.TypeName = "String";
                                    schemaItem.Length = Settings.GetSetting<int>("Helper_MaxStringLength") + 1; //1 for null termination
                                    schemaItem.TcDBSrvColumnType = ColumnType.NVarChar;
                                    break;
                            }
                        }
                        else
                        {
                            // Fallback for columns without a field key: the CLR type of the first
                            // row's value decides. A null value matches no branch and leaves the
                            // type fields unset.
                            object influxColumnData = series.First().Values.First().ToList()[j];

                            if (influxColumnData is DateTime)
                            {
                                schemaItem.TypeName = _timeColumnDataType;
                                schemaItem.Length = _timeColumnLength;
                                schemaItem.TcDBSrvColumnType = ColumnType.BigInt;
                            }
                            else if (influxColumnData is float || influxColumnData is double)
                            {
                                schemaItem.TypeName = "Double";
                                schemaItem.Length = _timeColumnLength;
                                schemaItem.Decimalplaces = 10;
                                schemaItem.TcDBSrvColumnType = ColumnType.Float;
                            }
                            else if (influxColumnData is int || influxColumnData is long)
                            {
                                schemaItem.TypeName = _timeColumnDataType;
                                schemaItem.Length = _timeColumnLength;
                                schemaItem.TcDBSrvColumnType = ColumnType.BigInt;
                            }
                            else if (influxColumnData is Boolean)
                            {
                                schemaItem.TypeName = "Boolean";
                                schemaItem.Length = sizeof(Boolean);
                                schemaItem.TcDBSrvColumnType = ColumnType.Bit;
                            }
                            else if (influxColumnData is String)
                            {
                                schemaItem.TypeName = "String";
                                schemaItem.Length = Settings.GetSetting<int>("Helper_MaxStringLength") + 1; //1 for null termination
                                schemaItem.TcDBSrvColumnType = ColumnType.NVarChar;
                            }
                        }

                        schemaItem.IsReadOnly = false;
                        // The time column is dropped when the query did not select it; every other
                        // non-tag column is kept.
                        if((schemaItem.ColumnName != "time") || withTime)
                            schema.Add(schemaItem);
                    }
                }

                // add tag columns
                if (tagKeys != null)
                {
                    foreach (var tagKey in tagKeys)
                    {
                        schema.Add(new DataSchemaItem(tagKey, "tag", Settings.GetSetting<int>("Helper_MaxStringLength"), -1, false, null, ColumnType.Tag));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// With an empty result, schema stays null, data is an empty list and rowCount is 0.
        /// </summary>
        private void GetDataValues(IEnumerable<Serie> queryResult, bool withTime, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = new List<Object[]>();
            rowCount = 0;

            if (queryResult.Any() == true)
            {
                GetCmdSchema(queryResult, withTime, out schema);

                List<int> columnIndexList = ColumnIndexList(queryResult.First(), schema);

                foreach (var serie in queryResult)
                {
                    if (serie.Values.Any())
                    {
                        foreach (var valuepoint in serie.Values)
                        {
                            // When no schema column was found in the result, the raw row is copied
                            // unchanged.
                            if (columnIndexList.Count > 0)
                                data.Add(TransformedData(valuepoint, schema, columnIndexList, withTime).ToArray());
                            else
                                data.Add(valuepoint.ToArray());

                            // Counts rows across all series together.
                            rowCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each schema item, in schema order, finds the position of its column in the first
        /// series' columns. Items not found are skipped. E.g. columns time, host, v and schema
        /// time, v, host give 0, 2, 1.
        /// </summary>
        List<int> ColumnIndexList(Serie firstQueryRes, DataSchema schema)
        {
            var columnList = new List<int>();

            if(schema != null)
            {
                foreach (var schemaItem in schema)
                {
                    var index = firstQueryRes.Columns.IndexOf(schemaItem.ColumnName);
                    if (index >= 0)
                    {
                        columnList.Add(index);
                    }
                }
            }
            return columnList;
        }

        /// <summary>
        /// Builds one output row in schema order, converting each value to the type named by its
        /// schema item. Null cells become DBNull.Value. The loop ends early when the index list is
        /// shorter than the schema.
        /// </summary>
        List<object> TransformedData(IList<object> valuepoint, DataSchema schema, List<int> columnIndexList, bool withTime)
        {
            var result = new List<object>();

            for (int j = 0; j < schema.Count; j++)
            {
                if (j >= columnIndexList.Count)
                {
                    break;
                }

                int valueIndex = columnIndexList[j];
                var schemaItem = schema[j];

                // Access the value of the column
                IConvertible columnValue = (IConvertible)valuepoint[valueIndex];
                if (columnValue != null)
                {
                    // The schema gives TypeNames such as "Int64" or "Double"; they are matched in
                    // lower case. TypeNames not listed here pass the raw value through unchanged.
                    switch (schemaItem.TypeName.ToLower())
                    {
                        case "int64":
                        case "int":
                        case "integer":

                            // Time arrives as nanoseconds since the Unix epoch and is returned as
                            // a UTC FILETIME, e.g. 0 ns becomes 1970-01-01, which is FILETIME
                            // 116444736000000000.
                            if (schemaItem.ColumnName == "time")
                            {
                                if (withTime == false)
                                    continue;

                                var timestamp = ObjectExtensions.FromUnixTime(columnValue.ToInt64(null), _epochFormat);
                                result.Add(timestamp.ToFileTimeUtc());
                            }
                            else
                            {
                                result.Add(columnValue.ToInt64(null));
                            }

                            break;
                        case "boolean":
                            result.Add(columnValue.ToBoolean(null));
                            break;
                        case "tag":
                        case "string":
                        case "string_tag":
                            // Tags and strings are converted to text without a format provider.
                            result.Add(columnValue.ToString(null));
                            break;
                        case "float":
                        case "double":
                            result.Add(columnValue.ToDouble(null));
                            break;
                        default:
                            result.Add(valuepoint[valueIndex]);
                            break;
                    }
                }
                else
                {
                    result.Add(DBNull.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// Raised with this connector as sender; nothing happens when no handler is attached.
        /// </summary>
        private void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            if (DBTypeExtensionStatus != null)
            {
                DBTypeExtensionStatus(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
            }
        }




        // QDA NoSQL interface

        public void GetCollectionSchema(string collectionName, int startIndex, out DataSchema schema)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads a little-endian byte stream: an Int16 NoSQLDBType first, then a layout that
        /// depends on it. Binary and TimeSeriesDB insert streams are written as points; a
        /// TimeSeriesDB select runs its query text through ExecuteQuery. Any other NoSQLDBType
        /// throws NotSupportedException, which is not converted.
        /// </summary>
        public void ExecuteQuery_NoSQL(byte[] byteStream, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;

            var sw = Stopwatch.StartNew();

            rowCount = 0;

            TimeSeriesDbQueryType dbQueryType;
            NoSQLDBType noSqlType;


            String TimeSeriesDbName = String.Empty;
            // Convert the Byte[] Stream into the corresponding format
            BinaryReader reader = new BinaryReader(new MemoryStream(byteStream));
            try
            {

                noSqlType = (NoSQLDBType)reader.ReadInt16();

                switch (noSqlType)
                {
                    case NoSQLDBType.Binary:
                        {
                            // The name takes a fixed 256-byte field in the platform default
                            // encoding and ends at the first NUL.
                            TimeSeriesDbName = System.Text.Encoding.Default.GetString(reader.ReadBytes(256));
                            if (TimeSeriesDbName.IndexOf('\0') >= 0)
                                TimeSeriesDbName = TimeSeriesDbName.Substring(0, TimeSeriesDbName.IndexOf('\0'));

                            // An Int32 length comes next, then that many bytes of symbol
                            // description.
                            int dbInfoStreamLen = reader.ReadInt32();
                            Byte[] dbInfoStream = reader.ReadBytes(dbInfoStreamLen);

                            TcIoTStream_Symbols SymbolList;

                            if (File.Exists(_tcBaseTypesPath))
                            {
                                SymbolList = new TcIoTStream_Symbols(dbInfoStream, _tcBaseTypesPath);
                            }
                            else
                            {
                                SymbolList = new TcIoTStream_Symbols(dbInfoStream);
                            }

                            // Everything after the header is sample data: for the Binary layout,
                            // the total length minus 2 + 256 + 4 + the symbol description length.
                            Byte[] dataBuffer = reader.ReadBytes(byteStream.Length - (int)reader.BaseStream.Position);
                            InsertBinaryDataToDatabase(TimeSeriesDbName, SymbolList, dataBuffer);
                            // Disposed only after the insert has returned.
                            SymbolList.Dispose();
                        }
                        break;
                    case NoSQLDBType.TimeSeriesDB:
                        // read NoSQL query type
                        dbQueryType = (TimeSeriesDbQueryType)reader.ReadInt16();
                        switch (dbQueryType)
                        {
                            case TimeSeriesDbQueryType.Insert:
                                {
                                    // The TimeSeriesDB insert layout has one more Int16 before the
                                    // name; its value is not used.
                                    _ = reader.ReadInt16();
                                    TimeSeriesDbName = System.Text.Encoding.Default.GetString(reader.ReadBytes(256));
                                    if (TimeSeriesDbName.IndexOf('\0') >= 0)
                                        TimeSeriesDbName = TimeSeriesDbName.Substring(0, TimeSeriesDbName.IndexOf('\0'));

                                    int dbInfoStreamLen = reader.ReadInt32();
                                    Byte[] dbInfoStream = reader.ReadBytes(dbInfoStreamLen);

                                    TcIoTStream_Symbols SymbolList;

                                    if (File.Exists(_tcBaseTypesPath))
                                    {
                                        SymbolList = new TcIoTStream_Symbols(dbInfoStream, _tcBaseTypesPath);
                                    }
                                    else
                                    {
                                        SymbolList = new TcIoTStream_Symbols(dbInfoStream);
                                    }

                                    Byte[] dataBuffer = reader.ReadBytes(byteStream.Length - (int)reader.BaseStream.Position);
                                    InsertBinaryDataToDatabase(TimeSeriesDbName, SymbolList, dataBuffer);
                                    SymbolList.Dispose();
                                }
                                break;
                            case TimeSeriesDbQueryType.Select:
                                // The two Int16 values already read take 4 bytes, so the remaining
                                // length is all query text; it ends at the first NUL.
                                string queryString = System.Text.Encoding.Default.GetString(reader.ReadBytes(byteStream.Length - 4));

                                if (queryString.IndexOf('\0') >= 0)
                                    queryString = queryString.Substring(0, queryString.IndexOf('\0'));

                                try
                                {
                                    ExecuteQuery(queryString, null, out schema, out data, out rowCount);
                                }
                                catch (Exception e)
                                {
                                    ThrowDBTypeException(e);
                                }

                                break;
                        }
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }
        }


        public void CreateCollection(string connectionString, string collectionName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Turns every sample of the binary stream into points and writes them all in one request
        /// with nanosecond precision. The first symbol is the root. When its type is an ARRAY, each
        /// element becomes a separate point with the same time; otherwise each sample gives one
        /// point. With no symbols a DBTypeException is thrown before anything is parsed.
        /// </summary>
        void InsertBinaryDataToDatabase(String sTableName, TcIoTStream_Symbols SymbolInfo, Byte[] BinaryStream)
        {

            if (SymbolInfo.Symbols.Count <= 0)
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 26, "", null);

            // Only the first symbol is read; the enumerator is disposed when the method returns.
            using var symbolEnumerator = SymbolInfo.Symbols.GetEnumerator();
            symbolEnumerator.MoveNext();


            TcIoTSymbol Root = symbolEnumerator.Current;
            TcIoTBinaryStream parsedBinaryStream = new TcIoTBinaryStream(BinaryStream, makeCopy: false);
            List<InfluxData.Net.InfluxDb.Models.Point> points = new List<InfluxData.Net.InfluxDb.Models.Point>();
            InfluxData.Net.InfluxDb.Models.Point point;
            foreach (var sample in parsedBinaryStream.StreamSamples)
            {
                // Sample time stamps are FILETIME values; this is the point time unless a symbol
                // named time overrides it.
                var UnixEpochTime = DateTime.FromFileTimeUtc(sample.Timestamp);

                if (Root.DataType.StartsWith("ARRAY", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var subsymbol in Root.SubSymbols)
                    {
                        // E.g. a root ARRAY[1..3] of a structure yields three points for each
                        // sample.
                        points.Add(CreateDataPoint(sample, subsymbol.SubSymbols, sTableName, UnixEpochTime));
                    }
                }
                else
                {
                    point = CreateDataPoint(sample, Root.SubSymbols, sTableName, UnixEpochTime);
                    points.Add(point);
                }
            }

            try
            {
                var writeTask = _client.Client.WriteAsync(points, Settings.GetSetting<string>("Connection_Database"), null, _epochFormat);
                WaitForTaskResultOrTimeout(writeTask);
                var writeResult = writeTask.Result;
            }
            catch(Exception e)
            {
                ThrowDBTypeException(e);
            }

        }

        /// <summary>
        /// Builds one point from a set of symbols. A FieldName attribute renames a field. A TagName
        /// attribute turns the symbol into a tag, and it is then never written as a field.
        /// FieldName is checked first, so a symbol that carries both is written as a field.
        /// </summary>
        private InfluxData.Net.InfluxDb.Models.Point CreateDataPoint(TcIoTStreamSample sample, TcIoTSymbolCollection symbols, string sMeasurementName, DateTime UnixEpochTime)
        {
            InfluxData.Net.InfluxDb.Models.Point point = new InfluxData.Net.InfluxDb.Models.Point();
            point.Name = sMeasurementName;

            foreach (var symbol in symbols)
            {
                string columnName = string.Empty;

                if (symbol.Attributes!=null && symbol.Attributes.Count != 0)
                {
                    //: Using attribute FieldName = "[Ax1].Kinematics.PathPosition";
                    if (symbol.Attributes.Any(a => string.CompareOrdinal(a.Name, "FieldName") == 0))
                    {
                        TcIoTSymbolAttribute fieldAttribute = symbol.Attributes.First(a => string.CompareOrdinal(a.Name, "FieldName") == 0);
                        if (fieldAttribute.Value != null)
                        {
                            // A FieldName attribute with a null value falls back to the symbol's
                            // short name below.
                            columnName = fieldAttribute.Value;
                        }
                    }
                    else if (symbol.Attributes.Any(a => string.CompareOrdinal(a.Name, "TagName") == 0))
                    {
                        TcIoTSymbolAttribute tagAttribute = symbol.Attributes.First(a => string.CompareOrdinal(a.Name, "TagName") == 0);
                        if (tagAttribute.Value != null)
                        {
                            point.Tags.Add(tagAttribute.Value, CreateDataTag(sample, symbol));
                        }
                        continue;
                    }
                }
                // Symbols without a usable FieldName are named by their short name.
                if (String.IsNullOrEmpty(columnName))
                {
                    columnName = symbol.ShortName;
                }

                // A symbol named time sets the point timestamp instead of adding a field; like
                // the sample timestamp, its integer value is a FILETIME.
                if(columnName == "time")
                {
                    // The unboxing cast needs a long value, i.e. a symbol of type ULINT, LINT or
                    // INT; other types throw InvalidCastException.
                    point.Timestamp = DateTime.FromFileTimeUtc((long)CreateDataField(sample, symbol));
                }
                else
                {
                    point.Fields.Add(columnName, CreateDataField(sample, symbol));
                }
            }

            // Without a time symbol the sample time stamp is used.
            if (!point.Timestamp.HasValue)
            {
                point.Timestamp = UnixEpochTime;
            }

            return point;
        }

        /// <summary>
        /// Only string types can become tag values; any other type throws DBTypeException.
        /// </summary>
        private string CreateDataTag(TcIoTStreamSample sample, TcIoTSymbol symbol)
        {
            var dataType = symbol.DataType.ToUpperInvariant();

            // Sized types such as STRING(80) are folded to STRING so that one case covers all
            // lengths.
            if (dataType.StartsWith("STRING"))
            {
                dataType = "STRING";
            }

            switch (dataType)
            {
                case "STRING":
                case "T_MAXSTRING":
                case "TC2_SYSTEM.T_MAXSTRING":

                    string tagValue = (string)sample.GetValue<string>(symbol);
                    // The PLC string may carry its padding after a NUL, so the text is cut there.
                    if (tagValue.IndexOf('\0') >= 0)
                        tagValue = tagValue.Substring(0, tagValue.IndexOf('\0'));

                    return tagValue;
                default:
                    throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 40, "", null);
            }
        }

        /// <summary>
        /// Maps a PLC type to a field value: ULINT, LINT and INT to long, string types to text,
        /// LREAL to double and BOOL to bool. Every other type, e.g. REAL or DINT, throws
        /// DBTypeException.
        /// </summary>
        private object CreateDataField(TcIoTStreamSample sample, TcIoTSymbol symbol)
        {
            var dataType = symbol.DataType.ToUpperInvariant();

            if (dataType.StartsWith("STRING"))
            {
                dataType = "STRING";
            }

            switch (dataType)
            {
                case "ULINT":
                case "LINT":
                case "INT":
                    // All three types are read as long, so they are written as integer fields.
                    return (long)sample.GetValue<long>(symbol);
                case "STRING":
                case "T_MAXSTRING":
                case "TC2_SYSTEM.T_MAXSTRING":

                    string tagValue = (string)sample.GetValue<string>(symbol);
                    if (tagValue.IndexOf('\0') >= 0)
                        tagValue = tagValue.Substring(0, tagValue.IndexOf('\0'));

                    return tagValue;
                case "LREAL":
                    return (double)sample.GetValue<double>(symbol);
                case "BOOL":
                    return (bool)sample.GetValue<bool>(symbol);
                default:
                    throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 40, "", null);
            }
        }

        #region PlcDBModule Methods

        /// <summary>
        /// The setter also refreshes the connection-string builder from the new settings, so the
        /// builder always shows what was last assigned.
        /// </summary>
        public DBTypeSettings Settings
        {
            set
            {
                _Settings = value;
                this.connStrBuilder.ResetEntries(_Settings);
            }

            get { return _Settings; }
            
        }
        


        /// <summary>
        /// Writes one point built from matching column and value lists; columns absent from the
        /// schema are ignored. A schema TypeName of "tag" makes a value a tag, anything else makes
        /// it a field. With batching on, the point is only queued and write errors arrive later
        /// through batchWriter_OnError.
        /// </summary>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            try
            {
                if (schema == null)
                {
                    // Without a schema from the caller, it is read from the server's metadata.
                    GetTableSchema(tableName, out schema);
                }

                InfluxData.Net.InfluxDb.Models.Point newP;
                Dictionary<string, object> fieldsDict = new Dictionary<string, object>();
                Dictionary<string, object> tagsDict = new Dictionary<string, object>();

                // Used only when a Timestamp column was supplied; otherwise the point is built
                // without a Timestamp.
                DateTime timeStamp = DateTime.Now;
                bool timeStampExists = false;

                // In Append mode a Timestamp column is ignored. In the other modes it sets the point
                // time and must hold a DateTime.
                if (writeMode == WriteMode.Append)
                {
                    for (int i = 0; i <= columnList.Count - 1; i++)
                    {
                        // The column name must match a schema column exactly. A repeated column
                        // name makes Dictionary.Add throw ArgumentException, which is converted
                        // below.
                        if (schema.Any(s => s.ColumnName == columnList[i]))
                        {
                            if (schema.First(s => s.ColumnName == columnList[i]).TypeName == "tag")
                            {
                                tagsDict.Add(columnList[i], valueList[i]);
                            }
                            else
                            {
                                fieldsDict.Add(columnList[i], valueList[i]);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i <= columnList.Count - 1; i++)
                    {
                        // The Timestamp name is matched exactly and case-sensitively.
                        if (columnList[i] == "Timestamp")
                        {
                            timeStamp = (DateTime)valueList[i];
                            timeStampExists = true;
                        }
                        else
                        {
                            if (schema.Any(s => s.ColumnName == columnList[i]))
                            {
                                if (schema.First(s => s.ColumnName == columnList[i]).TypeName == "tag")
                                {
                                    tagsDict.Add(columnList[i], valueList[i]);
                                }
                                else
                                {
                                    fieldsDict.Add(columnList[i], valueList[i]);
                                }
                            }
                        }

                    }
                }

                if (timeStampExists)
                {
                    newP = new InfluxData.Net.InfluxDb.Models.Point()
                    {
                        Name = tableName,
                        Fields = fieldsDict,
                        Tags = tagsDict,
                        Timestamp = timeStamp
                    };
                }
                else
                {
                    newP = new InfluxData.Net.InfluxDb.Models.Point()
                    {
                        Name = tableName,
                        Tags = tagsDict,
                        Fields = fieldsDict
                    };
                }


                // Write mode that delete's existing record before adding a new one
                if (writeMode == WriteMode.Update)
                {
                    // Overwrite needs a column named exactly "Name". The series whose Name tag
                    // equals that value is dropped first. Without such a column, index is -1 and
                    // valueList[-1] throws. Name is a keyword, so it is quoted as an identifier; the
                    // value is a string literal in single quotes.
                    int index = columnList.FindIndex(s => String.Compare(s, "Name", false) == 0);
                    // The value is escaped for single quotes: O'Neil becomes the literal
                    // 'O\'Neil'.
                    var deleteResult = _client.Serie.DropSeriesAsync(Settings.GetSetting<string>("Connection_Database"), tableName, new List<string>() { string.Format("\"Name\" = '{0}'", ((String)valueList[index])?.Replace("\\", "\\\\").Replace("'", "\\'")) });
                    WaitForTaskResultOrTimeout(deleteResult);
                }

                if (_batching == true)
                {
                    BatchWriter.AddPoint(newP);
                }
                else
                {

                    // This write uses millisecond precision, unlike the nanosecond precision used
                    // elsewhere.
                    var writeTask = _client.Client.WriteAsync(newP, Settings.GetSetting<string>("Connection_Database"), null, "ms");
                    WaitForTaskResultOrTimeout(writeTask);
                    var writeResult = writeTask.Result;
                    if (writeResult.Success)
                    {
                        return;
                    }
                    else
                        throw new DBTypeException((int)writeResult.StatusCode, "", writeResult.Body, null);
                }
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }

        }



        /// <summary>
        /// Reads columns of a measurement through a SELECT built by the command builder. Timestamp
        /// stands for time, and columns unknown to the schema are dropped. The returned schema
        /// comes from the query result, not from the metadata used to filter the columns.
        /// </summary>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;

            try
            {
                // schema was set to null just above, so the metadata is always read here.
                if (schema == null)
                {
                    GetTableSchema(tableName, out schema);
                }

                List<string> columnList_influx = new List<string>();

                foreach (string column in columnList)
                {
                    if (column == "Timestamp")
                        columnList_influx.Add("time");
                    else if (schema.Any(s => s.ColumnName == column))
                        columnList_influx.Add(column);
                }

                // Ordering by Timestamp or ID becomes ordering by time.
                if (orderBy == "Timestamp" || orderBy == "ID")
                    orderBy = "time";

                var command = commandBuilder.CreateCommand_SELECT("", tableName, columnList_influx.ToArray(), filter, orderBy, orderType);
                
                ExecuteQuery(command.CommandString, null, out schema, out data, out rowCount);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }
        }

        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            CreateTable(tableName, nameSpace, paraList);
        }

        public void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            CreateDatabase(connectionString, databaseName);
        }

        /// <summary>
        /// Turns the PLC parameter list into SQLCommandParameter entries whose TypeIDs select the
        /// literal forms in ExecuteQuery, then runs the expression. Integer types map to TypeIDs 0
        /// to 3 or 8 and get the i suffix, Double64 and Float32 become decimal text, and String and
        /// WString become quoted text. NULL parameters are not added, so their placeholders stay in
        /// the command.
        /// </summary>
        public void FB_PLCDBCmd(String sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;

            List<SQLCommandParameter> csParaList = new List<SQLCommandParameter>();
            foreach (PLCDBCmdParameterItem plcdbParameter in paraList)
            {
                switch (plcdbParameter.ParameterType)
                {
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 4, plcdbParameter.ParameterValue, 1));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 3, plcdbParameter.ParameterValue, 1));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 8, plcdbParameter.ParameterValue, 4));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 2, plcdbParameter.ParameterValue, 2));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 1, plcdbParameter.ParameterValue, 4));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 0, plcdbParameter.ParameterValue, 8));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 6, plcdbParameter.ParameterValue, 8));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 7, plcdbParameter.ParameterValue, 4));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 9, plcdbParameter.ParameterValue, (int)plcdbParameter.ParameterSize));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                        csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, 15, plcdbParameter.ParameterValue, (int)plcdbParameter.ParameterSize));
                        break;
                    case PLCDBCmdParameterItem.PLCDBCmdParameterType.NULL:
                        // nothing to add
                        break;
                }
            }
            

            ExecuteQuery(sExpression, csParaList, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Each read pings the server through State.
        /// </summary>
        public bool ConnectionOpen
        {
            get
            {
                if (this.State == ConnectionState.Open)
                    return true;
                return false;
            }
        }

        public string JsonWriterSettings
        {
            get { return jsonWriterSettings; }
            set { jsonWriterSettings = value; }
        }
        #endregion

        #region SQLDBModule Methods

        /// <summary>
        /// The SQL module open and close map directly to Connect and Disconnect.
        /// </summary>
        public void FB_SQLConnection_Open(string connectionString, Int32 CommandTimeout)
        {
            Connect(connectionString, CommandTimeout);
        }

        public void FB_SQLConnection_Close()
        {
            Disconnect();
        }

        public void FB_SQLCommand(String sqlCmd)
        {
            ExecuteQuery(sqlCmd, null);
        }

        public void FB_SQLCommand(String sqlCmd, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Both stored-procedure variants reach the private ExecuteStoredProcedure, which throws
        /// NotImplementedException.
        /// </summary>
        public void FB_SQLStoredProcedure(String procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;
            ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        public void FB_SQLStoredProcedure(String procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        #endregion

        #region NoSQLDBModule Methods

        /// <summary>
        /// Runs the stream and discards any rows a select returns.
        /// </summary>
        public void FB_NoSQLExecuteQuery(Byte[] byteStream)
        {
            DataSchema schema = null;
            List<object[]> data = null;
            uint rowCount = 0;

            ExecuteQuery_NoSQL(byteStream, out schema, out data, out rowCount);
        }

        public void FB_NoSQLExecuteQuery(Byte[] byteStream, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            ExecuteQuery_NoSQL(byteStream, out schema, out data, out rowCount);
        }
        #endregion

        #region Ringbuffer time management
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            try
            {
                // The span is cut to whole seconds, e.g. 90.7 s becomes time < now() - 90s.
                // DROP SERIES takes no time condition, so the points are removed with DELETE.
                var deleteTask = _client.Client.QueryAsync($"DELETE FROM {QuoteIdentifier(tableName)} WHERE time < now() - {(int)timespan.TotalSeconds}s", Settings.GetSetting<string>("Connection_Database"), _epochFormat);
                // Only waits for the delete; its response is not read.
                WaitForTaskResultOrTimeout(deleteTask);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }
        }

        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            try
            {
                // This reads the single row at position ringBuffPara counted from the newest; it
                // and all older rows are then deleted, so the newest ringBuffPara rows stay. If
                // the table has that many rows or fewer, nothing is deleted.
                var queryTask = _client.Client.QueryAsync($"SELECT * FROM {QuoteIdentifier(tableName)} ORDER BY time DESC LIMIT 1 OFFSET {(int)ringBuffPara}", Settings.GetSetting<string>("Connection_Database"), _epochFormat);
                WaitForTaskResultOrTimeout(queryTask);
                IEnumerable<Serie> queryResult = queryTask.Result;
                if (!queryResult.Any())
                    return;

                // The time cell is a nanosecond epoch (_epochFormat).
                var indexOfTimeColumn = queryResult.First().Columns.IndexOf("time");
                var timeColumnValue = (long)queryResult.First().Values.First()[indexOfTimeColumn];

                // E.g. with rows t1 to t5 and ringBuffPara 3, the descending offset 3 reads t2,
                // and time <= t2 removes t1 and t2, leaving t3 to t5.
                var deleteTask = _client.Client.QueryAsync($"DELETE FROM {QuoteIdentifier(tableName)} WHERE time <= {timeColumnValue}", Settings.GetSetting<string>("Connection_Database"), _epochFormat);
                WaitForTaskResultOrTimeout(deleteTask);
                var deleteResult = deleteTask.Result;

            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }

        }
        #endregion

        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
        }



        /// <summary>
        /// Wraps a name in double quotes after escaping backslashes and quotes: my"m becomes
        /// "my\"m". A null name gives an empty pair of quotes.
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            return "\"" + identifier?.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Blocks until the task finishes or CommandTimeout seconds pass; a task that is still
        /// running is not cancelled. Task.Wait reports task failures as AggregateException, so the
        /// Influx exception ends up as InnerException. With a timeout of 0 any task not yet
        /// finished times out at once.
        /// </summary>
        private void WaitForTaskResultOrTimeout(Task task)
        {
            if (!task.Wait(TimeSpan.FromSeconds(CommandTimeout)))
            {
                throw new InfluxDataApiException(HttpStatusCode.RequestTimeout, "Command timeout was reached");
            }
        }

        /// <summary>
        /// Disposes the notification token source, the connection-string builder and the settings,
        /// and clears ClassNames.
        /// </summary>
        public void Dispose()
        {
            NotificationCts?.Dispose();
            ((IDisposable)ConnectionStringBuilder)?.Dispose();
            Settings?.Dispose();
            ClassNames = null;
        }

        public override string ToString()
        {
            // Reports the connector by its display name.
            return Name;
        }

        /// <summary>
        /// A failed batch write is reported on the batch writer's thread, after FB_PLCDBWrite has
        /// returned, so it goes to the status event.
        /// </summary>
        private void batchWriter_OnError(object sender, Exception e)
        {
            OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed batch write", e.Message);
        }
        #region Exception handling

        private void ThrowDBTypeException(InfluxDataApiException ex)
        {
            // API errors keep the HTTP status code as the error number and the response body as
            // the message.
            throw new DBTypeException(DBTypeException.ExceptionSource.DB, (int)ex.StatusCode, ex.ResponseBody, ex);
        }

        private void ThrowDBTypeException(InfluxDataWarningException ex)
        {
            // Warnings keep their HResult and warning text.
            throw new DBTypeException(DBTypeException.ExceptionSource.DB, ex.HResult, ex.WarningMessage, ex);
        }

        private void ThrowDBTypeException(InfluxDataException ex)
        {
            // Other Influx errors report the message of the innermost exception.
            var innerException = getInnermostException(ex);
            throw new DBTypeException(DBTypeException.ExceptionSource.DB, 67, innerException.Message, innerException);
        }

        /// <summary>
        /// Every catch block passes an Exception-typed value, so this overload runs first and
        /// dispatches on the type of ex.InnerException only, which is where Task.Wait puts the
        /// Influx exception. The timeout exception thrown directly by WaitForTaskResultOrTimeout is
        /// not an inner exception, so it falls through and is reported as an Internal error with
        /// its own message.
        /// </summary>
        private void ThrowDBTypeException(Exception ex)
        {
            if(ex.InnerException != null)
            {
                if(ex.InnerException is InfluxDataApiException)
                {
                    ThrowDBTypeException((InfluxDataApiException)ex.InnerException);
                }
                else if (ex.InnerException is InfluxDataWarningException)
                {
                    ThrowDBTypeException((InfluxDataWarningException)ex.InnerException);
                }
                else if (ex.InnerException is InfluxDataException)
                {
                    ThrowDBTypeException((InfluxDataException)ex.InnerException);
                }
            }
            var innerException = getInnermostException(ex);
            throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 1000, innerException.Message, innerException);
        }

        /// <summary>
        /// Follows InnerException recursively and returns the deepest exception, or ex itself when
        /// it has no inner exception.
        /// </summary>
        private Exception getInnermostException(Exception ex)
        {
            if(ex.InnerException == null)
            {
                return ex;
            }
            else return getInnermostException(ex.InnerException);
        }
        #endregion
    }
}
