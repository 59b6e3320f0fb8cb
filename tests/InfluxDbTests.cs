/*
 * Runs controller jobs against an InfluxDB 1.x server and checks the results with InfluxQL through
 * its /query and /write endpoints. InitializeAsync creates a uniquely named database before
 * starting the server with two entries. Database 1 uses the configured host and port. Database 2
 * uses the same host on a free TCP port where nothing listens. DisposeAsync drops the database
 * after the base class has been disposed. QueryAsync returns the raw JSON answer, from which
 * Values takes the rows of the first series for comparison.
 */
using System.Text.Json;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// Jobs on an InfluxDB 1.x database (plug-in type 23) through the server's licensed handlers,
    /// on a database of its own per test that is dropped afterwards. The server is found through
    /// TCDBSRV_INFLUX.
    /// </summary>
    [Collection("Server")]
    public class InfluxDbTests : ConnectedServerTests
    {
        /// <summary>
        /// The variable holds a full URL. Its host and port go into the database entries, and the
        /// relative paths query and write resolve against it.
        /// </summary>
        private static readonly Uri Influx = new Uri(EnvValue("TCDBSRV_INFLUX"));
        private static readonly HttpClient Http = new HttpClient { BaseAddress = Influx };

        /// <summary>
        /// The Guid in N format is plain hex, so the name needs no escaping beyond the double
        /// quotes used in the statements.
        /// </summary>
        private readonly string _db = "tcdbsrv_" + Guid.NewGuid().ToString("N");

        public override async Task InitializeAsync()
        {
            // Created before StartAsync, so database 1 names a database that already exists when
            // the server starts.
            await QueryAsync($"CREATE DATABASE \"{_db}\"");
            await StartAsync($@"<Database Type=""23"" Name=""Influx""><DBId>1</DBId><DBServer>{Influx.Host}</DBServer><DBDatabase>{_db}</DBDatabase><DBPort>{Influx.Port}</DBPort></Database>"
                + $@"<Database Type=""23"" Name=""Closed""><DBId>2</DBId><DBServer>{Influx.Host}</DBServer><DBDatabase>{_db}</DBDatabase><DBPort>{ServerPaths.FreeTcpPort()}</DBPort></Database>");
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

            Status(await Server.Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, request, 64), Done);

            // The expected rows give time first, then bOn, nCount, site and value, which is the
            // column order of the answer.
            Assert.Equal("[[\"2024-01-02T03:04:05Z\",true,7,\"hall1\",1.5],[\"2024-01-02T03:04:06Z\",false,8,\"hall2\",2.5]]",
                Values(await QueryAsync("SELECT * FROM plcdata", _db)));

            // a symbol named time gives the point its time, a FILETIME like the sample's
            byte[] timed = Symbol("stTimed", "ST_Timed", 0, 16, null, Symbol("time", "ULINT", 0, 8, null), Symbol("fValue", "LREAL", 8, 8, null));
            // The sample is the timestamp, the image length 16, then the image: the time member,
            // four seconds later than the sample timestamp, and fValue 4.5.
            byte[] sample = Bytes(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToFileTimeUtc(), 16, new DateTime(2024, 1, 2, 3, 4, 9, DateTimeKind.Utc).ToFileTimeUtc(), 4.5);
            Status(await Server.Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, Bytes((short)2, ("timed", 256), timed.Length, timed, sample), 64), Done);
            // The point takes the time member's value rather than the sample timestamp, and time
            // is not stored again as a field.
            Assert.Equal("[[\"2024-01-02T03:04:09Z\",4.5]]", Values(await QueryAsync("SELECT * FROM timed", _db)));
        }

        [Fact]
        public async Task Query_result_is_read_as_data_and_its_schema_in_blocks()
        {
            // Tag loc, float field v and integer field n (the i suffix), at 1 s and 2 s after the
            // epoch.
            await WriteAsync("m,loc=a v=1.5,n=3i 1000000000\nm,loc=b v=2.5,n=4i 2000000000");

            byte[] reply = Status(await Server.Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, Query("SELECT time, v, n FROM m"), 64), DoneWithData).GetBytes();
            // The reply carries the result handle at DataAt and the record count after it.
            uint handle = BitConverter.ToUInt32(reply, DataAt);
            Assert.Equal(2u, BitConverter.ToUInt32(reply, DataAt + 4));

            // handle, start index 1, one record, reserved, symbol: net id, name, port; byte alignment 8, delete data, validate
            byte[] read = Bytes(handle, 1, 1, 0, ("", 24), ("", 256), (ushort)0, (byte)8, false, false);
            // Start index 1 selects the second point: time as a FILETIME, v as an LREAL and n as a
            // LINT, 24 bytes in all with alignment 8.
            byte[] data = Status(await Server.Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, 0, read, DataAt + 24), DoneWithData).GetBytes();
            // 2 000 000 000 ns is 2 s after the epoch, and the second point has v 2.5 and n 4.
            Assert.Equal((new DateTime(1970, 1, 1, 0, 0, 2), 2.5, 4L), (DateTime.FromFileTimeUtc(BitConverter.ToInt64(data, DataAt)), BitConverter.ToDouble(data, DataAt + 8), BitConverter.ToInt64(data, DataAt + 16)));

            // skip, top, handle, validate, symbol: net id, name, port
            var header = await Server.Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, 1, Bytes(0, 0, handle, false, ("", 24), ("", 256), (ushort)0), DataAt + 16);
            Assert.Equal(4, BitConverter.ToInt32(header.GetBytes(), DataAt + 4));               // time, v, n and the tag loc
            Assert.Equal(4 + 4 * 159, BitConverter.ToInt32(header.GetBytes(), DataAt + 8));     // four blocks of 200 bytes
            byte[] blob = await BlobAsync(header);
            Assert.Equal(4, BitConverter.ToInt32(blob));
            // Each entry reads name:type:length. The tag loc is typed tag with a length of 32.
            Assert.Equal(new[] { "time:Int64:8", "v:Double:8", "n:Int64:8", "loc:tag:32" }, Schema(blob.Skip(4).ToArray(), 4));
        }

        [Fact]
        public async Task Insert_command_is_written_as_line_protocol()
        {
            // The text after INSERT is sent as line protocol.
            Status(await Server.Call("SqlCmdAsync", ADSRDWRT_SQLDBCMDNODATARETURN, Connection, Bytes("INSERT m,loc=a v=1.5 1000000000"), 18), Done);

            Assert.Equal("[[\"1970-01-01T00:00:01Z\",\"a\",1.5]]", Values(await QueryAsync("SELECT loc, v FROM m", _db)));
        }

        [Fact]
        public async Task InfluxQL_error_reaches_the_controller_as_error_state()
        {
            // SELEC is not InfluxQL, so the server's parse error must come back in the
            // controller's error reply.
            AssertDatabaseError(await Server.Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, Query("SELEC v FROM m"), 64), "error parsing query");
        }

        [Fact]
        public async Task Connection_to_a_closed_port_fails_and_reads_as_broken()
        {
            var server = Server.Server;
            // CreateAsyncDbConnector is non-public, so it is called through reflection to get a
            // connector for the entry at DatabaseList[2].
            var connector = (TF6420DBSrv.DatabaseTypes.AsyncDBConnector)typeof(TF6420DBSrv.Core.Server.TcDbServer).GetMethod("CreateAsyncDbConnector", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(server, new object[] { server.ConfigurationData.DatabaseList[2] });

            // Opening against the closed port must throw, and the failed attempt must leave the
            // state Broken.
            await Assert.ThrowsAnyAsync<Exception>(() => connector.ConnOpenAsync());
            Assert.Equal(System.Data.ConnectionState.Broken, connector.State);
        }

        [Fact]
        public async Task Database_is_created_from_its_description()
        {
            string created = _db + "_new";
            // version, InfluxDb, server, database, port; no user, password, certificate; no authentication
            byte[] request = Bytes((short)1, (short)23, (Influx.Host, 256), (created, 256), (uint)Influx.Port, new byte[4 * 256 + 2]);
            // The finally drops the new database even when the job or an assertion fails. Its name
            // differs from _db, so DisposeAsync would not remove it.
            try
            {
                Status(await Server.Call("CreateAsyncDb", ADSRDWRT_PLCDBCREATEDATABASE, 0, request), Done);

                // SHOW DATABASES lists each name as a one-element array among its values.
                Assert.Contains($"[\"{created}\"]", await QueryAsync("SHOW DATABASES"));
            }
            finally
            {
                await QueryAsync($"DROP DATABASE \"{created}\"");
            }
        }

        /// <summary>
        /// Mode 1 (append) is not among these cases.
        /// </summary>
        [Theory]
        [InlineData(0, 0u, "old,recent,counter")]           // update: the older point named counter goes
        [InlineData(2, 600u, "recent,counter,counter")]     // ring buffer by time: points older than 600 s go
        [InlineData(3, 2u, "counter,counter")]              // ring buffer by count: the two newest points stay
        public async Task Controller_value_is_written_as_a_point_in_its_write_mode(short writeMode, uint ringBufferParameter, string names)
        {
            await WriteAsync(TblPoints());

            await WriteCounterAsync(writeMode, ringBufferParameter);

            // Each row is [time, Name, Value], so index 1 holds the name and index 2 the value.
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

        /// <summary>
        /// db defaults to empty for server-level statements such as CREATE DATABASE. The status is
        /// not checked, so an error comes back as JSON for the caller to inspect.
        /// </summary>
        private static async Task<string> QueryAsync(string q, string db = "")
        {
            var response = await Http.PostAsync("query", new FormUrlEncodedContent(new Dictionary<string, string> { ["q"] = q, ["db"] = db }));
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Line protocol timestamps are read as nanoseconds because no precision is given. A failed
        /// write throws.
        /// </summary>
        private async Task WriteAsync(string lines)
        {
            (await Http.PostAsync($"write?db={_db}", new StringContent(lines))).EnsureSuccessStatusCode();
        }
    }
}
