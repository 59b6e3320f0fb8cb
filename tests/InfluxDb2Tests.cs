/*
 * Runs controller jobs against an InfluxDB 2 database and checks what they did by querying the
 * database directly over its HTTP API. Each test instance gets a bucket of its own.
 * InitializeAsync configures three database entries on that bucket: one signs in with the token,
 * one with a user name and a password passed encrypted in the PwdInfos entry, and one with a wrong
 * token. Tests seed points with WriteAsync and send the controller's request bytes through
 * Server.Call or the server helpers. They then read the points back with Rows. The shared
 * HttpClient always carries the valid token, so seeding and checking work whatever credentials the
 * entry under test uses.
 */
using System.Data.Common;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// Jobs on an InfluxDB2-type database (plug-in type 24, org "o", a bucket of its own per test,
    /// token from the configuration) through the server's licensed handlers, called with the bytes
    /// a controller sends. The server (the stand-in stubs/InfluxDB2/InfluxDB2StandIn) is found
    /// through TCDBSRV_INFLUX2 (Url, Token, User, Password); its requests must carry the token or
    /// a session signed in as the user.
    /// </summary>
    [Collection("Server")]
    public class InfluxDb2Tests : ConnectedServerTests
    {
        /// <summary>
        /// The variable's value is read as key=value pairs. Indexing a key it lacks throws, which
        /// fails the whole class when its static fields are initialized.
        /// </summary>
        private static readonly DbConnectionStringBuilder Settings = Env("TCDBSRV_INFLUX2");
        private static readonly string Url = (string)Settings["Url"], Token = (string)Settings["Token"];
        /// <summary>
        /// One client serves every test. The token is a default header, so seeding writes and
        /// checking queries are authorized independently of the database entry under test. The
        /// relative api/v2 paths resolve against Url.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url), DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Token", Token) } };

        /// <summary>
        /// Made once per test instance, and xUnit creates a new instance for each test, so no test
        /// sees another test's points.
        /// </summary>
        private readonly string _bucket = UniqueName("b");

        /// <summary>
        /// All three entries share the bucket and org o, so Rows sees whatever any of them writes.
        /// DBId 2 has no token; its password comes from the PwdInfos entry keyed by DBId 2.
        /// </summary>
        public override Task InitializeAsync() => StartAsync($@"
			<Database Type=""24"" Name=""Influx2""><DBId>1</DBId><DBServer>{Url}</DBServer><DBDatabase>{_bucket}</DBDatabase><DBScheme>o</DBScheme><AuthenticationMechanism>Token</AuthenticationMechanism><Token>{Encrypt(Token)}</Token></Database>
			<Database Type=""24"" Name=""User""><DBId>2</DBId><DBServer>{Url}</DBServer><DBDatabase>{_bucket}</DBDatabase><DBScheme>o</DBScheme><DBUserId>{Settings["User"]}</DBUserId><AuthenticationMechanism>UserNamePassword</AuthenticationMechanism></Database>
			<Database Type=""24"" Name=""WrongToken""><DBId>3</DBId><DBServer>{Url}</DBServer><DBDatabase>{_bucket}</DBDatabase><DBScheme>o</DBScheme><AuthenticationMechanism>Token</AuthenticationMechanism><Token>{Encrypt("wrong")}</Token></Database>",
            $@"<GCfg Name=""PwdInfos"">{Encrypt($"<DBPwds><DBPwd DBId='2'>{Settings["Password"]}</DBPwd></DBPwds>")}</GCfg>");

        /// <summary>
        /// Each case lists the Name column of every point in time order after the write, starting
        /// from the points TblPoints seeds.
        /// </summary>
        [Theory]
        [InlineData(0, 0u, "old,recent,counter")]           // update: the older point named counter goes
        [InlineData(1, 0u, "old,recent,counter,counter")]   // append
        [InlineData(2, 600u, "recent,counter,counter")]     // ring buffer by time: points older than 600 s go
        [InlineData(3, 2u, "counter,counter")]              // ring buffer by count: the two newest points stay
        public async Task Controller_value_is_written_as_a_point_in_its_write_mode(short writeMode, uint ringBufferParameter, string names)
        {
            await WriteAsync(TblPoints());

            await WriteCounterAsync(writeMode, ringBufferParameter);

            // Each row is Name,Value. Only the part before the first comma is compared, and the
            // newest point must be the counter with value 42.
            string[] rows = await Rows("tbl", "Name", "Value");
            Assert.Equal(names, string.Join(",", rows.Select(r => r.Split(',')[0])));
            Assert.Equal("counter,42", rows.Last());
        }

        [Theory]
        [InlineData(2u, true)]      // user and password: the client signs in for a session
        [InlineData(3u, false)]     // a wrong token is refused
        public async Task Credentials_of_the_configuration_authorize_the_requests(uint dbId, bool authorized)
        {
            // A no-data-return job whose line protocol writes one point, auth with v=1. The
            // expected state is Done or Error depending on whether the credentials are accepted,
            // and the reply is kept for its message.
            var reply = Status(await Server.Call("SqlCmdAsync", ADSRDWRT_SQLDBCMDNODATARETURN, await Server.Open(dbId), Bytes("IXDB2_LINEPROTOCOL#auth v=1"), 18), authorized ? Done : Error);

            // Reading back with the test's own token shows that the point landed only in the
            // authorized case. On refusal the measurement must stay empty.
            Assert.Equal(authorized ? new[] { "1" } : new string[0], await Rows("auth", "v"));
            if (!authorized)
                Assert.Contains("unauthorized", reply.ErrorMsg);
        }

        [Fact]
        public async Task Flux_query_result_is_read_into_the_controller()
        {
            // Two points of measurement m at 1 s and 2 s after the epoch, given in nanoseconds to
            // match precision=ns.
            await WriteAsync("m,loc=a v=1.5 1000000000\nm,loc=b v=2.5 2000000000");

            // group() merges the two loc series into one table and keep() leaves only _time and
            // _value, so the result is two records of two columns.
            byte[] reply = Status(await Server.Call("SqlCmdAsync", ADSRDWRT_SQLDBCMD, Connection,
                Bytes($"IXDB2_FLUX#from(bucket: \"{_bucket}\") |> range(start: 0) |> filter(fn: (r) => r._measurement == \"m\") |> group() |> keep(columns: [\"_time\", \"_value\"])"), 18), DoneWithData).GetBytes();
            // The reply data holds the result handle at DataAt and the record count 4 bytes after
            // it.
            Assert.Equal(2u, BitConverter.ToUInt32(reply, DataAt + 4));
            // handle, start index, record count, byte alignment, release; rows: _time as FILETIME, _value LREAL
            byte[] rows = (await Server.Call("ReadDataAsync", ADSRDWRT_SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(reply, DataAt), 0u, 2u, (byte)8, true), 32)).GetBytes();

            // With alignment 8 each record takes 16 bytes, a FILETIME at 0 and an LREAL at 8, so
            // the records start at offsets 0 and 16 and the reply needs 32 bytes. 1 000 000 000 ns
            // is 1 s after 1970.
            Assert.Equal(new[] { (new DateTime(1970, 1, 1, 0, 0, 1), 1.5), (new DateTime(1970, 1, 1, 0, 0, 2), 2.5) },
                new[] { 0, 16 }.Select(o => (DateTime.FromFileTimeUtc(BitConverter.ToInt64(rows, o)), BitConverter.ToDouble(rows, o + 8))));
        }

        [Fact]
        public async Task Line_protocol_command_writes_one_point_per_value_row()
        {
            // rows: a DINT, b LREAL, c STRING(20)
            uint parameters = await Server.AddParameters(1, Bytes(CmdRow(1, 1.5, "one \"x\""), CmdRow(2, 2.5, "two")), CmdParameters);

            // The placeholders {a}, {b} and {c} are filled from each parameter row, so two rows
            // give two points in measurement cmd.
            Status(await Server.Command(parameters, "IXDB2_LINEPROTOCOL#cmd a={a},b={b},c={c}"), Done);

            // Sorting makes the check independent of the order the points come back in. The quotes
            // inside c must survive the round trip.
            Assert.Equal(new[] { "1,1.5,one \"x\"", "2,2.5,two" }, (await Rows("cmd", "a", "b", "c")).OrderBy(r => r));
        }

        [Fact]
        public async Task Delete_command_removes_the_points_its_predicate_names()
        {
            // Two of the three points have loc a. Only the point at 2 s has loc b.
            await WriteAsync("m,loc=a v=1 1000000000\nm,loc=b v=2 2000000000\nm,loc=a v=3 3000000000");

            // The text after IXDB2_DELETE# is the delete predicate. It names measurement m and loc
            // a, so only the loc b point remains.
            Status(await Server.Call("SqlCmdAsync", ADSRDWRT_SQLDBCMDNODATARETURN, Connection, Bytes("IXDB2_DELETE#_measurement=\"m\" AND loc=\"a\""), 18), Done);

            Assert.Equal(new[] { "b,2" }, await Rows("m", "loc", "v"));
        }

        [Fact]
        public async Task Time_series_points_are_written_from_a_struct_stream()
        {
            // TimeSeriesDB, Insert, reserved, measurement, symbol description, samples
            byte[] request = Bytes((short)3, (short)1, (short)0, ("plc", 256), StDataSymbols.Length, StDataSymbols, StDataSample(5, "hall1", 1.5, 7, true), StDataSample(6, "hall2", 2.5, 8, false));

            Status(await Server.Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, request, 64), Done);

            // Each of the two samples becomes one point in measurement plc, with its members as
            // columns.
            Assert.Equal(new[] { "2024-01-02T03:04:05Z,hall1,1.5,7,true", "2024-01-02T03:04:06Z,hall2,2.5,8,false" }, await Rows("plc", "_time", "site", "value", "nCount", "bOn"));
        }

        [Fact]
        public async Task Query_error_of_the_server_reaches_the_controller()
        {
            // The misspelled rang makes the server reject the Flux query. Its message must reach
            // the controller's error reply.
            AssertDatabaseError(await Server.Call("SqlCmdAsync", ADSRDWRT_SQLDBCMD, Connection, Bytes("IXDB2_FLUX#from(bucket: \"b\") |> rang(start: 0)"), 18), "undefined identifier rang");
        }

        /// <summary>
        /// Tokens and the password list sit encrypted in the configuration, so the values put into
        /// the XML pass through the server's own encryption.
        /// </summary>
        private static string Encrypt(string text) => TF6420DBSrv.Encryption.EncryptionClass.EncryptString(text);

        /// <summary>
        /// Writes into this test's bucket with nanosecond timestamps. A non-success answer throws,
        /// so a failed seed stops the test before the job runs.
        /// </summary>
        private async Task WriteAsync(string lines)
            => (await Http.PostAsync($"api/v2/write?org=o&bucket={_bucket}&precision=ns", new StringContent(lines))).EnsureSuccessStatusCode();

        /// <summary>
        /// The points of a measurement with their fields as columns, oldest first, as the given
        /// columns of the stand-in's CSV answer joined by commas.
        /// </summary>
        private async Task<string[]> Rows(string measurement, params string[] columns)
        {
            // fieldsAsCols pivots each point's fields into columns and group() merges all series
            // into one table. Sorting on _time then gives one time-ordered list under a single
            // header.
            string flux = "import \"influxdata/influxdb/schema\"\n" +
                $"from(bucket: \"{_bucket}\") |> range(start: 0) |> filter(fn: (r) => r._measurement == \"{measurement}\") |> schema.fieldsAsCols() |> group() |> sort(columns: [\"_time\"])";
            var response = await Http.PostAsync("api/v2/query?org=o", new StringContent(JsonSerializer.Serialize(new { query = flux }), Encoding.UTF8, "application/json"));
            // In the annotated CSV answer, blank lines separate tables and lines starting with #
            // are annotations; both are dropped. CR is trimmed for CRLF line ends.
            string[] lines = (await response.Content.ReadAsStringAsync()).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            // The remaining lines become the failure message, so a rejected query shows the
            // server's error text.
            Assert.True(response.IsSuccessStatusCode, string.Join("\n", lines));
            if (lines.Length == 0)
                return new string[0];
            // A cell is either a quoted string, where a doubled quote stands for one quote, or
            // anything up to the next comma. For example, a,"x,""y""",3 gives a, then x,"y", then
            // 3.
            string[] Cells(string line) => Regex.Matches(line, "(?<=^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)").Select(m => m.Value.StartsWith('"') ? m.Value[1..^1].Replace("\"\"", "\"") : m.Value).ToArray();
            List<string> header = Cells(lines[0]).ToList();
            // Each requested column is looked up by name in the header. A name the header lacks
            // gives index -1, and the cell access throws.
            return lines.Skip(1).Select(Cells).Select(cells => string.Join(",", columns.Select(c => cells[header.IndexOf(c)]))).ToArray();
        }
    }
}
