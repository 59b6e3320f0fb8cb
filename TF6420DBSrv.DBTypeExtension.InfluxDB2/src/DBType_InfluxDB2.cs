/*
 * Connects the database server to an InfluxDB 2.x instance through the InfluxDB client library. It
 * turns the server's connector calls into line-protocol writes, delete requests by predicate, and
 * Flux queries. Connect builds the client and stores the org and bucket that later writes, deletes
 * and queries use, so it has to run before them. Commands go through the private ExecuteQuery,
 * QueryTables and GetDataValues, which flatten Flux tables into one schema and a list of rows, and
 * each client call is awaited through WaitForTaskResultOrTimeout. The PLC function-block methods
 * map table reads and writes onto points, tags and fields, the NoSQL path decodes a binary sample
 * stream into points, and the ring-buffer methods delete old points by time or by count.
 */
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using InfluxDB.Client.Core.Exceptions;
using InfluxDB.Client.Core.Flux.Domain;
using InfluxDB.Client.Writes;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TF6420DBSrv.DBTypeDefinition;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TF6420DBSrv.DBTypeExtension.InfluxDB2
{
    /// <summary>
    /// Connector for InfluxDB 2.x. Commands are the forms SQLCommandBuilder_InfluxDB2 builds: text
    /// after IXDB2_LINEPROTOCOL# is written as line protocol, text after IXDB2_DELETE# is a delete
    /// predicate, and anything else (with or without IXDB2_FLUX#) is a Flux query whose tables
    /// come back as rows.
    /// </summary>
    public class DBType_InfluxDB2 : IDBType, IDBConnector, ITcDBSrvConnector
    {
        /// <summary>
        /// Markers that commands carry in front of their payload. ExecuteQuery and QueryTables find
        /// them with an ordinal IndexOf and drop all text up to and including the marker, so
        /// anything written before a marker is ignored.
        /// </summary>
        private const string cFluxQueryIdentifier = "IXDB2_FLUX#";
        private const string cLineProtocolIdentifier = "IXDB2_LINEPROTOCOL#";
        private const string cDeleteIdentifier = "IXDB2_DELETE#";
        /// <summary>
        /// Column in which Flux returns a point's time. PLC reads and writes map the server's
        /// Timestamp column onto it, and CreateTable leaves it out.
        /// </summary>
        private const string cTimeColumn = "_time";

        /// <summary>
        /// Deletes cover the whole time span the server can store (nanoseconds since 1970 in an
        /// Int64), so a predicate alone decides which points go.
        /// </summary>
        private static readonly DateTime cDeleteStart = new DateTime(1677, 9, 22, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Every full-span delete uses this as its end. RingBuffer_Time and RingBuffer_Count use a
        /// computed cut-off instead.
        /// </summary>
        private static readonly DateTime cDeleteStop = new DateTime(2262, 4, 11, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Created anew by each ExecuteQuery_Notification call and cancelled by
        /// ExecuteQuery_NotificationStop. It stays null until the first notification query, which
        /// is why Stop and Dispose check it for null.
        /// </summary>
        CancellationTokenSource NotificationCts;

        private string _tcBaseTypesPath;
        /// <summary>
        /// Null before Connect and after Disconnect. Calls that use it in that state fail inside
        /// their try blocks and come back from ThrowDBTypeException as code 1000.
        /// </summary>
        private InfluxDBClient _client;
        /// <summary>
        /// Read from the connection string in Connect and passed to every write, delete and query,
        /// so all data goes to this one org and bucket.
        /// </summary>
        private string _org;
        private string _bucket;
        /// <summary>
        /// Also supplies DBTypeID, and the Settings setter resets its entries whenever new settings
        /// arrive.
        /// </summary>
        private ConnectionStringBuilder_InfluxDB2 connStrBuilder;
        /// <summary>
        /// Used here only to build the SELECT commands for table schemas and PLC reads.
        /// </summary>
        private SQLCommandBuilder_InfluxDB2 commandBuilder;
        private DBTypeSettings _Settings;

        public DBType_InfluxDB2()
        {
            connStrBuilder = new ConnectionStringBuilder_InfluxDB2();
            commandBuilder = new SQLCommandBuilder_InfluxDB2();
            // Tells the server which type names fill the connector, connection string builder and
            // command builder roles.
            ClassNames = new ClassDictionary(new KeyValuePair<ClassType, String>(ClassType.Connector, GetType().Name),
                                             new KeyValuePair<ClassType, String>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_InfluxDB2).Name),
                                             new KeyValuePair<ClassType, String>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_InfluxDB2).Name));
            // Checked for existence only when a NoSQL stream is decoded. A missing file makes the
            // symbol decoder work without the base type list.
            _tcBaseTypesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TcBaseTypes.tmc");
        }

        public int DBTypeID
        {
            // Taken from the connection string builder so that both report the same ID.
            get { return connStrBuilder.DBTypeID; }
        }

        public string Name
        {
            get { return "InfluxDB2"; }
        }

        public string Description
        {
            get { return "Database Server Connector (\"InfluxDB2\")"; }
        }

        public bool CESupported
        {
            get { return false; }
        }

        public ClassDictionary ClassNames { get; private set; }

        /// <summary>
        /// Advertises both connector interfaces, so the server may call the generic IDBConnector
        /// methods as well as the FB_ function-block methods below.
        /// </summary>
        public DBType_Interface InterfaceType
        {
            get
            {
                return DBType_Interface.IDBConnector | DBType_Interface.ITcDBSrvConnector;
            }
        }

        /// <summary>
        /// Raised by OnDBTypeExtensionStatus after commands to report success or failure, together
        /// with the command text as it was passed in.
        /// </summary>
        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        /// <summary>
        /// Carries buffers of rows from ExecuteQuery_Notification. The sender is the
        /// dataNotification object the caller supplied, not this connector.
        /// </summary>
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;

        /// <summary>
        /// Raised with busy, cancel, done and error flags while ExecuteQuery_Notification hands out
        /// rows. The sender is the caller's statusNotification object.
        /// </summary>
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;

        public IConnectionStringBuilder ConnectionStringBuilder
        {
            get { return connStrBuilder; }
        }

        /// <summary>
        /// In seconds. Set by Connect and read by WaitForTaskResultOrTimeout on every client call.
        /// </summary>
        public int CommandTimeout { get; private set; }

        /// <summary>
        /// The connection string is the builder's "server?org=..&bucket=..[&token=..]&", which the
        /// client options read as they are. In Username/Password mode the credentials come from
        /// the settings and open a session instead.
        /// </summary>
        public void Connect(string connectionString, int cmdTimeout)
        {
            try
            {
                CommandTimeout = cmdTimeout;

                // The options constructor parses the builder's connection string, so URL, org,
                // bucket and an optional token all come from it.
                var options = new InfluxDBClientOptions(connectionString);
                // With 0 or less, the client keeps its own timeout. A positive value also bounds
                // the client's HTTP calls.
                if (CommandTimeout > 0)
                    options.Timeout = TimeSpan.FromSeconds(CommandTimeout);

                // Settings may still be null here. In that case userId is null and only token
                // authentication is possible.
                string userId = Settings?.GetSetting<string>("Authentication_UserID");
                // A token in the connection string wins over credentials from the settings. A
                // missing password becomes an empty string.
                if (String.IsNullOrEmpty(options.Token) && !String.IsNullOrEmpty(userId))
                {
                    options.Username = userId;
                    options.Password = Settings.GetSetting<string>("Authentication_Password") ?? string.Empty;
                }

                _org = options.Org;
                _bucket = options.Bucket;
                // A second Connect disposes the earlier client before replacing it, so
                // reconnecting never keeps two clients open.
                _client?.Dispose();
                _client = new InfluxDBClient(options);

                // The client's ping reports a failure as false, not as an exception.
                if (WaitForTaskResultOrTimeout(_client.PingAsync()) == false)
                    throw new DBTypeException(DBTypeException.ExceptionSource.DB, (int)System.Net.HttpStatusCode.ServiceUnavailable, "No answer from " + options.Url, null);
            }
            catch (DBTypeException)
            {
                // DBTypeExceptions, including the ping and timeout errors, pass through unchanged.
                // Any other failure is wrapped by ThrowDBTypeException.
                throw;
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }
        }

        public void Disconnect()
        {
            try
            {
                // Errors while disposing are swallowed, so Disconnect always ends with a null
                // client, and calling it twice does no harm.
                _client?.Dispose();
            }
            catch { }
            _client = null;
        }

        public ConnectionState State
        {
            // Pings on every read, so each check is a network round trip bounded by
            // CommandTimeout. A null client, a false ping, a timeout or any exception all give
            // Broken, never Closed.
            get
            {
                try
                {
                    if (_client != null && WaitForTaskResultOrTimeout(_client.PingAsync()))
                    {
                        return ConnectionState.Open;
                    }
                }
                catch { }

                return ConnectionState.Broken;
            }
        }

        /// <summary>
        /// Reads the first point of every field of the measurement through the builder's SELECT.
        /// Without an order the tags stay in the group key, so they come back as tag columns. A
        /// measurement without points gives an empty schema.
        /// </summary>
        public DataSchema GetTableSchema(string tableName)
        {
            DataSchema schema = null;
            try
            {
                // Passes no columns, filter or order and a limit of 1, so only enough data to
                // learn the column types is read.
                var command = commandBuilder.CreateCommand_SELECT(_bucket, tableName, (ICommandParameter[])null, (string)null, null, null, 1);
                // Only the schema is kept; the rows and count go to discards.
                GetDataValues(QueryTables(command.CommandString), out schema, out _, out _);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception e)
            {
                ThrowDBTypeException(e);
            }
            return schema;
        }

        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            // The mode is ignored, so every mode reads the schema the same way.
            return GetTableSchema(tableName);
        }

        /// <summary>
        /// Only a Flux query has a schema; writes and deletes are not run for it and give an empty
        /// schema.
        /// </summary>
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            DataSchema schema = new DataSchema();
            try
            {
                // Uses Contains, so a marker anywhere in the text counts. A null sqlCmd throws
                // here; the error status event is raised and the exception is wrapped as code
                // 1000.
                if (sqlCmd.Contains(cLineProtocolIdentifier) || sqlCmd.Contains(cDeleteIdentifier))
                    return schema;

                // The Flux query really runs against the server, so learning a schema costs a full
                // query and its result transfer.
                GetDataValues(QueryTables(sqlCmd), out schema, out _, out _);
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
            // InfluxDB has no stored procedures. The schema request fails before anything is sent.
            throw new NotSupportedException();
        }

        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            // The public overloads differ only in whether the result tables are converted into a
            // schema and rows.
            ExecuteQuery(sqlCmd, paraList, false, out _, out _, out _);
        }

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
                // Placeholders are replaced before the marker search, but the status events below
                // report the original sqlCmd, not the substituted text.
                string command = ReplaceParameters(sqlCmd, paraList);

                int index;
                // Checked in this order, so a command that contains the line-protocol marker is a
                // write even if the delete marker also appears.
                if ((index = command.IndexOf(cLineProtocolIdentifier, StringComparison.Ordinal)) >= 0)
                {
                    // The builder breaks lines with "\r"; line protocol needs "\n" between points.
                    string lines = command.Substring(index + cLineProtocolIdentifier.Length).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
                    // Points are written with nanosecond precision, so times in the text must be
                    // nanoseconds since the Unix epoch, which is what ReplaceParameters produces
                    // for DateTime values in line protocol.
                    WaitForTaskResultOrTimeout(_client.GetWriteApiAsync().WriteRecordAsync(lines, WritePrecision.Ns, _bucket, _org));
                }
                else if ((index = command.IndexOf(cDeleteIdentifier, StringComparison.Ordinal)) >= 0)
                {
                    // Everything after the marker is the predicate. The time range always runs
                    // from cDeleteStart to cDeleteStop.
                    string predicate = command.Substring(index + cDeleteIdentifier.Length).Trim();
                    WaitForTaskResultOrTimeout(_client.GetDeleteApi().Delete(cDeleteStart, cDeleteStop, predicate, _bucket, _org));
                }
                else
                {
                    // The query runs even when no data is wanted, so errors in the Flux text still
                    // surface; the tables are then discarded.
                    List<FluxTable> tables = QueryTables(command);
                    if (withReturnData == true)
                    {
                        GetDataValues(tables, out schema, out data, out rowCount);
                    }
                }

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

        /// <summary>
        /// Replaces every {name} by the parameter's value as a literal: strings quoted and escaped
        /// (only escaped where the command already quotes the placeholder), booleans as
        /// true/false, integers with the "i" suffix in line protocol, times as RFC 3339 in Flux
        /// and as nanoseconds in line protocol. Values of other types leave the placeholder.
        /// </summary>
        private static string ReplaceParameters(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            // A null list leaves the command unchanged. FB_SQLCommand and the NoSQL select always
            // pass null.
            if (paraList == null)
                return sqlCmd;

            // Decided once for the whole command, so every parameter is formatted either for line
            // protocol or for Flux.
            bool lineProtocol = sqlCmd.Contains(cLineProtocolIdentifier);
            foreach (SQLCommandParameter para in paraList)
            {
                // Names are matched literally and case-sensitively, and every occurrence is
                // replaced. A parameter Temp replaces {Temp} but not {temp}.
                string placeholder = "{" + para.Name + "}";
                string value;
                switch (para.Value)
                {
                    case string s:
                        // Backslashes are escaped before quotes, otherwise the backslash added for
                        // a quote would be doubled again. a"b becomes a\"b, and a\b becomes a\\b.
                        value = s.Replace("\\", "\\\\").Replace("\"", "\\\"");
                        if (!lineProtocol)
                            value = value.Replace("${", "\\${");
                        // Checks the text as changed by the earlier parameters. Where the command
                        // has "{name}" already in quotes, the value is only escaped; otherwise the
                        // value hello replaces {name} by "hello".
                        if (!sqlCmd.Contains("\"" + placeholder + "\""))
                            value = "\"" + value + "\"";
                        break;
                    case bool b:
                        value = b ? "true" : "false";
                        break;
                    case float or double or decimal:
                        // The invariant culture keeps a dot as the decimal separator, so 1.5 stays
                        // 1.5 on any machine locale.
                        value = Convert.ToString(para.Value, CultureInfo.InvariantCulture);
                        break;
                    case sbyte or byte or short or ushort or int or uint or long or ulong:
                        // Line protocol marks integer fields with a trailing i, so 42 becomes 42i
                        // there and stays 42 in Flux.
                        value = Convert.ToString(para.Value, CultureInfo.InvariantCulture) + (lineProtocol ? "i" : "");
                        break;
                    case DateTime dt:
                        // Ticks are 100 ns, so the tick difference times 100 gives nanoseconds
                        // since the epoch; one second after the epoch is 10,000,000 ticks and
                        // becomes 1,000,000,000. Local times are converted to UTC first, in both
                        // branches.
                        value = lineProtocol ? ((dt.ToUniversalTime().Ticks - DateTime.UnixEpoch.Ticks) * 100).ToString(CultureInfo.InvariantCulture)
                                             : dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
                        break;
                    default:
                        // Values of any other type, such as byte arrays, skip the Replace, and
                        // their placeholder stays in the command.
                        continue;
                }
                // Each replacement works on the text already changed by earlier parameters, so a
                // {name} that appears inside an earlier value is replaced too.
                sqlCmd = sqlCmd.Replace(placeholder, value);
            }
            return sqlCmd;
        }

        private List<FluxTable> QueryTables(string command)
        {
            // The Flux marker is optional; without it the whole command is taken as Flux.
            int index = command.IndexOf(cFluxQueryIdentifier, StringComparison.Ordinal);
            string flux = index >= 0 ? command.Substring(index + cFluxQueryIdentifier.Length) : command;
            // Blocks until all result tables are read into memory, bounded by CommandTimeout.
            return WaitForTaskResultOrTimeout(_client.GetQueryApi().QueryAsync(flux, _org));
        }

        /// <summary>
        /// One schema column per distinct column of all tables (the result and table columns
        /// left out); a column whose type differs between tables (e.g. _value of fields of
        /// different types) is a string column. Each record becomes one row, with DBNull where
        /// its table lacks a column.
        /// </summary>
        private void GetDataValues(List<FluxTable> tables, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Empty input gives an empty schema, an empty row list and a count of 0, never null.
            schema = new DataSchema();
            data = new List<object[]>();
            rowCount = 0;

            var columns = new List<FluxColumn>();
            foreach (var table in tables)
            {
                foreach (var column in table.Columns)
                {
                    // result and table describe the output tables, not the data, so they never
                    // become schema columns.
                    if (column.Label == "result" || column.Label == "table")
                        continue;
                    // The first table that shows a label fixes that column's position, so the
                    // column order follows the table order.
                    int known = columns.FindIndex(c => c.Label == column.Label);
                    if (known < 0)
                        columns.Add(column);
                    else if (columns[known].DataType != column.DataType)
                        columns[known] = new FluxColumn { Label = column.Label, DataType = "string", Group = false };
                }
            }
            foreach (var column in columns)
            {
                // schema[i] lines up with columns[i], which the row loop below relies on when it
                // converts values.
                schema.Add(CreateSchemaItem(column));
            }

            foreach (var table in tables)
            {
                foreach (var record in table.Records)
                {
                    var row = new object[columns.Count];
                    for (int i = 0; i < columns.Count; i++)
                    {
                        object value;
                        // TryGetValue leaves value null when the record has no such label, and
                        // TransformedData turns that into DBNull.
                        record.Values.TryGetValue(columns[i].Label, out value);
                        row[i] = TransformedData(value, schema[i]);
                    }
                    data.Add(row);
                    // rowCount equals the total record count of all tables.
                    rowCount++;
                }
            }
        }

        /// <summary>
        /// Flux types map to the server's type names; times are Int64 FILETIME values (UTC) and
        /// string columns in the group key that are not technical (leading "_") are tags.
        /// </summary>
        private DataSchemaItem CreateSchemaItem(FluxColumn column)
        {
            // Read once per column. Without settings the length is 0, so string columns report a
            // size of 1 and tags a size of 0.
            int maxStringLength = Settings?.GetSetting<int>("Helper_MaxStringLength") ?? 0;
            switch (column.DataType)
            {
                case "long":
                    return new DataSchemaItem(column.Label, "Int64", 8, -1, false, column.DataType, ColumnType.BigInt);
                case "unsignedLong":
                    return new DataSchemaItem(column.Label, "UInt64", 8, -1, false, column.DataType, ColumnType.BigInt);
                case "double":
                    // Only doubles report a precision (10); every other type reports -1.
                    return new DataSchemaItem(column.Label, "Double", 8, 10, false, column.DataType, ColumnType.Float);
                case "boolean":
                    return new DataSchemaItem(column.Label, "Boolean", 1, -1, false, column.DataType, ColumnType.Bit);
                case "dateTime:RFC3339":
                case "dateTime:RFC3339Nano":
                    // Time columns are reported as Int64 so that TransformedData converts their
                    // Instant values into FILETIME numbers.
                    return new DataSchemaItem(column.Label, "Int64", 8, -1, false, column.DataType, ColumnType.BigInt);
                default:
                    // Group-key string columns whose label has no leading underscore, such as a
                    // tag host, get the type name tag. FB_PLCDBWrite uses that name to write them
                    // back as tags, while _measurement and _field stay strings.
                    if (column.Group && !column.Label.StartsWith("_"))
                        return new DataSchemaItem(column.Label, "tag", maxStringLength, -1, false, column.DataType, ColumnType.Tag);
                    return new DataSchemaItem(column.Label, "String", maxStringLength + 1, -1, false, column.DataType, ColumnType.NVarChar); //1 for null termination
            }
        }

        private static object TransformedData(object value, DataSchemaItem schemaItem)
        {
            if (value == null)
                return DBNull.Value;

            switch (schemaItem.TypeName)
            {
                case "Int64":
                    if (value is Instant instant)
                        return instant.ToDateTimeUtc().ToFileTimeUtc();
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case "UInt64":
                    return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
                case "Double":
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "Boolean":
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                default:
                    // Strings, tags and merged columns use the invariant culture, so a double 1.5
                    // in a merged string column reads "1.5".
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public void ExecuteQuery_Notification(Object statusNotification, Object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            uint samples_total = 0;
            // A new token source is created on each call, so a Stop that arrives before this line
            // only reaches the previous source.
            NotificationCts = new CancellationTokenSource();
            try
            {
                // The whole result is read before the first buffer is sent. The command text goes
                // to QueryTables without parameter substitution.
                GetDataValues(QueryTables(sqlCmd), out DataSchema schema, out List<object[]> rows, out _);
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

                // startTicks is a FILETIME; each sent buffer advances it by rows * cycleTime_ms.
                long startTicks = DateTime.Now.ToFileTime();
                var data = new List<object[]>();
                // The first status event reports zero samples, before any data is sent.
                OnExecuteQueryStatusNotification(statusNotification, samples_total, false, false, false);

                foreach (var row in rows)
                {
                    if (NotificationCts.Token.IsCancellationRequested)
                        break;
                    data.Add(row);
                    samples_total++;
                    // With sampleCount 0 this never matches, because data holds at least one row
                    // here, so all rows go out as the final buffer.
                    if (data.Count == sampleCount)
                    {
                        OnExecuteQueryStatusNotification(statusNotification, samples_total, false, false, false);
                        OnExecuteQueryNotification(dataNotification, startTicks, schema, data);
                        // cycleTime_ms * 10000 turns milliseconds into 100 ns ticks. A buffer of
                        // 10 rows at 100 ms moves startTicks by 10,000,000 ticks, which is one
                        // second.
                        startTicks += data.Count * (cycleTime_ms * 10000L);
                        data = new List<object[]>();
                    }
                }

                // The remainder is sent unless cancelled.
                if (!NotificationCts.Token.IsCancellationRequested)
                {
                    // This can be an empty buffer when the row count is an exact multiple of
                    // sampleCount or the query gave no rows.
                    OnExecuteQueryNotification(dataNotification, startTicks, schema, data);
                }
                // The last status event has done true and busy false, and its cancel flag shows
                // whether Stop was called.
                OnExecuteQueryStatusNotification(statusNotification, samples_total, NotificationCts.Token.IsCancellationRequested, true, false);
            }
            catch (DBTypeException)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                // A failure still ends the sequence with done and error set before the exception
                // leaves the method.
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

        public void ExecuteQuery_NotificationStop()
        {
            // Only requests a stop. The row loop sees it before the next row, and neither further
            // buffers nor the remainder are sent.
            if (NotificationCts != null)
            {
                NotificationCts.Cancel();
            }
        }

        /// <summary>
        /// startTicks is the FILETIME given to the first row of the buffer, and every buffer
        /// carries the same schema instance.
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
                // Busy is the opposite of done, so every status event but the last reports busy.
                QueryStatusNotification(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
            }
        }

        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            // Bulk inserts from a DataTable are not offered by this connector.
            throw new NotSupportedException();
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out _, out _, out _);
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }

        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Every public stored-procedure method ends here and throws before anything is sent.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Buckets are not created through this connector (the command builder's CREATE_DB is
        /// "not supported" too).
        /// </summary>
        public void CreateDatabase(string connectionString, string databaseName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// InfluxDB2 creates a measurement with its first point, so one point with default values
        /// is written: tag columns (type Tag or value "tag") get a default tag value, the other
        /// columns a default field value of their type. Columns that stand for the point time
        /// (_time, Timestamp, ID) are left out.
        /// </summary>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            try
            {
                // The table name is the measurement name; nameSpace is not used.
                PointData point = PointData.Measurement(tableName);
                foreach (var para in paraList)
                {
                    // These names would otherwise become fields. The point gets no time of its
                    // own, so the server stamps it with the write time.
                    if (para.Name == cTimeColumn || para.Name == "Timestamp" || para.Name == "ID")
                        continue;

                    // A column marked tag by its value or by its type becomes a tag even when its
                    // type is numeric.
                    if (Convert.ToString(para.Value, CultureInfo.InvariantCulture)?.ToLower() == "tag" || para.TypeID == (int)ColumnType.Tag)
                    {
                        point = point.Tag(para.Name, "DefaultTagValue");
                        continue;
                    }

                    // The default value fixes the field's type in the measurement, and later
                    // writes have to match it. DateTime columns are integer fields here.
                    switch ((ColumnType)para.TypeID)
                    {
                        case ColumnType.BigInt:
                        case ColumnType.Integer:
                        case ColumnType.SmallInt:
                        case ColumnType.TinyInt:
                        case ColumnType.DateTime:
                            point = point.Field(para.Name, 0L);
                            break;
                        case ColumnType.Bit:
                            point = point.Field(para.Name, false);
                            break;
                        case ColumnType.Money:
                        case ColumnType.Float:
                        case ColumnType.Real:
                            point = point.Field(para.Name, 0.0);
                            break;
                        default:
                            // Every other type, including the text types, gets a string field.
                            point = point.Field(para.Name, "DefaultTextValue");
                            break;
                    }
                }

                // The default point stays in the measurement and shows up in later reads and
                // schemas.
                WaitForTaskResultOrTimeout(_client.GetWriteApiAsync().WritePointAsync(point, _bucket, _org));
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

        private void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            // The sender is this connector, and nothing is raised without a subscriber.
            if (DBTypeExtensionStatus != null)
            {
                DBTypeExtensionStatus(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
            }
        }

        #region NoSQL stream

        /// <summary>
        /// Same stream layout as the InfluxDB 1.x connector: Int16 NoSQLDBType; Binary: 256-byte
        /// name, Int32 length, symbol description, samples; TimeSeriesDB: Int16 query type, then
        /// for Insert an Int16, the name, length, symbols and samples, for Select the command text.
        /// </summary>
        private void ExecuteQuery_NoSQL(byte[] byteStream, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;

            using BinaryReader reader = new BinaryReader(new MemoryStream(byteStream));
            // The first Int16 chooses the layout. Any other value throws NotSupportedException,
            // which FB_NoSQLExecuteQuery wraps as code 1000.
            NoSQLDBType noSqlType = (NoSQLDBType)reader.ReadInt16();
            switch (noSqlType)
            {
                case NoSQLDBType.Binary:
                    InsertBinaryDataToDatabase(reader, byteStream.Length);
                    break;
                case NoSQLDBType.TimeSeriesDB:
                    TimeSeriesDbQueryType dbQueryType = (TimeSeriesDbQueryType)reader.ReadInt16();
                    switch (dbQueryType)
                    {
                        case TimeSeriesDbQueryType.Insert:
                            // This Int16 is read and discarded before the insert layout starts.
                            _ = reader.ReadInt16();
                            InsertBinaryDataToDatabase(reader, byteStream.Length);
                            break;
                        case TimeSeriesDbQueryType.Select:
                            // Everything after the two Int16 headers is query text, decoded with
                            // the system default encoding and cut at the first NUL. A 104-byte
                            // stream gives 100 bytes of text.
                            string queryString = System.Text.Encoding.Default.GetString(reader.ReadBytes(byteStream.Length - 4));
                            if (queryString.IndexOf('\0') >= 0)
                                queryString = queryString.Substring(0, queryString.IndexOf('\0'));
                            // Runs through ExecuteQuery without parameters, so a Flux,
                            // line-protocol or delete marker in the text chooses the operation, as
                            // for any other command.
                            ExecuteQuery(queryString, null, out schema, out data, out rowCount);
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads measurement name, symbol description and samples from the stream and writes one
        /// point per sample (one per element when the root is an array) in a single request.
        /// </summary>
        private void InsertBinaryDataToDatabase(BinaryReader reader, int streamLength)
        {
            // The name has a fixed width of 256 bytes and is padded with NULs.
            string sTableName = System.Text.Encoding.Default.GetString(reader.ReadBytes(256));
            if (sTableName.IndexOf('\0') >= 0)
                sTableName = sTableName.Substring(0, sTableName.IndexOf('\0'));

            // A length-prefixed symbol description follows the name.
            int dbInfoStreamLen = reader.ReadInt32();
            byte[] dbInfoStream = reader.ReadBytes(dbInfoStreamLen);
            // streamLength is the length of the whole array, so the data length is measured from
            // the reader's position. A 1000-byte stream read up to position 400 leaves 600 data
            // bytes.
            byte[] dataBuffer = reader.ReadBytes(streamLength - (int)reader.BaseStream.Position);

            using TcIoTStream_Symbols symbolInfo = System.IO.File.Exists(_tcBaseTypesPath) ? new TcIoTStream_Symbols(dbInfoStream, _tcBaseTypesPath) : new TcIoTStream_Symbols(dbInfoStream);

            // The first symbol is the root whose sub symbols become the columns.
            if (symbolInfo.Symbols.Count <= 0)
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 26, "", null);
            // Symbols after the first one are ignored.
            TcIoTSymbol root = symbolInfo.Symbols.First();

            var points = new List<PointData>();
            foreach (var sample in new TcIoTBinaryStream(dataBuffer, makeCopy: false).StreamSamples)
            {
                // Every point built from one sample gets this same UTC time.
                DateTime timestamp = DateTime.FromFileTimeUtc(sample.Timestamp);
                // Each element of an array root is one point, so a sample holding an array of 5
                // structures writes 5 points with the same time.
                if (root.DataType.StartsWith("ARRAY", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var element in root.SubSymbols)
                    {
                        points.Add(CreateDataPoint(sample, element.SubSymbols, sTableName, timestamp));
                    }
                }
                else
                {
                    points.Add(CreateDataPoint(sample, root.SubSymbols, sTableName, timestamp));
                }
            }

            try
            {
                // Points from every sample are sent in one request, only after the whole stream
                // has been decoded.
                WaitForTaskResultOrTimeout(_client.GetWriteApiAsync().WritePointsAsync(points, _bucket, _org));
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
        /// A symbol with a FieldName attribute becomes a field of that name, one with a TagName
        /// attribute a tag, any other a field named after the symbol.
        /// </summary>
        private PointData CreateDataPoint(TcIoTStreamSample sample, TcIoTSymbolCollection symbols, string sMeasurementName, DateTime timestamp)
        {
            // Nanosecond precision keeps the full 100 ns resolution of the FILETIME.
            PointData point = PointData.Measurement(sMeasurementName).Timestamp(timestamp, WritePrecision.Ns);

            foreach (var symbol in symbols)
            {
                string columnName = string.Empty;
                if (symbol.Attributes != null && symbol.Attributes.Count != 0)
                {
                    // Attribute names are compared ordinally and case-sensitively. When both
                    // attributes are present, FieldName wins and the symbol becomes a field.
                    TcIoTSymbolAttribute fieldAttribute = symbol.Attributes.FirstOrDefault(a => string.CompareOrdinal(a.Name, "FieldName") == 0);
                    TcIoTSymbolAttribute tagAttribute = symbol.Attributes.FirstOrDefault(a => string.CompareOrdinal(a.Name, "TagName") == 0);
                    if (fieldAttribute != null)
                    {
                        columnName = fieldAttribute.Value;
                    }
                    else if (tagAttribute != null)
                    {
                        // A TagName attribute without a value drops the symbol from the point.
                        if (tagAttribute.Value != null)
                            point = point.Tag(tagAttribute.Value, CreateDataTag(sample, symbol));
                        continue;
                    }
                }
                // Also taken when a FieldName attribute has an empty value.
                if (String.IsNullOrEmpty(columnName))
                {
                    columnName = symbol.ShortName;
                }

                object value = CreateDataField(sample, symbol);
                // The CLR type name of the value, such as Int64, Double, Boolean or String, is
                // passed as the type hint.
                point = point.Field(columnName, value, value.GetType().Name);
            }

            return point;
        }

        private string CreateDataTag(TcIoTStreamSample sample, TcIoTSymbol symbol)
        {
            // Tags in InfluxDB are strings, so a non-string symbol with a TagName attribute raises
            // code 40 and stops the whole insert.
            if (!IsStringType(symbol.DataType))
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 40, "", null);
            return CutAtNull(sample.GetValue<string>(symbol));
        }

        /// <summary>
        /// Integer PLC types come as long, REAL and LREAL as double, BOOL as bool, strings cut at
        /// the first NUL; other types raise code 40.
        /// </summary>
        private object CreateDataField(TcIoTStreamSample sample, TcIoTSymbol symbol)
        {
            // Strings are checked first, so STRING(80) and WSTRING names that carry a length never
            // reach the switch.
            if (IsStringType(symbol.DataType))
                return CutAtNull(sample.GetValue<string>(symbol));

            switch (symbol.DataType.ToUpperInvariant())
            {
                case "SINT":
                case "USINT":
                case "BYTE":
                case "INT":
                case "UINT":
                case "WORD":
                case "DINT":
                case "UDINT":
                case "DWORD":
                case "LINT":
                case "ULINT":
                case "LWORD":
                    // Every integer width is read as long, so every integer field goes out with
                    // the Int64 type name.
                    return sample.GetValue<long>(symbol);
                case "REAL":
                case "LREAL":
                    return sample.GetValue<double>(symbol);
                case "BOOL":
                    return sample.GetValue<bool>(symbol);
                default:
                    throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 40, "", null);
            }
        }

        private static bool IsStringType(string dataType)
        {
            // Matches STRING, STRING(n), WSTRING and WSTRING(n) in any case, and the two
            // T_MAXSTRING names.
            string type = dataType.ToUpperInvariant();
            return type.StartsWith("STRING") || type.StartsWith("WSTRING") || type == "T_MAXSTRING" || type == "TC2_SYSTEM.T_MAXSTRING";
        }

        private static string CutAtNull(string value)
        {
            // Fixed-size PLC strings are NUL-padded, so only the part before the first NUL is
            // kept.
            return value.IndexOf('\0') >= 0 ? value.Substring(0, value.IndexOf('\0')) : value;
        }

        #endregion

        #region PlcDBModule Methods

        public DBTypeSettings Settings
        {
            set
            {
                _Settings = value;
                // Connect reads credentials from these settings and CreateSchemaItem reads the
                // string length, so new settings apply to the next connect and the next schema.
                this.connStrBuilder.ResetEntries(_Settings);
            }

            get { return _Settings; }
        }

        /// <summary>
        /// Writes one point: Timestamp (or _time) holding a DateTime is the point time, columns
        /// that are tags of the measurement become tags, all others fields converted to the stored
        /// field type (or, for a column the measurement lacks, to the value's own type). Update
        /// first deletes the points of the measurement whose Name tag equals the Name value.
        /// </summary>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            try
            {
                // Without a schema from the caller, the measurement is queried for its tags and
                // field types, which costs one query per write.
                if (schema == null)
                {
                    schema = GetTableSchema(tableName);
                }

                PointData point = PointData.Measurement(tableName);
                for (int i = 0; i < columnList.Count; i++)
                {
                    string column = columnList[i];
                    object value = valueList[i];
                    // Only a DateTime counts as the point time, stored at millisecond precision. A
                    // Timestamp of any other type falls through and becomes a field.
                    if ((column == "Timestamp" || column == cTimeColumn) && value is DateTime timeStamp)
                    {
                        point = point.Timestamp(timeStamp.ToUniversalTime(), WritePrecision.Ms);
                        continue;
                    }
                    // Null and DBNull values are left out, so the point carries only the columns
                    // that have values.
                    if (value == null || value is DBNull)
                        continue;

                    // A column the measurement does not have yet gets no schema item, and AddField
                    // types it from its value.
                    DataSchemaItem schemaItem = schema.FirstOrDefault(s => s.ColumnName == column);
                    if (schemaItem != null && schemaItem.TypeName == "tag")
                        point = point.Tag(column, Convert.ToString(value, CultureInfo.InvariantCulture));
                    else
                        point = AddField(point, column, value, schemaItem);
                }

                // Every other write mode only adds the point.
                if (writeMode == WriteMode.Update)
                {
                    // The Name match is case-sensitive. Without a Name column, Update only adds
                    // the point.
                    int index = columnList.FindIndex(s => String.Compare(s, "Name", false) == 0);
                    if (index >= 0)
                    {
                        // Both values are escaped for a double-quoted predicate string, so a quote
                        // in the name cannot end the string early.
                        string predicate = String.Format("_measurement=\"{0}\" AND Name=\"{1}\"", EscapePredicateValue(tableName), EscapePredicateValue(Convert.ToString(valueList[index], CultureInfo.InvariantCulture)));
                        // The delete runs before the write, so the new point is not removed by it.
                        // If the write then fails, the deleted points are already gone.
                        WaitForTaskResultOrTimeout(_client.GetDeleteApi().Delete(cDeleteStart, cDeleteStop, predicate, _bucket, _org));
                    }
                }

                WaitForTaskResultOrTimeout(_client.GetWriteApiAsync().WritePointAsync(point, _bucket, _org));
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
        /// Names the DataPointExtension type for a field. The stored type wins so the server sees
        /// no type conflict; values are brought to what the extension casts to.
        /// </summary>
        private static PointData AddField(PointData point, string column, object value, DataSchemaItem schemaItem)
        {
            // The stored type wins over the value's type. Tags are handled before this call, so
            // the stored names here are those CreateSchemaItem gives to non-tag columns.
            string type = schemaItem != null ? schemaItem.TypeName : value.GetType().Name;
            switch (type.ToLowerInvariant())
            {
                case "string":
                case "wstring":
                case "char":
                    // Stored string columns force a string conversion, so an int 5 written into a
                    // string field becomes "5".
                    return point.Field(column, Convert.ToString(value, CultureInfo.InvariantCulture), "string");
                case "boolean":
                case "bool":
                    return point.Field(column, Convert.ToBoolean(value, CultureInfo.InvariantCulture), "boolean");
                case "single":
                case "float":
                    // Only the type hint changes; the value is passed as it is.
                    return point.Field(column, value, "float");
                case "uint64":
                case "ulong":
                    return point.Field(column, value, "ulong");
                case "sbyte":
                case "byte":
                case "int16":
                case "uint16":
                case "int32":
                case "uint32":
                case "int64":
                case "long":
                    // Signed and unsigned integers up to 32 bits and signed 64-bit values share
                    // the int64 hint.
                    return point.Field(column, value, "int64");
                default:
                    // Other names, such as Double from a stored float field or DateTime from a
                    // value, are passed on as they are.
                    return point.Field(column, value, type);
            }
        }

        private static string EscapePredicateValue(string value)
        {
            // Backslashes are escaped first, then quotes. Null stays null, and String.Format
            // prints it as empty.
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;

            try
            {
                // The schema is needed to leave out requested columns the measurement does not
                // have.
                schema = GetTableSchema(tableName);

                List<string> columnList_influx = new List<string>();
                foreach (string column in columnList)
                {
                    // Timestamp maps to _time. Other names are kept only if the measurement has
                    // them, so unknown columns are left out of the query.
                    if (column == "Timestamp")
                        columnList_influx.Add(cTimeColumn);
                    else if (schema.Any(s => s.ColumnName == column))
                        columnList_influx.Add(column);
                }

                // ID has no counterpart in InfluxDB, so ordering by ID means ordering by time.
                if (orderBy == "Timestamp" || orderBy == "ID")
                    orderBy = cTimeColumn;

                var command = commandBuilder.CreateCommand_SELECT(_bucket, tableName, columnList_influx.ToArray(), filter, orderBy, orderType, -1);

                // Runs with no parameters, so braces in the filter values stay as the builder
                // wrote them.
                ExecuteQuery(command.CommandString, null, out schema, out data, out rowCount);

                // Flux keeps the table's column order (time, tags, fields by name); the caller
                // gets the columns in the order it asked for them.
                DataSchema resultSchema = schema;
                // order lists the result position of each requested column once, skipping any the
                // result lacks. For a request of Value, _time against a result of _time, Name,
                // Value, this gives 2, 0, and then 1 is appended.
                List<int> order = columnList_influx.Select(c => resultSchema.FindIndex(s => s.ColumnName == c)).Where(i => i >= 0).Distinct().ToList();
                order.AddRange(Enumerable.Range(0, schema.Count).Except(order));
                schema = new DataSchema();
                schema.AddRange(order.Select(i => resultSchema[i]));
                // Each row is rebuilt in the same order as the new schema.
                data = data.Select(row => order.Select(i => row[i]).ToArray()).ToList();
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
            // CreateDatabase always throws NotSupportedException, so this does too.
            CreateDatabase(connectionString, databaseName);
        }

        /// <summary>
        /// The parameters replace their {name} placeholders in the command (see ReplaceParameters).
        /// </summary>
        public void FB_PLCDBCmd(String sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            List<SQLCommandParameter> csParaList = new List<SQLCommandParameter>();
            foreach (PLCDBCmdParameterItem plcdbParameter in paraList)
            {
                // NULL and XMLTAGName entries are dropped; the rest keep their name and value, so
                // their placeholders get replaced.
                if (plcdbParameter.ParameterType != PLCDBCmdParameterItem.PLCDBCmdParameterType.NULL && plcdbParameter.ParameterType != PLCDBCmdParameterItem.PLCDBCmdParameterType.XMLTAGName)
                    csParaList.Add(new SQLCommandParameter(plcdbParameter.ParameterName, (int)plcdbParameter.ParameterType, plcdbParameter.ParameterValue, (int)plcdbParameter.ParameterSize));
            }

            // Runs with return data, so queries fill schema and rows, while writes and deletes
            // leave them null and zero.
            ExecuteQuery(sExpression, csParaList, out schema, out data, out rowCount);
        }

        public bool ConnectionOpen
        {
            get
            {
                // Each read pings the server through State.
                return this.State == ConnectionState.Open;
            }
        }

        #endregion

        #region SQLDBModule Methods

        /// <summary>
        /// The parameter hides the CommandTimeout property, and Connect stores it there.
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
            // No parameters are passed, so braces in the command stay as written.
            ExecuteQuery(sqlCmd, null);
        }

        public void FB_SQLCommand(String sqlCmd, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }

        public void FB_SQLStoredProcedure(String procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out _, out _, out _);
        }

        public void FB_SQLStoredProcedure(String procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        #endregion

        #region NoSQLDBModule Methods

        public void FB_NoSQLExecuteQuery(Byte[] byteStream)
        {
            FB_NoSQLExecuteQuery(byteStream, out _, out _, out _);
        }

        public void FB_NoSQLExecuteQuery(Byte[] byteStream, out DataSchema schema, out List<Object[]> data, out uint rowCount)
        {
            // The defaults are set before the call, so the outs are assigned even when
            // ThrowDBTypeException throws.
            schema = null;
            data = null;
            rowCount = 0;
            try
            {
                ExecuteQuery_NoSQL(byteStream, out schema, out data, out rowCount);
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

        #region Ringbuffer time management

        /// <summary>
        /// Deletes the points of the measurement older than the span.
        /// </summary>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            try
            {
                // Only the measurement is matched, so points of every tag set and field are
                // deleted.
                string predicate = String.Format("_measurement=\"{0}\"", EscapePredicateValue(tableName));
                // The cut-off is the current UTC time minus the span. A span of one hour removes
                // every point older than an hour, and a span of zero removes everything up to now.
                WaitForTaskResultOrTimeout(_client.GetDeleteApi().Delete(cDeleteStart, DateTime.UtcNow - timespan, predicate, _bucket, _org));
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
        /// Reads the time of the point at position ringBuffPara counted from the newest (0 is the
        /// newest); that point and all older ones are deleted, so the newest ringBuffPara points
        /// stay. With that many points or fewer nothing is deleted.
        /// </summary>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            try
            {
                // fieldsAsCols turns the fields into one row per time and series, and group merges
                // all series, so the offset counts rows rather than single field values. With 3
                // rows stored and ringBuffPara 1, the second newest time is read.
                string flux = "import \"influxdata/influxdb/schema\"\n" +
                              $"from(bucket: {FluxString(_bucket)})\n" +
                              "  |> range(start: 0)\n" +
                              $"  |> filter(fn: (r) => r._measurement == {FluxString(tableName)})\n" +
                              "  |> schema.fieldsAsCols()\n" +
                              "  |> group()\n" +
                              "  |> sort(columns: [\"_time\"], desc: true)\n" +
                              $"  |> limit(n: 1, offset: {ringBuffPara})\n" +
                              "  |> keep(columns: [\"_time\"])";
                var tables = QueryTables(flux);
                // After group() there is at most one table, so the first record is the one the
                // offset chose.
                var record = tables.SelectMany(t => t.Records).FirstOrDefault();
                // No record means the measurement holds ringBuffPara rows or fewer.
                if (record == null || record.GetTime() == null)
                    return;

                string predicate = String.Format("_measurement=\"{0}\"", EscapePredicateValue(tableName));
                // The Instant is converted to a UTC DateTime for the delete API.
                WaitForTaskResultOrTimeout(_client.GetDeleteApi().Delete(cDeleteStart, record.GetTime().Value.ToDateTimeUtc(), predicate, _bucket, _org));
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

        /// <summary>
        /// Does nothing, so schemas are left as they are.
        /// </summary>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
        }

        private static string FluxString(string value)
        {
            // Builds a double-quoted Flux string literal and escapes backslash, quote and ${, so a
            // bucket or measurement name cannot end the string or start interpolation. A null
            // value gives an empty literal.
            return "\"" + value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("${", "\\${") + "\"";
        }

        /// <summary>
        /// CommandTimeout is in seconds; with 0 or less the client's own timeout ends a call.
        /// Failures come back as the client's exceptions, not wrapped.
        /// </summary>
        private void WaitForTaskResultOrTimeout(Task task)
        {
            // Task.WhenAny(...).Result blocks the calling thread. If the delay finishes first, a
            // timeout error with HTTP status 408 is thrown, and the client task itself is not
            // cancelled.
            if (CommandTimeout > 0 && Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(CommandTimeout))).Result != task)
            {
                throw new DBTypeException(DBTypeException.ExceptionSource.DB, (int)System.Net.HttpStatusCode.RequestTimeout, "Command timeout was reached", null);
            }
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }

        private T WaitForTaskResultOrTimeout<T>(Task<T> task)
        {
            WaitForTaskResultOrTimeout((Task)task);
            // The task has finished by now, so Result does not block.
            return task.Result;
        }

        public void Dispose()
        {
            // Disposes the notification source, the client, the connection string builder and the
            // settings; the connector cannot be used afterwards.
            NotificationCts?.Dispose();
            Disconnect();
            ((IDisposable)ConnectionStringBuilder)?.Dispose();
            Settings?.Dispose();
            ClassNames = null;
        }

        public override string ToString()
        {
            return Name;
        }

        #region Exception handling

        /// <summary>
        /// Errors the server answered (HTTP status and its message) are DB errors with the status
        /// as code; anything else is code 1000 with the innermost message.
        /// </summary>
        private void ThrowDBTypeException(Exception ex)
        {
            // Task.Result and Wait wrap failures in AggregateException, so those wrappers are
            // peeled off first.
            while (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            if (ex is InfluxException influxException)
            {
                // The server's HTTP status becomes the error code, for example 401 when a token is
                // rejected.
                throw new DBTypeException(DBTypeException.ExceptionSource.DB, influxException.Status, influxException.Message, influxException);
            }
            // Other errors, such as a NullReferenceException before Connect, report the innermost
            // exception's message.
            var innerException = getInnermostException(ex);
            throw new DBTypeException(DBTypeException.ExceptionSource.Internal, 1000, innerException.Message, innerException);
        }

        private Exception getInnermostException(Exception ex)
        {
            // Follows InnerException recursively until it is null.
            if (ex.InnerException == null)
            {
                return ex;
            }
            else return getInnermostException(ex.InnerException);
        }
        #endregion
    }
}
