using System.Text;
using System.Text.Json;
using TF6420DBSrv.ADSCommunication.Core;
using Xunit;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// Jobs on an InfluxDB 1.x database (plug-in type 23) through the server's licensed handlers,
    /// called with the bytes a controller sends, on a database of its own per test that is dropped
    /// afterwards. The server is found through TCDBSRV_INFLUX.
    /// </summary>
    [Collection("Server")]
    public class InfluxDbTests : IAsyncLifetime
    {
        private const uint SQLDBCONOPEN = 0x10001101, NOSQLCMD = 0x10002700, NOSQLDBREADDATA = 0x10001404, PLCDBWRITE = 0x10002100, PLCDBCREATEDATABASE = 0x10002302;
        private const int Done = 3, DoneWithData = 4, Error = 2, StatusAt = 8, DataAt = 10;

        private static readonly Uri Influx = new Uri(Environment.GetEnvironmentVariable("TCDBSRV_INFLUX") ?? "http://127.0.0.1:8086");
        private static readonly HttpClient Http = new HttpClient { BaseAddress = Influx };

        private readonly string _db = "tcdbsrv_" + Guid.NewGuid().ToString("N");
        private StandInRuntime _runtime;
        private InProcessServer _server;
        private uint _connection;

        public async Task InitializeAsync()
        {
            try
            {
                await QueryAsync($"CREATE DATABASE \"{_db}\"");
                ServerPaths.ResetServerFiles();
                Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
                File.WriteAllText(ServerPaths.ConfigFile, Config(_db));
                _runtime = StandInRuntime.Start();
                _server = await InProcessServer.StartAsync(_runtime);
                var open = await _server.InvokeHandlerAsync("SQLDBConOpenAsync", SQLDBCONOPEN, 0, BitConverter.GetBytes(1u), 14);
                _connection = BitConverter.ToUInt32(open.GetBytes(), DataAt);
            }
            catch
            {
                await DisposeAsync();
                throw;
            }
        }

        public async Task DisposeAsync()
        {
            _server?.Dispose();
            _runtime?.Dispose();
            ServerPaths.ResetServerFiles();
            await QueryAsync($"DROP DATABASE \"{_db}\"");
        }

        [Fact]
        public async Task Controller_values_are_written_as_points_from_an_iot_stream()
        {
            // root ST_Data { sSite STRING(10) as tag "site", fValue LREAL, nCount INT, bOn BOOL }
            byte[] symbols = Symbol("stData", "ST_Data", 0, 24, null,
                Symbol("sSite", "STRING(10)", 0, 11, ("TagName", "site")),
                Symbol("fValue", "LREAL", 12, 8, null),
                Symbol("nCount", "INT", 20, 2, null),
                Symbol("bOn", "BOOL", 22, 1, null));
            DateTime t0 = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            byte[] samples = Sample(t0, "hall1", 1.5, 7, true).Concat(Sample(t0.AddSeconds(1), "hall2", 2.5, 8, false)).ToArray();
            byte[] request = BitConverter.GetBytes((short)2)                              // NoSQLDBType.Binary
                .Concat(PlcData.String("plcdata", 256))
                .Concat(BitConverter.GetBytes(symbols.Length)).Concat(symbols).Concat(samples).ToArray();

            var reply = await _server.InvokeHandlerAsync("NoSqlCmdAsync", NOSQLCMD, _connection, request, 64);

            Assert.Equal(Done, Status(reply));
            Assert.Equal("[[\"2024-01-02T03:04:05Z\",true,1.5,7,\"hall1\"],[\"2024-01-02T03:04:06Z\",false,2.5,8,\"hall2\"]]",
                Values(await QueryAsync("SELECT * FROM plcdata", _db)));
        }

        [Fact]
        public async Task Query_result_is_read_as_data_and_its_schema_in_blocks()
        {
            await WriteAsync("m,loc=a v=1.5,n=3i 1000000000\nm,loc=b v=2.5,n=4i 2000000000");

            var reply = await _server.InvokeHandlerAsync("NoSqlCmdAsync", NOSQLCMD, _connection, Query("SELECT v, n FROM m"), 64);
            Assert.Equal(DoneWithData, Status(reply));
            uint handle = BitConverter.ToUInt32(reply.GetBytes(), DataAt);
            Assert.Equal(2u, BitConverter.ToUInt32(reply.GetBytes(), DataAt + 4));

            // rows: start index 1, one record, byte alignment 8
            byte[] read = BitConverter.GetBytes(handle).Concat(BitConverter.GetBytes(1)).Concat(BitConverter.GetBytes(1)).Concat(new byte[4 + 24 + 256 + 2]).Concat(new byte[] { 8, 0, 0 }).ToArray();
            var data = await _server.InvokeHandlerAsync("NoSqlReadData", NOSQLDBREADDATA, 0, read, DataAt + 16);
            Assert.Equal(DoneWithData, Status(data));
            Assert.Equal(2.5, BitConverter.ToDouble(data.GetBytes(), DataAt));
            Assert.Equal(4L, BitConverter.ToInt64(data.GetBytes(), DataAt + 8));

            // schema header: endian flag, entry count, blob size, blob id
            byte[] schemaRequest = new byte[8].Concat(BitConverter.GetBytes(handle)).Concat(new byte[1 + 24 + 256 + 2]).ToArray();
            byte[] header = (await _server.InvokeHandlerAsync("NoSqlReadData", NOSQLDBREADDATA, 1, schemaRequest, DataAt + 16)).GetBytes();
            int count = BitConverter.ToInt32(header, DataAt + 4), size = BitConverter.ToInt32(header, DataAt + 8);
            uint blobId = BitConverter.ToUInt32(header, DataAt + 12);
            Assert.Equal(3, count);                                                          // v, n and the tag loc
            Assert.Equal(4 + 3 * 159, size);

            // blocks of 200 bytes: 200, 200, 81; the last one carries the flag and frees the blob
            var blob = new MemoryStream();
            var flags = new List<byte>();
            for (int block = 1; block <= 3; block++)
            {
                byte[] part = (await _server.InvokeHandlerAsync("NoSqlReadData", NOSQLDBREADDATA, 2, BitConverter.GetBytes(blobId).Concat(BitConverter.GetBytes(block)).ToArray(), DataAt + 1 + 200)).GetBytes();
                flags.Add(part[DataAt]);
                blob.Write(part, DataAt + 1, Math.Min(200, size - (int)blob.Length));
            }
            Assert.Equal(new byte[] { 0, 0, 1 }, flags);
            var reader = new TF6420DBSrv.Core.BinaryMemoryReader(blob.ToArray(), Encoding.UTF8);
            Assert.Equal(3, reader.ReadInt32());
            var schema = Enumerable.Range(0, 3).Select(_ => new DBFunctions.ST_SchemaValue(reader)).ToList();
            Assert.Equal(new[] { "v:Double:8", "n:Int64:8", "loc:tag:32" }, schema.Select(s => $"{s.sColumnName}:{s.sType}:{s.nLength}"));
            var again = await _server.InvokeHandlerAsync("NoSqlReadData", NOSQLDBREADDATA, 2, BitConverter.GetBytes(blobId).Concat(BitConverter.GetBytes(1)).ToArray(), DataAt + 1 + 200);
            Assert.Equal(Error, Status(again));
        }

        [Fact]
        public async Task InfluxQL_error_reaches_the_controller_as_error_state()
        {
            var reply = await _server.InvokeHandlerAsync("NoSqlCmdAsync", NOSQLCMD, _connection, Query("SELEC v FROM m"), 64);

            Assert.Equal(Error, Status(reply));
            Assert.Equal(new Errors.HRESULT(Errors.HRESULT.E_Facility.eTcDBSrv_DB, true, 67).Value, BitConverter.ToInt32(reply.GetBytes(), 0));   // database error, no finer code
            Assert.Contains("error parsing query", ((AdsStatusReqResponse)reply).ErrorMsg);
        }

        [Fact]
        public async Task Database_is_created_from_its_description()
        {
            string created = _db + "_new";
            byte[] request = BitConverter.GetBytes((short)1).Concat(BitConverter.GetBytes((short)23))   // version, InfluxDb
                .Concat(PlcData.String(Influx.Host, 256)).Concat(PlcData.String(created, 256)).Concat(BitConverter.GetBytes((uint)Influx.Port))
                .Concat(new byte[4 * 256 + 2]).ToArray();                                    // no user, password, certificate; no authentication
            try
            {
                var reply = await _server.InvokeHandlerAsync("CreateAsyncDb", PLCDBCREATEDATABASE, 0, request, 10);

                Assert.Equal(Done, Status(reply));
                Assert.Contains($"[\"{created}\"]", await QueryAsync("SHOW DATABASES"));
            }
            finally
            {
                await QueryAsync($"DROP DATABASE \"{created}\"");
            }
        }

        [Theory]
        [InlineData(3, 2u)]             // ring buffer by count: the two newest points stay
        [InlineData(2, 600u)]           // ring buffer by time: points older than 600 s go
        public async Task Ring_buffer_keeps_the_newest_points_after_a_write(short writeMode, uint ringBufferParameter)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await WriteAsync($"tbl,Name=old Value=1i {now - 7200}000000000\ntbl,Name=recent Value=2i {now - 60}000000000");
            // the controller stores the value of MAIN.nCounter, then writes it by name
            var add = await _server.InvokeHandlerAsync("PLCDBWriteAddValueList", PLCDBWRITE, 0, BitConverter.GetBytes((short)42), 4);
            uint valueHandle = BitConverter.ToUInt32(add.GetBytes());
            byte[] write = BitConverter.GetBytes(1u).Concat(BitConverter.GetBytes(valueHandle)).Concat(BitConverter.GetBytes(ringBufferParameter))
                .Concat(BitConverter.GetBytes((ushort)851)).Concat(BitConverter.GetBytes(writeMode))
                .Concat(PlcData.String("MAIN.nCounter", 256)).Concat(PlcData.String("counter", 256)).Concat(PlcData.String("tbl", 256)).ToArray();

            var reply = await _server.InvokeHandlerAsync("PLCDbWriteAsync", PLCDBWRITE, 1, write, 10);

            Assert.Equal(Done, Status(reply));
            string values = Values(await QueryAsync("SELECT \"Name\", \"Value\" FROM tbl", _db));
            Assert.Equal(2, JsonDocument.Parse(values).RootElement.GetArrayLength());
            Assert.DoesNotContain("old", values);
            Assert.Contains("\"counter\",42]", values);
        }

        private static int Status(AdsReqResponse reply) => BitConverter.ToInt16(reply.GetBytes(), StatusAt);

        private static byte[] Query(string influxQl) => BitConverter.GetBytes((short)3).Concat(BitConverter.GetBytes((short)2))   // TimeSeriesDB, Select
            .Concat(PlcData.String(influxQl, 256)).ToArray();

        private static byte[] Sample(DateTime time, string site, double value, short count, bool on)
        {
            byte[] image = new byte[24];
            Encoding.UTF8.GetBytes(site).CopyTo(image, 0);
            BitConverter.GetBytes(value).CopyTo(image, 12);
            BitConverter.GetBytes(count).CopyTo(image, 20);
            image[22] = (byte)(on ? 1 : 0);
            return BitConverter.GetBytes(time.ToFileTimeUtc()).Concat(BitConverter.GetBytes(image.Length)).Concat(image).ToArray();
        }

        /// <summary>
        /// A symbol description record as stubs/IoT/IoTStream.cs lays it out.
        /// </summary>
        private static byte[] Symbol(string name, string type, int offset, int size, (string, string)? attribute, params byte[][] subSymbols)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            void Text(string t) { w.Write((ushort)Encoding.UTF8.GetByteCount(t)); w.Write(Encoding.UTF8.GetBytes(t)); }
            Text(name); Text(type); w.Write(offset); w.Write(size);
            w.Write((ushort)(attribute == null ? 0 : 1));
            if (attribute != null) { Text(attribute.Value.Item1); Text(attribute.Value.Item2); }
            w.Write((ushort)subSymbols.Length);
            foreach (byte[] sub in subSymbols) w.Write(sub);
            return s.ToArray();
        }

        private static string Config(string database) => $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<Configuration>
	<Header><Configurator>test</Configurator><Timestamp>2026-01-01T00:00:00</Timestamp><FileVersion>2.1</FileVersion><TargetSystemNetID>127.0.0.1.1.1</TargetSystemNetID></Header>
	<GlobalConfig><GCfg Name=""LogMode"">1</GCfg><GCfg Name=""LogPath"">{TestPaths.NewTempDir()}</GCfg><GCfg Name=""DBCommandTimeout"">30</GCfg><GCfg Name=""MaxStringLength"">32</GCfg><GCfg Name=""AdsStringEncoding"">UTF-8</GCfg></GlobalConfig>
	<BaseConfig>
		<DataStores><Databases>
			<Database Type=""23"" Name=""Influx""><DBId>1</DBId><DBServer>{Influx.Host}</DBServer><DBDatabase>{database}</DBDatabase><DBPort>{Influx.Port}</DBPort></Database>
		</Databases></DataStores>
		<Devices></Devices><AutoLogGroups></AutoLogGroups>
	</BaseConfig>
</Configuration>";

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
