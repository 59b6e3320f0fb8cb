using System.Text;
using System.Text.Json;
using TF6420DBSrv.ADSCommunication.Core;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A stand-in server of stubs/ (bin/&lt;dll&gt;) on a free loopback port, with its own arguments.
    /// </summary>
    public class StandInServer : ChildProcess
    {
        public int Port { get; } = ServerPaths.FreeTcpPort();

        public string Url => $"http://127.0.0.1:{Port}";

        public StandInServer(string dll, params string[] args)
        {
            StartProcess(new[] { Path.Combine(ServerPaths.Bin, dll), "--port", Port.ToString() }.Concat(args).ToArray());
            WaitForLine("listening on");
        }
    }

    /// <summary>
    /// Jobs through a server started in this process with the databases a test class configures
    /// and a connection open to its database 1, called with the bytes a controller sends. Shared
    /// by the NoSQL and time-series test classes.
    /// </summary>
    public abstract class ConnectedServerTests : IAsyncLifetime
    {
        protected const AdsStatusReqResponse.E_Status Done = AdsStatusReqResponse.E_Status.Done, DoneWithData = AdsStatusReqResponse.E_Status.Done_WithData,
            Error = AdsStatusReqResponse.E_Status.Error, Running = AdsStatusReqResponse.E_Status.Running;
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

        public virtual Task DisposeAsync()
        {
            Server?.Dispose();
            Runtime?.Dispose();
            ServerPaths.ResetServerFiles();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the configuration with these Database elements, starts the runtime stand-in and
        /// the server and opens database 1.
        /// </summary>
        protected async Task StartAsync(string databases, string globalConfig = "")
        {
            try
            {
                ServerPaths.ResetServerFiles();
                Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
                File.WriteAllText(ServerPaths.ConfigFile, $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<Configuration>
	<Header><Configurator>test</Configurator><Timestamp>2026-01-01T00:00:00</Timestamp><FileVersion>2.1</FileVersion><TargetSystemNetID>127.0.0.1.1.1</TargetSystemNetID></Header>
	<GlobalConfig><GCfg Name=""LogMode"">1</GCfg><GCfg Name=""LogPath"">{TestPaths.NewTempDir()}</GCfg><GCfg Name=""DBCommandTimeout"">30</GCfg><GCfg Name=""MaxStringLength"">32</GCfg><GCfg Name=""AdsStringEncoding"">UTF-8</GCfg>{globalConfig}</GlobalConfig>
	<BaseConfig>
		<DataStores><Databases>{databases}</Databases></DataStores>
		<Devices></Devices><AutoLogGroups></AutoLogGroups>
	</BaseConfig>
</Configuration>");
                Runtime = StandInRuntime.Start();
                Server = await InProcessServer.StartAsync(Runtime);
                Connection = await OpenAsync(1);
            }
            catch
            {
                await DisposeAsync();
                throw;
            }
        }

        protected async Task<uint> OpenAsync(uint dbId)
            => BitConverter.ToUInt32(Expect(await Call("SQLDBConOpenAsync", ADSRDWRT_SQLDBCONOPEN, 0, BitConverter.GetBytes(dbId), 14), Running).GetBytes(), DataAt);

        protected Task<AdsReqResponse> Call(string handler, uint group, uint offset, byte[] data, uint readLength = 10)
            => Server.InvokeHandlerAsync(handler, group, offset, data, readLength);

        /// <summary>
        /// The reply in the expected state; a mismatch names the error the server gave.
        /// </summary>
        protected static AdsStatusReqResponse Expect(AdsReqResponse reply, AdsStatusReqResponse.E_Status status)
        {
            var s = Assert.IsType<AdsStatusReqResponse>(reply);
            Assert.True(s.Status == status, $"status {s.Status}, error 0x{s.ErrorID.Value:X8} {s.ErrorMsg}");
            return s;
        }

        /// <summary>
        /// A database error without a finer code, as the controller gets it, with the server's message.
        /// </summary>
        protected static void AssertDatabaseError(AdsReqResponse reply, string message)
        {
            Assert.Equal(new Errors.HRESULT(Errors.HRESULT.E_Facility.eTcDBSrv_DB, true, 67).Value, BitConverter.ToInt32(Expect(reply, Error).GetBytes(), 0));
            Assert.Contains(message, ((AdsStatusReqResponse)reply).ErrorMsg);
        }

        /// <summary>
        /// Writes MAIN.nCounter (42) by name as the row "counter" of table tbl in a write mode, as a
        /// controller does: the value is stored first, then written with DBID 1.
        /// </summary>
        protected async Task WriteCounterAsync(short writeMode, uint ringBufferParameter)
        {
            uint valueHandle = BitConverter.ToUInt32((await Call("PLCDBWriteAddValueList", ADSRDWRT_PLCDBWRITE, 0, BitConverter.GetBytes((short)42), 4)).GetBytes());
            // DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, name, table
            byte[] write = Bytes(1u, valueHandle, ringBufferParameter, (ushort)851, writeMode, ("MAIN.nCounter", 256), ("counter", 256), ("tbl", 256));
            Expect(await Call("PLCDbWriteAsync", ADSRDWRT_PLCDBWRITE, 1, write), Done);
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
                byte[] part = Expect(await Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, 2, Bytes(id, block), DataAt + 1 + 200), DoneWithData).GetBytes();
                blob.Write(part, DataAt + 1, (int)Math.Min(200, size - blob.Length));
                Assert.Equal(blob.Length == size, part[DataAt] == 1);
            }
            Expect(await Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, 2, Bytes(id, 1), DataAt + 1 + 200), Error);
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

        /// <summary>
        /// Request bytes as the controller lays them out: numbers little-endian, (text, length) a
        /// fixed string field, string a zero-terminated text, byte[] as is.
        /// </summary>
        protected static byte[] Bytes(params object[] fields)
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
                    case byte by: w.Write(by); break;
                    case bool b: w.Write(b); break;
                    case ValueTuple<string, int> t: w.Write(PlcData.String(t.Item1, t.Item2)); break;
                    case string text: w.Write(Encoding.UTF8.GetBytes(text + "\0")); break;
                    case byte[] a: w.Write(a); break;
                    default: throw new ArgumentException(f.GetType().Name);
                }
            }
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Jobs on an InfluxDB 1.x database (plug-in type 23) through the server's licensed handlers,
    /// on a database of its own per test that is dropped afterwards. The server is found through
    /// TCDBSRV_INFLUX.
    /// </summary>
    [Collection("Server")]
    public class InfluxDbTests : ConnectedServerTests
    {
        private static readonly Uri Influx = new Uri(Environment.GetEnvironmentVariable("TCDBSRV_INFLUX") ?? "http://127.0.0.1:8086");
        private static readonly HttpClient Http = new HttpClient { BaseAddress = Influx };

        private readonly string _db = "tcdbsrv_" + Guid.NewGuid().ToString("N");

        public override async Task InitializeAsync()
        {
            await QueryAsync($"CREATE DATABASE \"{_db}\"");
            await StartAsync($@"<Database Type=""23"" Name=""Influx""><DBId>1</DBId><DBServer>{Influx.Host}</DBServer><DBDatabase>{_db}</DBDatabase><DBPort>{Influx.Port}</DBPort></Database>");
        }

        public override async Task DisposeAsync()
        {
            await base.DisposeAsync();
            await QueryAsync($"DROP DATABASE \"{_db}\"");
        }

        [Fact]
        public async Task Controller_values_are_written_as_points_from_an_iot_stream()
        {
            // NoSQLDBType.Binary, measurement, symbol description, samples
            byte[] request = Bytes((short)2, ("plcdata", 256), StDataSymbols.Length, StDataSymbols, StDataSample(5, "hall1", 1.5, 7, true), StDataSample(6, "hall2", 2.5, 8, false));

            Expect(await Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, request, 64), Done);

            Assert.Equal("[[\"2024-01-02T03:04:05Z\",true,7,\"hall1\",1.5],[\"2024-01-02T03:04:06Z\",false,8,\"hall2\",2.5]]",
                Values(await QueryAsync("SELECT * FROM plcdata", _db)));
        }

        [Fact]
        public async Task Query_result_is_read_as_data_and_its_schema_in_blocks()
        {
            await WriteAsync("m,loc=a v=1.5,n=3i 1000000000\nm,loc=b v=2.5,n=4i 2000000000");

            byte[] reply = Expect(await Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, Query("SELECT time, v, n FROM m"), 64), DoneWithData).GetBytes();
            uint handle = BitConverter.ToUInt32(reply, DataAt);
            Assert.Equal(2u, BitConverter.ToUInt32(reply, DataAt + 4));

            // handle, start index 1, one record, reserved, symbol: net id, name, port; byte alignment 8, delete data, validate
            byte[] read = Bytes(handle, 1, 1, 0, ("", 24), ("", 256), (ushort)0, (byte)8, false, false);
            byte[] data = Expect(await Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, 0, read, DataAt + 24), DoneWithData).GetBytes();
            Assert.Equal((new DateTime(1970, 1, 1, 0, 0, 2), 2.5, 4L), (DateTime.FromFileTimeUtc(BitConverter.ToInt64(data, DataAt)), BitConverter.ToDouble(data, DataAt + 8), BitConverter.ToInt64(data, DataAt + 16)));

            // skip, top, handle, validate, symbol: net id, name, port
            var header = await Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, 1, Bytes(0, 0, handle, false, ("", 24), ("", 256), (ushort)0), DataAt + 16);
            Assert.Equal(4, BitConverter.ToInt32(header.GetBytes(), DataAt + 4));               // time, v, n and the tag loc
            Assert.Equal(4 + 4 * 159, BitConverter.ToInt32(header.GetBytes(), DataAt + 8));     // four blocks of 200 bytes
            byte[] blob = await BlobAsync(header);
            Assert.Equal(4, BitConverter.ToInt32(blob));
            Assert.Equal(new[] { "time:Int64:8", "v:Double:8", "n:Int64:8", "loc:tag:32" }, Schema(blob.Skip(4).ToArray(), 4));
        }

        [Fact]
        public async Task Insert_command_is_written_as_line_protocol()
        {
            Expect(await Call("SqlCmdAsync", ADSRDWRT_SQLDBCMDNODATARETURN, Connection, Bytes("INSERT m,loc=a v=1.5 1000000000"), 18), Done);

            Assert.Equal("[[\"1970-01-01T00:00:01Z\",\"a\",1.5]]", Values(await QueryAsync("SELECT loc, v FROM m", _db)));
        }

        [Fact]
        public async Task InfluxQL_error_reaches_the_controller_as_error_state()
        {
            AssertDatabaseError(await Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, Query("SELEC v FROM m"), 64), "error parsing query");
        }

        [Fact]
        public async Task Database_is_created_from_its_description()
        {
            string created = _db + "_new";
            // version, InfluxDb, server, database, port; no user, password, certificate; no authentication
            byte[] request = Bytes((short)1, (short)23, (Influx.Host, 256), (created, 256), (uint)Influx.Port, new byte[4 * 256 + 2]);
            try
            {
                Expect(await Call("CreateAsyncDb", ADSRDWRT_PLCDBCREATEDATABASE, 0, request), Done);

                Assert.Contains($"[\"{created}\"]", await QueryAsync("SHOW DATABASES"));
            }
            finally
            {
                await QueryAsync($"DROP DATABASE \"{created}\"");
            }
        }

        [Theory]
        [InlineData(0, 0u, "old,recent,counter")]           // update: the older point named counter goes
        [InlineData(2, 600u, "recent,counter,counter")]     // ring buffer by time: points older than 600 s go
        [InlineData(3, 2u, "counter,counter")]              // ring buffer by count: the two newest points stay
        public async Task Controller_value_is_written_as_a_point_in_its_write_mode(short writeMode, uint ringBufferParameter, string names)
        {
            await WriteAsync(TblPoints());

            await WriteCounterAsync(writeMode, ringBufferParameter);

            var rows = JsonDocument.Parse(Values(await QueryAsync("SELECT \"Name\", \"Value\" FROM tbl", _db))).RootElement.EnumerateArray().ToList();
            Assert.Equal(names, string.Join(",", rows.Select(r => r[1].GetString())));
            Assert.Equal(42, rows.Last()[2].GetInt32());
        }

        /// <summary>
        /// TimeSeriesDB, Select, the InfluxQL text.
        /// </summary>
        private static byte[] Query(string influxQl) => Bytes((short)3, (short)2, (influxQl, 256));

        /// <summary>
        /// The rows of the first series of an InfluxDB /query answer, as JSON text.
        /// </summary>
        private static string Values(string answer) => JsonDocument.Parse(answer).RootElement.GetProperty("results")[0].GetProperty("series")[0].GetProperty("values").GetRawText();

        private static async Task<string> QueryAsync(string q, string db = "")
        {
            var response = await Http.PostAsync("query", new FormUrlEncodedContent(new Dictionary<string, string> { ["q"] = q, ["db"] = db }));
            return await response.Content.ReadAsStringAsync();
        }

        private async Task WriteAsync(string lines)
        {
            (await Http.PostAsync($"write?db={_db}", new StringContent(lines))).EnsureSuccessStatusCode();
        }
    }
}
