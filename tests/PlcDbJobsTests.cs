using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Core.Server;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A runtime stand-in and an in-process server whose configuration has one SQLite database
    /// (DBID 1) in a temp directory.
    /// </summary>
    public sealed class PlcDbServerFixture : IAsyncLifetime
    {
        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }
        /// <summary>
        /// A new temp directory per fixture; the same path is the DBServer entry of the
        /// configuration and the file that Query opens, so the tests read exactly what the server
        /// wrote.
        /// </summary>
        public string DbFile { get; } = Path.Combine(TestPaths.NewTempDir(), "plc.db");

        /// <summary>
        /// The directory of DbFile is handed to ConfigXml together with the database element, and
        /// the global settings set MaxLogFileSize to 10.
        /// </summary>
        public async Task InitializeAsync() => (Runtime, Server) = await StartAsync(ConfigXml(Path.GetDirectoryName(DbFile),
            $@"<Database Type=""18"" Name=""SQLiteDB""><DBId>1</DBId><DBServer>{DbFile}</DBServer></Database>", globalConfig: @"<GCfg Name=""MaxLogFileSize"">10</GCfg>"));

        public Task DisposeAsync() => StopAsync(Server, Runtime);
    }

    /// <summary>
    /// The licensed PLC data jobs (write, read, parameterised commands) behind the licence check:
    /// the handlers are called with the bytes a controller sends.
    /// </summary>
    [Collection("Server")]
    public class PlcDbJobsTests : IClassFixture<PlcDbServerFixture>
    {
        private readonly PlcDbServerFixture _fx;
        private readonly InProcessServer _srv;

        /// <summary>
        /// The fixture is kept for its file path; the server is taken out once for the handler
        /// calls.
        /// </summary>
        public PlcDbJobsTests(PlcDbServerFixture fx) => (_fx, _srv) = (fx, fx.Server);

        /// <summary>
        /// Goes around the server and reads the SQLite file directly, so assertions do not depend
        /// on the code under test.
        /// </summary>
        private List<object[]> Query(string sql) => SqliteQuery(_fx.DbFile, sql);

        /// <summary>
        /// A unique name per call keeps the tests from seeing each other's rows in the shared file;
        /// the columns are the ID, Timestamp, Name, Value layout that the write jobs fill.
        /// </summary>
        private string StandardTable()
        {
            string name = UniqueName("t");
            Query($"CREATE TABLE \"{name}\" (ID INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp DATETIME, Name NVARCHAR(80), Value FLOAT)");
            return name;
        }

        /// <summary>
        /// Timestamp literal for seeded rows; FFFFFFF writes up to seven fraction digits and leaves
        /// out trailing zeros.
        /// </summary>
        private const string Ts = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        [Fact]
        public async Task Value_row_is_appended_with_the_symbol_type_read_from_the_controller()
        {
            string table = StandardTable();

            // Append mode adds a row on every write, so the same symbol written twice gives two
            // rows with the same Name.
            await _srv.WriteByVar(1, table, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            await _srv.WriteByVar(1, table, "MAIN.nCounter", BitConverter.GetBytes((short)43), APPEND);

            var rows = Query($"SELECT Name, Value FROM \"{table}\" ORDER BY ID");
            Assert.Equal(new[] { "MAIN.nCounter_db", "MAIN.nCounter_db" }, rows.Select(r => (string)r[0]));
            Assert.Equal(new[] { 42.0, 43.0 }, rows.Select(r => Convert.ToDouble(r[1])));
            // a negative SINT keeps its sign
            await _srv.WriteByVar(1, table, "MAIN.nSint", new byte[] { 0xFB }, APPEND);
            // ID DESC picks the newest row; the byte 0xFB is 251, which as a signed SINT is 251 -
            // 256 = -5.
            Assert.Equal(-5.0, Convert.ToDouble(Query($"SELECT Value FROM \"{table}\" ORDER BY ID DESC")[0][0]));
        }

        [Fact]
        public async Task Update_mode_inserts_the_row_of_a_new_name_and_then_updates_it()
        {
            string table = StandardTable();

            // The first UPDATE write inserts a row for the new name, the second changes its Value
            // to 2.5, and nDint inserts a second row.
            await _srv.WriteByVar(1, table, "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE);
            await _srv.WriteByVar(1, table, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);
            await _srv.WriteByVar(1, table, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE);

            var rows = Query($"SELECT Name, Value FROM \"{table}\" ORDER BY ID");
            Assert.Equal(new[] { ("MAIN.fValue_db", 2.5), ("MAIN.nDint_db", -7.0) }, rows.Select(r => ((string)r[0], Convert.ToDouble(r[1]))));
        }

        [Fact]
        public async Task Count_ring_buffer_keeps_the_newest_rows()
        {
            string table = StandardTable();

            // With parameter 2 the table holds at most two rows, so after writing 1, 2 and 3 the
            // row with 1 is gone.
            foreach (short v in new short[] { 1, 2, 3 })
                await _srv.WriteByVar(1, table, "MAIN.nCounter", BitConverter.GetBytes(v), RINGBUFFER_COUNT, 2);

            Assert.Equal(new[] { 2.0, 3.0 }, Query($"SELECT Value FROM \"{table}\" ORDER BY ID").Select(r => Convert.ToDouble(r[0])));
        }

        [Fact]
        public async Task Time_ring_buffer_deletes_rows_older_than_the_parameter()
        {
            string table = StandardTable();
            // Seeds one row two hours old and one thirty seconds old in local time; with parameter
            // 60 the old one must go and the recent one stay beside the new row.
            Query($"INSERT INTO \"{table}\" (Timestamp, Name, Value) VALUES ('{DateTime.Now.AddHours(-2).ToString(Ts)}', 'old', 1), ('{DateTime.Now.AddSeconds(-30).ToString(Ts)}', 'recent', 2)");

            await _srv.WriteByVar(1, table, "MAIN.nCounter", BitConverter.GetBytes((short)3), RINGBUFFER_TIME, 60);

            Assert.Equal(new[] { "recent", "MAIN.nCounter_db" }, Query($"SELECT Name FROM \"{table}\" ORDER BY ID").Select(r => (string)r[0]));
        }

        [Fact]
        public async Task Struct_array_rows_are_written_by_their_column_names()
        {
            string table = UniqueName("s");
            // ID fills itself; Num, Value and Name must match the field names of the written
            // records.
            Query($"CREATE TABLE \"{table}\" (ID INTEGER PRIMARY KEY AUTOINCREMENT, Num SMALLINT, Value FLOAT, Name NVARCHAR(20))");

            await _srv.WriteRecords(1, table, Record(1, 1.25, "first"), Record(2, 2.5, "second"));

            var rows = Query($"SELECT Num, Value, Name FROM \"{table}\" ORDER BY ID");
            // SQLite hands back INTEGER columns as long, hence 1L and 2L.
            Assert.Equal(new[] { (1L, 1.25, "first"), (2L, 2.5, "second") }, rows.Select(r => ((long)r[0], (double)r[1], (string)r[2])));
        }

        // Server reads the controller: DBID, NetID, port, connection type, timeout, ring-buffer parameter, table,
        // symbol, DB name, index group, index offset, size, data type, bit size, write mode
        [Theory]
        [InlineData((short)1, 0u, 0u, 0u, (short)0)]     // bySymbolName
        [InlineData((short)2, 0x4040u, 8u, 8u, (short)9)] // byIGroupIOffset as Double
        public async Task Server_reads_the_controller_value_itself(short connectionType, uint group, uint offset, uint size, short dataType)
        {
            string table = StandardTable();

            // Fields in the order of the comment above: an empty 24-byte NetID, port 851, timeout
            // 5000, ring-buffer parameter 0; both cases expect the same controller value 3.14159
            // under the DB name fValue.
            Status(await _srv.Call("PLCDBWriteBySymbolAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDITEMS,
                Bytes(1u, ("", 24), (ushort)851, connectionType, 5000u, 0u, (table, 256), ("MAIN.fValue", 256), ("fValue", 256), group, offset, size, dataType, (short)64, APPEND)));

            Assert.Equal(new object[] { "fValue", 3.14159 }, Query($"SELECT Name, Value FROM \"{table}\"").Single());
        }

        [Fact]
        public async Task Rows_of_a_name_are_read_into_the_controller_in_the_asked_order()
        {
            string table = StandardTable();
            // Two of the three rows share the name 'a'; the 'b' row must not be read.
            Query($"INSERT INTO \"{table}\" (Timestamp, Name, Value) VALUES ('2026-01-01 00:00:00', 'a', 1), ('2026-01-01 00:00:01', 'b', 2), ('2026-01-01 00:00:02', 'a', 3)");

            // ordered by Value, descending
            var rows = await _srv.ReadByName(1, table, "a", 2);

            // Only the 'a' rows come back, the one with Value 3 first.
            Assert.Equal(new[] { (3L, "a", 3.0), (1L, "a", 1.0) }, rows);
        }

        [Fact]
        public async Task Selected_columns_are_read_into_a_struct_array()
        {
            string table = StandardTable();
            Query($"INSERT INTO \"{table}\" (Timestamp, Name, Value) VALUES ('2026-01-01 00:00:00', 'a', 1.5), ('2026-01-01 00:00:01', 'b', 2.5)");

            // ordered by ID, descending
            var rows = await _srv.ReadValueAndName(1, table, "ID", 2);

            Assert.Equal(new[] { (2.5, "b"), (1.5, "a") }, rows);
        }

        [Fact]
        public async Task Parameterised_command_runs_once_per_value_row()
        {
            string table = UniqueName("c");
            Query($"CREATE TABLE \"{table}\" (C TEXT, A INTEGER, B FLOAT, D BLOB)");
            // the rows also carry d ARRAY[0..3] OF BYTE @37, size 48
            byte[] Row(int a, double b, string c, byte d) => Bytes(a, new byte[4], b, (c, 21), new byte[] { d, d, d, d }, new byte[7]);
            // Each row is 48 bytes: a DINT at 0, 4 padding bytes, b LREAL at 8, c as a 21-byte
            // string at 16, d four bytes at 37 (16 + 21), then 7 padding bytes (4 + 4 + 8 + 21 + 4
            // + 7 = 48); the extra parameter entry describes d with size 4.
            uint handle = await _srv.AddParameters(1, Bytes(Row(1, 1.5, "one", 1), Row(2, 2.5, "two", 2), Row(3, 3.5, "three", 3)), CmdParameters.Append(("d", 4u, (short)13)).ToArray());

            // placeholders in another order than the parameters
            Status(await _srv.Command(handle, $"INSERT INTO \"{table}\" (C, A, B, D) VALUES ({{c}}, {{a}}, {{b}}, {{d}})"));

            // The four equal bytes of d arrive as a blob, shown in hex as 01010101 for the first
            // row.
            Assert.Equal(new[] { ("one", 1L, 1.5, "01010101"), ("two", 2L, 2.5, "02020202"), ("three", 3L, 3.5, "03030303") },
                Query($"SELECT C, A, B, D FROM \"{table}\" ORDER BY A").Select(r => ((string)r[0], (long)r[1], (double)r[2], Convert.ToHexString((byte[])r[3]))));
        }

        [Fact]
        public async Task Bulk_insert_writes_all_value_rows_into_the_named_table()
        {
            string table = UniqueName("b");
            Query($"CREATE TABLE \"{table}\" (a INTEGER, b FLOAT, c TEXT)");
            uint handle = await _srv.AddParameters(1, Bytes(CmdRow(1, 1.5, "one"), CmdRow(2, 2.5, "two")), CmdParameters);

            // The table name follows the '#' of the bulk command; both value rows of the handle
            // end up as rows of that table.
            Status(await _srv.Command(handle, "SQLBULK<INSERT>#" + table));

            Assert.Equal(new[] { (1L, 1.5, "one"), (2L, 2.5, "two") }, Query($"SELECT a, b, c FROM \"{table}\" ORDER BY a").Select(r => ((long)r[0], (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Unknown_database_or_handle_bad_sql_and_short_requests_end_in_an_error_status()
        {
            string table = StandardTable();
            // A request passes only if the handler answers with Error status and a nonzero error
            // ID.
            async Task Error(Task<AdsReqResponse> request) => Assert.NotEqual(0, Status(await request, AdsStatusReqResponse.E_Status.Error).ErrorID.Value);

            // unknown DB id
            await Error(_srv.Call("PLCDbWriteAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR, Bytes(99u, await _srv.AddValue(new byte[2]), 0u, (ushort)851, APPEND, ("MAIN.nCounter", 256), ("n", 256), (table, 256))));
            // A read naming the unknown DBID 99 fails the same way as the write above it.
            await Error(_srv.Call("PLCDBReadAsync", ADSRDWRT_PLCDBREAD, PLCDBIndexOffset.ADDITEM, Bytes(("n", 256), (table, 256), 99u, (short)0, (short)0)));
            // unknown value handle and parameter list handle
            await Error(_srv.Call("PLCDbWriteStructAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDALLBYSTRUCT, Bytes(1u, 12345u, (table, 256), ("Value", 51))));
            // 12345 was never handed out as a parameter list handle.
            await Error(_srv.Command(12345u, "SELECT 1"));
            // bad SQL statement
            await Error(_srv.Command(await _srv.AddParameters(1, CmdRow(1, 1, "x"), CmdParameters), "INSERT INTO nosuchtable VALUES ({a})"));
            // too-short requests
            await Error(_srv.Call("PLCDbWriteAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR, new byte[12]));
            // 40 bytes are too few for the symbol write layout, whose name fields alone take 256
            // bytes each.
            await Error(_srv.Call("PLCDBWriteBySymbolAsync", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDITEMS, new byte[40]));
            // 100 bytes are likewise too few for the struct read request.
            await Error(_srv.Call("PLCDBReadStructAsync", ADSRDWRT_PLCDBREAD, PLCDBIndexOffset.ADDALLBYSTRUCT, new byte[100]));
            // a value buffer is only stored with room for its handle
            Assert.Equal(new byte[8], (await _srv.Call("PLCDBWriteAddValueList", ADSRDWRT_PLCDBWRITE, PLCDBIndexOffset.ADDITEM, new byte[2], 8)).GetBytes());

            // None of the failed writes, not even the one naming this table under DBID 99, may
            // have left a row.
            Assert.Empty(Query($"SELECT * FROM \"{table}\""));
        }
    }
}
