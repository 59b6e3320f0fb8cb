using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Core.Server;
using TwinCAT.Ads;
using TwinCAT.Ams;
using Xunit;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// The version-2 API stand-in (bin/InfluxDB2StandIn.dll) on a free loopback port; requests
    /// must carry its token or a session signed in as plc/pw.
    /// </summary>
    public sealed class Influx2StandIn : ChildProcess
    {
        public string Url { get; private set; }

        public static Influx2StandIn Start(string token)
        {
            var standIn = new Influx2StandIn();
            int port = ServerPaths.FreeTcpPort();
            standIn.Url = $"http://127.0.0.1:{port}";
            standIn.StartProcess(Path.Combine(ServerPaths.Bin, "InfluxDB2StandIn.dll"), "--port", port.ToString(), "--token", token, "--user", "plc", "--password", "pw");
            standIn.WaitForLine("listening on");
            return standIn;
        }
    }

    /// <summary>
    /// Jobs on an InfluxDB2-type database (plug-in type 24, org "o", bucket "b", token from the
    /// configuration) through the server's licensed handlers, called with the bytes a controller
    /// sends; every test has its own stand-in.
    /// </summary>
    [Collection("Server")]
    public class InfluxDb2Tests : IAsyncLifetime
    {
        private const uint SQLDBCONOPEN = 0x10001101, SQLDBCMD = 0x10001200, SQLDBCMDNODATARETURN = 0x10001210, SQLDBREADDATA = 0x10001400, NOSQLCMD = 0x10002700,
            PLCDBWRITE = 0x10002100, PLCDBCOMMAND = 0x10002500, PLCDBCMDEXECUTE = 0x10002501;
        private const string Token = "secret-token", Passwords = "<DBPwds><DBPwd DBId='2'>pw</DBPwd></DBPwds>";

        private Influx2StandIn _influx;
        private HttpClient _http;
        private StandInRuntime _runtime;
        private InProcessServer _server;
        private uint _connection;

        public async Task InitializeAsync()
        {
            try
            {
                _influx = Influx2StandIn.Start(Token);
                _http = new HttpClient { BaseAddress = new Uri(_influx.Url) };
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", Token);
                Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
                File.WriteAllText(ServerPaths.ConfigFile, Config(_influx.Url));
                _runtime = StandInRuntime.Start();
                _server = await InProcessServer.StartAsync(_runtime);
                _connection = await Open(1u);
            }
            catch
            {
                await DisposeAsync();
                throw;
            }
        }

        public Task DisposeAsync()
        {
            _server?.Dispose();
            _runtime?.Dispose();
            _influx?.Dispose();
            _http?.Dispose();
            ServerPaths.ResetServerFiles();
            return Task.CompletedTask;
        }

        [Theory]
        [InlineData(1, 0u, "old,recent,counter")]   // append
        [InlineData(2, 600u, "recent,counter")]      // ring buffer by time: points older than 600 s go
        [InlineData(3, 2u, "recent,counter")]        // ring buffer by count: the two newest points stay
        public async Task Controller_value_is_written_as_a_point_in_its_write_mode(short writeMode, uint ringBufferParameter, string names)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await WriteAsync($"tbl,Name=old Value=1i {now - 7200}000000000\ntbl,Name=recent Value=2i {now - 60}000000000");
            uint valueHandle = BitConverter.ToUInt32((await Call("PLCDBWriteAddValueList", PLCDBWRITE, 0, BitConverter.GetBytes((short)42), 4)).GetBytes());
            // DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, name, measurement
            byte[] write = Bytes(1u, valueHandle, ringBufferParameter, (ushort)851, writeMode, ("MAIN.nCounter", 256), ("counter", 256), ("tbl", 256));

            Status(await Call("PLCDbWriteAsync", PLCDBWRITE, 1, write), AdsStatusReqResponse.E_Status.Done);

            string[] rows = await Rows("tbl", "Name", "Value");
            Assert.Equal(names, string.Join(",", rows.Select(r => r.Split(',')[0])));
            Assert.Equal("counter,42", rows.Last());
        }

        [Theory]
        [InlineData(2u, true)]      // user and password: the client signs in for a session
        [InlineData(3u, false)]     // a wrong token is refused
        public async Task Credentials_of_the_configuration_authorize_the_requests(uint dbId, bool authorized)
        {
            var reply = Status(await Call("SqlCmdAsync", SQLDBCMDNODATARETURN, await Open(dbId), Bytes("IXDB2_LINEPROTOCOL#auth v=1"), 18),
                authorized ? AdsStatusReqResponse.E_Status.Done : AdsStatusReqResponse.E_Status.Error);

            Assert.Equal(authorized ? new[] { "1" } : new string[0], await Rows("auth", "v"));
            if (!authorized)
                Assert.Contains("unauthorized", reply.ErrorMsg);
        }

        [Fact]
        public async Task Flux_query_result_is_read_into_the_controller()
        {
            await WriteAsync("m,loc=a v=1.5 1000000000\nm,loc=b v=2.5 2000000000");

            var reply = Status(await Call("SqlCmdAsync", SQLDBCMD, _connection,
                Bytes("IXDB2_FLUX#from(bucket: \"b\") |> range(start: 0) |> filter(fn: (r) => r._measurement == \"m\") |> group() |> keep(columns: [\"_time\", \"_value\"])"), 18),
                AdsStatusReqResponse.E_Status.Done_WithData);
            Assert.Equal(2u, BitConverter.ToUInt32(reply.GetBytes(), 14));
            // handle, start index, record count, byte alignment, release; rows: _time as FILETIME, _value LREAL
            byte[] rows = (await Call("ReadDataAsync", SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(reply.GetBytes(), 10), 0u, 2u, (byte)8, true), 32)).GetBytes();

            Assert.Equal(new[] { (new DateTime(1970, 1, 1, 0, 0, 1), 1.5), (new DateTime(1970, 1, 1, 0, 0, 2), 2.5) },
                new[] { 0, 16 }.Select(o => (DateTime.FromFileTimeUtc(BitConverter.ToInt64(rows, o)), BitConverter.ToDouble(rows, o + 8))));
        }

        [Fact]
        public async Task Line_protocol_command_writes_one_point_per_value_row()
        {
            // rows: a DINT @0, b LREAL @8, c STRING(20) @16, size 40; parameters: DBID, value handle, then name, size, type, pad
            byte[] Row(int a, double b, string c) => Bytes(a, new byte[4], b, (c, 21), new byte[3]);
            uint valueHandle = BitConverter.ToUInt32((await Call("PLCDBWriteAddValueList", PLCDBWRITE, 0, Bytes(Row(1, 1.5, "one \"x\""), Row(2, 2.5, "two")), 4)).GetBytes());
            var info = new ReadWriteCallbackInfo(Bytes(1u, valueHandle, ("a", 256), 4u, (short)4, (short)0, ("b", 256), 8u, (short)11, (short)0, ("c", 256), 21u, (short)12, (short)0),
                new ST_ADSInfo(E_ADSType.eADS_ReadWrite, new AmsAddress(AmsNetId.Local, 0), 1, PLCDBCOMMAND, 0, 4, 0));
            uint parameters = BitConverter.ToUInt32((await _server.Server.PLCDBCommandAddParaListAsync(info)).GetBytes());

            Status(await Call("PLCDBCommandAsync", PLCDBCMDEXECUTE, parameters, Encoding.UTF8.GetBytes("IXDB2_LINEPROTOCOL#cmd a={a},b={b},c={c}")), AdsStatusReqResponse.E_Status.Done);

            Assert.Equal(new[] { "1,1.5,one \"x\"", "2,2.5,two" }, (await Rows("cmd", "a", "b", "c")).OrderBy(r => r));
        }

        [Fact]
        public async Task Delete_command_removes_the_points_its_predicate_names()
        {
            await WriteAsync("m,loc=a v=1 1000000000\nm,loc=b v=2 2000000000\nm,loc=a v=3 3000000000");

            Status(await Call("SqlCmdAsync", SQLDBCMDNODATARETURN, _connection, Bytes("IXDB2_DELETE#_measurement=\"m\" AND loc=\"a\""), 18), AdsStatusReqResponse.E_Status.Done);

            Assert.Equal(new[] { "b,2" }, await Rows("m", "loc", "v"));
        }

        [Fact]
        public async Task Time_series_points_are_written_from_a_struct_stream()
        {
            // root ST_Data { sSite STRING(10) as tag "site", fValue LREAL as field "value", nCount INT }
            byte[] symbols = Symbol("stData", "ST_Data", 0, 24, null,
                Symbol("sSite", "STRING(10)", 0, 11, ("TagName", "site")),
                Symbol("fValue", "LREAL", 12, 8, ("FieldName", "value")),
                Symbol("nCount", "INT", 20, 2, null));
            byte[] Sample(int second, string site, double value, short count)
            {
                byte[] image = new byte[24];
                Encoding.UTF8.GetBytes(site).CopyTo(image, 0);
                BitConverter.GetBytes(value).CopyTo(image, 12);
                BitConverter.GetBytes(count).CopyTo(image, 20);
                return Bytes(new DateTime(2024, 1, 2, 3, 4, second, DateTimeKind.Utc).ToFileTimeUtc(), image.Length, image);
            }
            // TimeSeriesDB, Insert, reserved, measurement, symbol description, samples
            byte[] request = Bytes((short)3, (short)1, (short)0, ("plc", 256), symbols.Length, symbols, Sample(5, "hall1", 1.5, 7), Sample(6, "hall2", 2.5, 8));

            Status(await Call("NoSqlCmdAsync", NOSQLCMD, _connection, request, 64), AdsStatusReqResponse.E_Status.Done);

            Assert.Equal(new[] { "2024-01-02T03:04:05Z,hall1,1.5,7", "2024-01-02T03:04:06Z,hall2,2.5,8" }, await Rows("plc", "_time", "site", "value", "nCount"));
        }

        [Fact]
        public async Task Query_error_of_the_server_reaches_the_controller()
        {
            var reply = Status(await Call("SqlCmdAsync", SQLDBCMD, _connection, Bytes("IXDB2_FLUX#from(bucket: \"b\") |> rang(start: 0)"), 18), AdsStatusReqResponse.E_Status.Error);

            Assert.Equal(new Errors.HRESULT(Errors.HRESULT.E_Facility.eTcDBSrv_DB, true, 67).Value, reply.ErrorID.Value);   // database error, no finer code
            Assert.Contains("undefined identifier rang", reply.ErrorMsg);
        }

        private async Task<uint> Open(uint dbId)
            => BitConverter.ToUInt32(Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, BitConverter.GetBytes(dbId), 14), AdsStatusReqResponse.E_Status.Running).GetBytes(), 10);

        private Task<AdsReqResponse> Call(string handler, uint group, uint offset, byte[] data, uint readLength = 10)
            => _server.InvokeHandlerAsync(handler, group, offset, data, readLength);

        private static AdsStatusReqResponse Status(AdsReqResponse r, AdsStatusReqResponse.E_Status expected)
        {
            var s = Assert.IsType<AdsStatusReqResponse>(r);
            Assert.True(s.Status == expected, $"status {s.Status}, error 0x{s.ErrorID.Value:X8} {s.ErrorMsg}");
            return s;
        }

        /// <summary>
        /// Request bytes as the controller lays them out: numbers little-endian, (text, length) a
        /// fixed string field, string a zero-terminated text, byte[] as is.
        /// </summary>
        private static byte[] Bytes(params object[] fields)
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

        /// <summary>
        /// A symbol description record as stubs/IoT/IoTStream.cs lays it out.
        /// </summary>
        private static byte[] Symbol(string name, string type, int offset, int size, (string, string)? attribute, params byte[][] subSymbols)
        {
            byte[] Text(string t) => Bytes((ushort)Encoding.UTF8.GetByteCount(t), Encoding.UTF8.GetBytes(t));
            return Bytes(Text(name), Text(type), offset, size, (ushort)(attribute == null ? 0 : 1),
                attribute == null ? new byte[0] : Text(attribute.Value.Item1).Concat(Text(attribute.Value.Item2)).ToArray(),
                (ushort)subSymbols.Length, subSymbols.SelectMany(s => s).ToArray());
        }

        private static string Config(string url) => $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<Configuration>
	<Header><Configurator>test</Configurator><Timestamp>2026-01-01T00:00:00</Timestamp><FileVersion>2.1</FileVersion><TargetSystemNetID>127.0.0.1.1.1</TargetSystemNetID></Header>
	<GlobalConfig><GCfg Name=""LogMode"">1</GCfg><GCfg Name=""LogPath"">{TestPaths.NewTempDir()}</GCfg><GCfg Name=""DBCommandTimeout"">30</GCfg><GCfg Name=""MaxStringLength"">32</GCfg><GCfg Name=""AdsStringEncoding"">UTF-8</GCfg><GCfg Name=""PwdInfos"">{Encrypt(Passwords)}</GCfg></GlobalConfig>
	<BaseConfig>
		<DataStores><Databases>
			<Database Type=""24"" Name=""Influx2""><DBId>1</DBId><DBServer>{url}</DBServer><DBDatabase>b</DBDatabase><DBScheme>o</DBScheme><AuthenticationMechanism>Token</AuthenticationMechanism><Token>{Encrypt(Token)}</Token></Database>
			<Database Type=""24"" Name=""User""><DBId>2</DBId><DBServer>{url}</DBServer><DBDatabase>b</DBDatabase><DBScheme>o</DBScheme><DBUserId>plc</DBUserId><AuthenticationMechanism>UserNamePassword</AuthenticationMechanism></Database>
			<Database Type=""24"" Name=""WrongToken""><DBId>3</DBId><DBServer>{url}</DBServer><DBDatabase>b</DBDatabase><DBScheme>o</DBScheme><AuthenticationMechanism>Token</AuthenticationMechanism><Token>{Encrypt("wrong")}</Token></Database>
		</Databases></DataStores>
		<Devices></Devices><AutoLogGroups></AutoLogGroups>
	</BaseConfig>
</Configuration>";

        private static string Encrypt(string text) => TF6420DBSrv.Encryption.EncryptionClass.EncryptString(text);

        private async Task WriteAsync(string lines)
            => (await _http.PostAsync("api/v2/write?org=o&bucket=b&precision=ns", new StringContent(lines))).EnsureSuccessStatusCode();

        /// <summary>
        /// The points of a measurement with their fields as columns, oldest first, as the given
        /// columns of the stand-in's CSV answer joined by commas.
        /// </summary>
        private async Task<string[]> Rows(string measurement, params string[] columns)
        {
            string flux = "import \"influxdata/influxdb/schema\"\n" +
                $"from(bucket: \"b\") |> range(start: 0) |> filter(fn: (r) => r._measurement == \"{measurement}\") |> schema.fieldsAsCols() |> group() |> sort(columns: [\"_time\"])";
            var response = await _http.PostAsync("api/v2/query?org=o", new StringContent(JsonSerializer.Serialize(new { query = flux }), Encoding.UTF8, "application/json"));
            string[] lines = (await response.Content.ReadAsStringAsync()).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            Assert.True(response.IsSuccessStatusCode, string.Join("\n", lines));
            if (lines.Length == 0)
                return new string[0];
            string[] Cells(string line) => Regex.Matches(line, "(?<=^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)").Select(m => m.Value.StartsWith('"') ? m.Value[1..^1].Replace("\"\"", "\"") : m.Value).ToArray();
            List<string> header = Cells(lines[0]).ToList();
            return lines.Skip(1).Select(Cells).Select(cells => string.Join(",", columns.Select(c => cells[header.IndexOf(c)]))).ToArray();
        }
    }
}
