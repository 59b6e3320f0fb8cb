using System.Data.Common;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Core.Server;
using TwinCAT.Ads;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// The requests of the licensed database jobs as a controller sends them, made on an in-process
    /// server behind the licence check, the start of that server, the settings that tell where the
    /// test database servers are and the reading of the test databases; shared by the test classes.
    /// </summary>
    internal static class SqlRequests
    {
        public const short UPDATE = 0, APPEND = 1, RINGBUFFER_TIME = 2, RINGBUFFER_COUNT = 3;
        // stored-procedure parameter directions and column types
        public const short Input = 0, Output = 1, InputOutput = 2, Integer = 1, TinyInt = 3, Float = 6, NText = 9, NVarChar = 12;

        /// <summary>
        /// Writes a 2.1 configuration with the databases, then starts a runtime stand-in and an
        /// in-process server on it.
        /// </summary>
        public static Task<(StandInRuntime, InProcessServer)> StartAsync(params Database[] databases) => StartAsync(() =>
        {
            var cfg = new ConfigurationFile(ConfigurationTests.AppConfig(), ServerPaths.ConfigFile) { FileVersion = "2.1" };
            cfg.Config.DBSrvSettings = new ServerSettings(false);
            foreach (Database db in databases)
                cfg.Config.DatabaseList.Add(db.ID, db);
            Assert.True(cfg.WriteConfigXML(ServerPaths.ConfigFile, "127.0.0.1.1.1"));
        });

        /// <summary>
        /// Writes the configuration file with this text, then starts a runtime stand-in and an in-process server on it.
        /// </summary>
        public static Task<(StandInRuntime, InProcessServer)> StartAsync(string configuration)
            => StartAsync(() => File.WriteAllText(ServerPaths.ConfigFile, configuration));

        /// <summary>
        /// A configuration file of version 2.1: logging into logPath, strings of maxStringLength and
        /// further global settings, the Database elements, then devices and autolog groups.
        /// </summary>
        public static string ConfigXml(string logPath, string databases, string devicesAndGroups = "", string globalConfig = "", int maxStringLength = 256) => $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<Configuration>
	<Header><Configurator>test</Configurator><Timestamp>2026-01-01T00:00:00</Timestamp><FileVersion>2.1</FileVersion><TargetSystemNetID>127.0.0.1.1.1</TargetSystemNetID></Header>
	<GlobalConfig><GCfg Name=""LogMode"">1</GCfg><GCfg Name=""LogPath"">{logPath}</GCfg><GCfg Name=""DBCommandTimeout"">30</GCfg><GCfg Name=""MaxStringLength"">{maxStringLength}</GCfg><GCfg Name=""AdsStringEncoding"">UTF-8</GCfg>{globalConfig}</GlobalConfig>
	<BaseConfig>
		<DataStores><Databases>{databases}</Databases></DataStores>
		{devicesAndGroups}
	</BaseConfig>
</Configuration>";

        public static async Task<(StandInRuntime, InProcessServer)> StartAsync(Action writeConfiguration)
        {
            ServerPaths.ResetServerFiles();
            Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
            writeConfiguration();
            StandInRuntime runtime = StandInRuntime.Start();
            try
            {
                return (runtime, await InProcessServer.StartAsync(runtime));
            }
            catch
            {
                runtime.Dispose();
                throw;
            }
        }

        public static Task StopAsync(InProcessServer server, StandInRuntime runtime)
        {
            server?.Dispose();
            runtime?.Dispose();
            ServerPaths.ResetServerFiles();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Where the tests find a database server (or its stand-in): an environment variable set by .ci/run.
        /// </summary>
        public static string EnvValue(string name)
            => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} (where the tests find a database server, set by .ci/run) is not set");

        /// <summary>
        /// A setting of the form key=value;... (an ADO.NET connection string) from its environment variable.
        /// </summary>
        public static DbConnectionStringBuilder Env(string name) => new DbConnectionStringBuilder { ConnectionString = EnvValue(name) };

        /// <summary>
        /// Request bytes as the controller lays them out: uint/int 4, short/ushort 2, long/double 8,
        /// bool/byte 1, (text, length) a fixed string field, string a zero-terminated text, byte[] as is.
        /// </summary>
        public static byte[] Bytes(params object[] fields)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (object f in fields)
            {
                switch (f)
                {
                    case uint u: w.Write(u); break;
                    case int i: w.Write(i); break;
                    case long l: w.Write(l); break;
                    case short s: w.Write(s); break;
                    case ushort us: w.Write(us); break;
                    case double d: w.Write(d); break;
                    case bool b: w.Write(b); break;
                    case byte by: w.Write(by); break;
                    case ValueTuple<string, int> t: w.Write(PlcData.String(t.Item1, t.Item2)); break;
                    case string text: w.Write(Encoding.UTF8.GetBytes(text + "\0")); break;
                    case byte[] a: w.Write(a); break;
                    default: throw new ArgumentException(f.GetType().Name);
                }
            }
            return ms.ToArray();
        }

        public static Task<AdsReqResponse> Call(this InProcessServer server, string handler, uint group, uint offset, byte[] data, uint readLength = 10)
            => server.InvokeHandlerAsync(handler, group, offset, data, readLength);

        public static AdsStatusReqResponse Status(AdsReqResponse r, AdsStatusReqResponse.E_Status expected = AdsStatusReqResponse.E_Status.Done)
        {
            var s = Assert.IsType<AdsStatusReqResponse>(r);
            Assert.True(s.Status == expected, $"status {s.Status}, error 0x{s.ErrorID.Value:X8} {s.ErrorMsg}");
            return s;
        }

        public static uint U32(AdsReqResponse r, int offset) => BitConverter.ToUInt32(r.GetBytes(), offset);

        public static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 12);

        public static async Task<uint> Open(this InProcessServer server, uint dbId)
            => U32(Status(await server.Call("SQLDBConOpenAsync", ADSRDWRT_SQLDBCONOPEN, 0, Bytes(dbId), 14), AdsStatusReqResponse.E_Status.Running), 10);

        public static Task<AdsReqResponse> Close(this InProcessServer server, uint handle) => server.Call("SqlDbConClose", ADSRDWRT_SQLDBCONCLOSE, 0, Bytes(handle));

        public static Task<AdsReqResponse> Cmd(this InProcessServer server, uint handle, string sql, uint group = ADSRDWRT_SQLDBCMD) => server.Call("SqlCmdAsync", group, handle, Bytes(sql), 18);

        // handle, start index, record count, byte alignment 1, release flag
        public static Task<AdsReqResponse> Read(this InProcessServer server, uint hData, uint index, uint count, uint readLength, bool release = false)
            => server.Call("ReadDataAsync", ADSRDWRT_SQLDBREADDATA, 0, Bytes(hData, index, count, (byte)1, release), readLength);

        /// <summary>
        /// The controller fetches the rows of a result handle (SQLSELECT: handle, index, count, alignment, release).
        /// </summary>
        public static async Task<byte[]> FetchRows(this InProcessServer server, AdsReqResponse r, uint count, uint readLength, byte align = 8)
        {
            byte[] header = Status(r, AdsStatusReqResponse.E_Status.Done_WithData).GetBytes();
            Assert.Equal(count, BitConverter.ToUInt32(header, 14));
            AdsReqResponse rows = await server.Call("ReadDataAsync", ADSRDWRT_SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(header, 10), 0u, count, align, true), readLength);
            Assert.Equal(AdsErrorCode.NoError, rows.ADSReturnCode);
            return rows.GetBytes();
        }

        /// <summary>
        /// Stores a value buffer (PLCDBWrite / ADDITEM) and returns its handle.
        /// </summary>
        public static async Task<uint> AddValue(this InProcessServer server, byte[] value)
            => U32(await server.Call("PLCDBWriteAddValueList", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDITEM, value, 4), 0);

        // tDBWrite_Header: DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, DB name (symbol + "_db"), table
        public static async Task WriteByVar(this InProcessServer server, uint dbId, string table, string symbol, byte[] value, short mode, uint ringPara = 0)
            => Status(await server.Call("PLCDbWriteAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR,
                Bytes(dbId, await server.AddValue(value), ringPara, (ushort)851, mode, (symbol, 256), (symbol + "_db", 256), (table, 256))));

        /// <summary>
        /// The server reads MAIN.fValue (LREAL) from the controller itself and appends it as "fValue" (PLCDBWrite / ADDITEMS:
        /// DBID, NetID, port, connection type (1 bySymbolName), timeout, ring-buffer parameter, table, symbol, DB name,
        /// index group, index offset, size, data type, bit size, write mode).
        /// </summary>
        public static async Task WriteFValueBySymbol(this InProcessServer server, uint dbId, string table)
            => Status(await server.Call("PLCDBWriteBySymbolAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDITEMS,
                Bytes(dbId, ("", 24), (ushort)851, (short)1, 5000u, 0u, (table, 256), ("MAIN.fValue", 256), ("fValue", 256), 0u, 0u, 0u, (short)0, (short)64, APPEND)));

        // DB name, table, DBID, order by (3 = Value), order type (1 = DESC); row: ID LINT, Timestamp DT, Name STRING(80), Value LREAL @96
        public static async Task<(long, string, double)[]> ReadByName(this InProcessServer server, uint dbId, string table, string name, uint count)
        {
            byte[] data = await server.FetchRows(await server.Call("PLCDBReadAsync", ADSRDWRT_PLCDBREAD, PLCDBIndexOffset.ADDITEM, Bytes((name, 256), (table, 256), dbId, (short)3, (short)1), 18), count, count * 104);
            return Enumerable.Range(0, (int)count).Select(i => i * 104).Select(o => (BitConverter.ToInt64(data, o), PlcData.ReadString(data, o + 12, 81), BitConverter.ToDouble(data, o + 96))).ToArray();
        }

        // table, DBID, order type (1 = DESC), order by, pad, columns; row: Value LREAL, Name STRING(80), size 96
        public static async Task<(double, string)[]> ReadValueAndName(this InProcessServer server, uint dbId, string table, string orderBy, uint count)
        {
            byte[] data = await server.FetchRows(await server.Call("PLCDBReadStructAsync", ADSRDWRT_PLCDBREAD, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes((table, 256), dbId, (short)1, (orderBy, 51), (byte)0, ("Value", 51), ("Name", 51)), 18), count, count * 96);
            return Enumerable.Range(0, (int)count).Select(i => i * 96).Select(o => (BitConverter.ToDouble(data, o), PlcData.ReadString(data, o + 8, 81))).ToArray();
        }

        // ST_Record array element: nId INT @0, fValue LREAL @8, sName STRING(20) @16, size 40
        public static byte[] Record(short id, double value, string name) => Bytes(id, new byte[6], value, (name, 21), new byte[3]);

        // DBID, value handle, table, column names
        public static async Task WriteRecords(this InProcessServer server, uint dbId, string table, params byte[][] records)
            => Status(await server.Call("PLCDbWriteStructAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes(dbId, await server.AddValue(records.SelectMany(r => r).ToArray()), (table, 256), ("Num", 51), ("Value", 51), ("Name", 51))));

        /// <summary>
        /// Stores the value rows and the parameter list (PLCDBCommandPara: DBID, value handle, then per
        /// parameter name, size, type, 2 pad bytes) and returns the parameter list handle.
        /// </summary>
        public static async Task<uint> AddParameters(this InProcessServer server, uint dbId, byte[] rows, params (string Name, uint Size, short Type)[] parameters)
        {
            var info = new ReadWriteCallbackInfo(Bytes(new object[] { dbId, await server.AddValue(rows) }.Concat(parameters.SelectMany(p => new object[] { (p.Name, 256), p.Size, p.Type, (short)0 })).ToArray()),
                new ST_ADSInfo(E_ADSType.eADS_ReadWrite, new AmsAddress(AmsNetId.Local, 0), 1, ADSRDWRT_PLCDBCOMMAND, 0, 4, 0));
            return U32(await server.Server.PLCDBCommandAddParaListAsync(info), 0);
        }

        public static Task<AdsReqResponse> Command(this InProcessServer server, uint handle, string sql) => server.Call("PLCDBCommandAsync", ADSRDWRT_PLCDBCMDEXECUTE, handle, Encoding.UTF8.GetBytes(sql));

        // command rows: a DINT @0, b LREAL @8, c STRING(20) @16, size 40
        public static byte[] CmdRow(int a, double b, string c) => Bytes(a, new byte[4], b, (c, 21), new byte[3]);
        public static readonly (string, uint, short)[] CmdParameters = { ("a", 4, 4), ("b", 8, 11), ("c", 21, 12) };

        // column name[51], properties[81], length, E_ColumnType (0 BigInt, 6 Float, 8 DateTime, 12 NVarChar), attributes
        public static byte[] Column(string name, ushort type, uint length = 0, string property = "") => Bytes((name, 51), (property, 81), length, type, (short)0);
        public static readonly byte[] StandardColumns = Bytes(Column("ID", 0, 8, "IDENTITY(1,1)"), Column("Timestamp", 8, 4), Column("Name", 12, 80), Column("Value", 6, 8));

        public static Task<AdsReqResponse> CreateTable(this InProcessServer server, uint dbId, string table, byte[] columns)
            => server.Call("PLCDBTableCreateAsync", ADSRDWRT_PLCDBCREATETABLE, dbId, Bytes((table, 256), columns));

        /// <summary>
        /// Schema records of the reply: name[128], type[16], length, read-only flag.
        /// </summary>
        public static IEnumerable<string> SchemaRecords(byte[] data, int offset = 0)
            => Enumerable.Range(0, (data.Length - offset) / 149).Select(i => offset + i * 149).Where(o => data[o] != 0)
                .Select(o => $"{PlcData.ReadString(data, o, 128)} {PlcData.ReadString(data, o + 128, 16)} {BitConverter.ToInt32(data, o + 144)}");

        // DBID, table name only, name; the reply holds up to 10 schema records
        public static async Task<IEnumerable<string>> TableSchema(this InProcessServer server, uint dbId, string table)
        {
            AdsReqResponse r = await server.Call("SQLGetTableSchemaAsync", ADSRDWRT_SQLGETTABLESCHEMA, SQLDBInfoIndexTable.DBInfo_GetTableXYSchema, Bytes(dbId, true, table), 10 * 149);
            Assert.Equal(AdsErrorCode.NoError, r.ADSReturnCode);
            return SchemaRecords(r.GetBytes());
        }

        // per stored-procedure parameter: direction, column type, size, name, pad
        public static byte[] SpParameters(params (short Direction, short Type, uint Size, string Name)[] parameters)
            => parameters.SelectMany(p => Bytes(p.Direction, p.Type, p.Size, (p.Name, 51), (byte)0)).ToArray();

        public static readonly byte[] SpAbc = SpParameters((Input, Integer, 4, "a"), (InputOutput, Float, 8, "b"), (Output, NVarChar, 21, "c"));

        // SQLSPNEWCONFIG: name, connection handle, pad, parameters; returns the configuration handle
        public static async Task<uint> SpConfig(this InProcessServer server, string procedure, uint connection, byte[] parameters)
            => U32(await server.Call("SqlSpCreateNewConfig", ADSRDWRT_SQLDBSPPARA, StoredProceduresOperationIndexTable.SQLSPNEWCONFIG, Bytes((procedure, 256), connection, 0u, parameters), 4), 0);

        public static Task<AdsReqResponse> SpRelease(this InProcessServer server, uint sp)
            => server.Call("SqlSpReleaseConfig", ADSRDWRT_SQLDBSPPARA, StoredProceduresOperationIndexTable.SQLSPRELEASECONFIG, Bytes(sp), 0);

        // DBID, name, parameters
        public static async Task<IEnumerable<string>> SpSchema(this InProcessServer server, uint dbId, string procedure, byte[] parameters)
        {
            AdsReqResponse r = await server.Call("SQLGetTableSchemaSPAsync", ADSRDWRT_SQLGETTABLESCHEMA, SQLDBInfoIndexTable.DBInfo_GetStoredProcedureNameSchema, Bytes(dbId, (procedure, 256), parameters), 10 * 149);
            Assert.Equal(AdsErrorCode.NoError, r.ADSReturnCode);
            return SchemaRecords(r.GetBytes());
        }

        // the next notification sample the port receives (handle, data), within 10 s
        public static (uint Handle, byte[] Data) Next(AmsTestPort port)
        {
            Assert.True(port.Samples.TryTake(out var sample, 10000), "no notification");
            return sample;
        }

        // waits up to 15 s for the condition
        public static async Task Until(Func<Task<bool>> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!await condition())
            {
                if (sw.ElapsedMilliseconds > 15000)
                    throw new TimeoutException("Autolog condition not reached");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// The connection class of a driver the plug-in of the folder ships.
        /// </summary>
        public static Type DriverConnection(string pluginFolder, string dll, string type)
            => Assembly.LoadFrom(Path.Combine(ServerPaths.PluginDir, pluginFolder, dll)).GetType(type);

        /// <summary>
        /// Runs SQL on a test database through a driver's connection class; values as parameters
        /// named prefix + index (prefix null: positional).
        /// </summary>
        public static List<object[]> Query(Type connectionType, string connectionString, string sql, string prefix = null, params object[] values)
        {
            using var conn = (DbConnection)Activator.CreateInstance(connectionType, connectionString);
            conn.Open();
            using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                if (prefix != null)
                    p.ParameterName = prefix + i;
                p.Value = values[i];
                cmd.Parameters.Add(p);
            }
            using DbDataReader reader = cmd.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Runs SQL on a SQLite database file, with the library of the tests or the given connection class.
        /// </summary>
        public static List<object[]> SqliteQuery(string file, string sql, Type connectionType = null)
            => Query(connectionType ?? typeof(SqliteConnection), $"Data Source={file};Pooling=False", sql);
    }

    /// <summary>
    /// Jobs through a server started in this process with the databases a test class configures
    /// and a connection open to its database 1, called with the bytes a controller sends. Shared
    /// by the NoSQL and time-series test classes.
    /// </summary>
    public abstract class ConnectedServerTests : IAsyncLifetime
    {
        protected const AdsStatusReqResponse.E_Status Done = AdsStatusReqResponse.E_Status.Done, DoneWithData = AdsStatusReqResponse.E_Status.Done_WithData,
            Error = AdsStatusReqResponse.E_Status.Error;
        protected const int DataAt = 10;

        /// <summary>
        /// ST_Data { sSite STRING(10) as tag "site", fValue LREAL as field "value", nCount INT, bOn BOOL }, 24 bytes.
        /// </summary>
        protected static readonly byte[] StDataSymbols = Symbol("stData", "ST_Data", 0, 24, null,
            Symbol("sSite", "STRING(10)", 0, 11, ("TagName", "site")), Symbol("fValue", "LREAL", 12, 8, ("FieldName", "value")),
            Symbol("nCount", "INT", 20, 2, null), Symbol("bOn", "BOOL", 22, 1, null));

        protected StandInRuntime Runtime;
        protected InProcessServer Server;
        protected uint Connection;

        public abstract Task InitializeAsync();

        public virtual Task DisposeAsync() => StopAsync(Server, Runtime);

        /// <summary>
        /// Writes the configuration with these Database elements, starts the runtime stand-in and
        /// the server and opens database 1.
        /// </summary>
        protected async Task StartAsync(string databases, string globalConfig = "")
        {
            try
            {
                (Runtime, Server) = await SqlRequests.StartAsync(ConfigXml(TestPaths.NewTempDir(), databases, "<Devices></Devices><AutoLogGroups></AutoLogGroups>", globalConfig, 32));
                Connection = await Server.Open(1);
            }
            catch
            {
                await DisposeAsync();
                throw;
            }
        }

        /// <summary>
        /// A database error without a finer code, as the controller gets it, with the server's message.
        /// </summary>
        protected static void AssertDatabaseError(AdsReqResponse reply, string message)
        {
            Assert.Equal(new Errors.HRESULT(Errors.HRESULT.E_Facility.eTcDBSrv_DB, true, 67).Value, BitConverter.ToInt32(Status(reply, Error).GetBytes(), 0));
            Assert.Contains(message, ((AdsStatusReqResponse)reply).ErrorMsg);
        }

        /// <summary>
        /// Writes MAIN.nCounter (42) by name as the row "counter" of table tbl in a write mode, as a
        /// controller does: the value is stored first, then written with DBID 1.
        /// </summary>
        protected async Task WriteCounterAsync(short writeMode, uint ringBufferParameter)
        {
            uint valueHandle = await Server.AddValue(BitConverter.GetBytes((short)42));
            // DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, name, table
            byte[] write = Bytes(1u, valueHandle, ringBufferParameter, (ushort)851, writeMode, ("MAIN.nCounter", 256), ("counter", 256), ("tbl", 256));
            Status(await Server.Call("PLCDbWriteAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR, write), Done);
        }

        /// <summary>
        /// Table tbl before a write, in line protocol: points named old (2 h ago), recent (60 s
        /// ago) and counter (30 s ago).
        /// </summary>
        protected static string TblPoints()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return $"tbl,Name=old Value=1i {now - 7200}000000000\ntbl,Name=recent Value=2i {now - 60}000000000\ntbl,Name=counter Value=3i {now - 30}000000000";
        }

        /// <summary>
        /// Fetches a schema blob in blocks of 200 bytes (NoSqlReadData offset 2) from the 16-byte
        /// header of offset 1 or 3 (endian flag, entry count, size, blob id). Only the last block
        /// carries the end flag, and it frees the blob.
        /// </summary>
        protected async Task<byte[]> BlobAsync(AdsReqResponse header)
        {
            int size = BitConverter.ToInt32(header.GetBytes(), DataAt + 8);
            uint id = BitConverter.ToUInt32(header.GetBytes(), DataAt + 12);
            var blob = new MemoryStream();
            for (int block = 1; blob.Length < size; block++)
            {
                byte[] part = Status(await Server.Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, 2, Bytes(id, block), DataAt + 1 + 200), DoneWithData).GetBytes();
                blob.Write(part, DataAt + 1, (int)Math.Min(200, size - blob.Length));
                Assert.Equal(blob.Length == size, part[DataAt] == 1);
            }
            Status(await Server.Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, 2, Bytes(id, 1), DataAt + 1 + 200), Error);
            return blob.ToArray();
        }

        /// <summary>
        /// Schema entries as name:type:length(dependents).
        /// </summary>
        protected static string[] Schema(byte[] entries, int count)
        {
            var reader = new Core.BinaryMemoryReader(entries, Encoding.UTF8);
            string Text(DBFunctions.ST_SchemaValue s) => $"{s.sColumnName}:{s.sType}:{s.nLength}" + (s.DependentSchemaValues.Count > 0 ? $"({string.Join(",", s.DependentSchemaValues.Select(Text))})" : "");
            return Enumerable.Range(0, count).Select(_ => Text(new DBFunctions.ST_SchemaValue(reader))).ToArray();
        }

        /// <summary>
        /// One sample of ST_Data at the given second of 2024-01-02 03:04 UTC: FILETIME, size, image.
        /// </summary>
        protected static byte[] StDataSample(int second, string site, double value, short count, bool on)
            => Bytes(new DateTime(2024, 1, 2, 3, 4, second, DateTimeKind.Utc).ToFileTimeUtc(), 24, Bytes((site, 11), new byte[1], value, count, on, new byte[1]));

        /// <summary>
        /// A symbol description record as stubs/IoT/IoTStream.cs lays it out.
        /// </summary>
        protected static byte[] Symbol(string name, string type, int offset, int size, (string, string)? attribute, params byte[][] subSymbols)
        {
            byte[] Text(string t) => Bytes((ushort)Encoding.UTF8.GetByteCount(t), Encoding.UTF8.GetBytes(t));
            return Bytes(Text(name), Text(type), offset, size, (ushort)(attribute == null ? 0 : 1),
                attribute == null ? new byte[0] : Text(attribute.Value.Item1).Concat(Text(attribute.Value.Item2)).ToArray(),
                (ushort)subSymbols.Length, subSymbols.SelectMany(s => s).ToArray());
        }
    }
}
