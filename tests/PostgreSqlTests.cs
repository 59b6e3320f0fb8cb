/*
 * Runs the server's licensed PostgreSQL jobs against a real PostgreSQL database described by the
 * TCDBSRV_PG settings. PostgreSqlServerFixture starts a runtime and an in-process server once for
 * the class, with two database entries. Each test calls the server's handlers with the bytes a
 * controller would send, then checks the outcome by querying the database directly through the
 * plug-in's own Npgsql driver. Tables and procedures a test creates get unique names and a queued
 * DROP statement, which Dispose runs after each test. The tests share the "Server" collection, so
 * they run one after another.
 */
using System.Data.Common;
using System.Reflection;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Core.Server;
using TF6420DBSrv.Errors;
using TwinCAT.Ads;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A runtime stand-in and an in-process server whose configuration has the PostgreSQL database
    /// of TCDBSRV_PG (DBID 1, PostgreSQL plug-in) and the same database with a wrong password (DBID 2).
    /// </summary>
    public sealed class PostgreSqlServerFixture : IAsyncLifetime
    {
        /// <summary>
        /// Static, so the fixture and the test class's static Query share one connection string
        /// without needing an instance; it is built once, when the type initialises.
        /// </summary>
        public static readonly DbConnectionStringBuilder Settings = Env("TCDBSRV_PG");

        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }

        public static string Setting(string key) => (string)Settings[key];

        /// <summary>
        /// Port goes through uint.Parse, so a non-numeric Port setting fails as soon as the fixture
        /// starts. Authentication is true, so the user name and password are sent.
        /// </summary>
        public static Database PgDatabase(uint id, string password) => new Database
        {
            ID = id, Name = "PostgreSQL" + id, DBType = E_DatabaseType.NpgSql_Postgres, ServerName = Setting("Host"), Port = uint.Parse(Setting("Port")),
            DatabaseName = Setting("Database"), UserID = Setting("Username"), Password = password, Authentication = true
        };

        /// <summary>
        /// Both entries share host, port, database and user. Only DBID 2 appends "-wrong" to the
        /// password, and the login-failure test relies on that difference.
        /// </summary>
        public async Task InitializeAsync() => (Runtime, Server) = await StartAsync(PgDatabase(1, Setting("Password")), PgDatabase(2, Setting("Password") + "-wrong"));

        /// <summary>
        /// The server is passed before the runtime, the reverse of the order in which they were
        /// started.
        /// </summary>
        public Task DisposeAsync() => StopAsync(Server, Runtime);
    }

    /// <summary>
    /// The licensed jobs behind the licence check on a PostgreSQL-type database (PostgreSQL plug-in, its
    /// asynchronous class): the handlers are called with the bytes a controller sends.
    /// </summary>
    [Collection("Server")]
    public class PostgreSqlTests : IClassFixture<PostgreSqlServerFixture>, IDisposable
    {
        private readonly PostgreSqlServerFixture _fx;
        private readonly InProcessServer _srv;
        /// <summary>
        /// Cleanup statements, kept in the order the objects were created.
        /// </summary>
        private readonly List<string> _drop = new List<string>();

        /// <summary>
        /// _srv is a shortcut to the fixture's single server, which every test in the class shares.
        /// </summary>
        public PostgreSqlTests(PostgreSqlServerFixture fx) => (_fx, _srv) = (fx, fx.Server);

        public void Dispose()
        {
            // Each queued statement uses IF EXISTS, so a reserved name that was never turned into
            // a table is dropped without error.
            foreach (string statement in _drop)
                Query(statement);
        }

        /// <summary>
        /// The connection type comes from the plug-in's folder, assembly and type name, so the
        /// checks use the same driver the server loads.
        /// </summary>
        private static readonly Type ConnectionType = DriverConnection("TF6420DBSrv.DBTypeExtension.PostgreSQL", "Npgsql.dll", "Npgsql.NpgsqlConnection");

        /// <summary>
        /// Runs SQL on the test database with the driver the plug-in ships; values as parameters @p0, @p1, ...
        /// </summary>
        private static List<object[]> Query(string sql, params object[] values) => SqlRequests.Query(ConnectionType, PostgreSqlServerFixture.Settings.ConnectionString, sql, "p", values);

        /// <summary>
        /// Creates a table (or with columns null only names one) with a unique name that is dropped after the test.
        /// </summary>
        private string Table(string columns)
        {
            string name = UniqueName("t");
            // With null, the name is only reserved and queued for dropping, and the server is left
            // to create the table, as the CreateTable test needs.
            if (columns != null)
                Query($"CREATE TABLE \"{name}\" ({columns})");
            // The name is quoted everywhere because PostgreSQL folds unquoted identifiers to lower
            // case, which would break the mixed-case names.
            _drop.Add($"DROP TABLE IF EXISTS \"{name}\"");
            return name;
        }

        /// <summary>
        /// The BIGSERIAL ID numbers rows in insertion order; NameValues and the ID-ordered read
        /// depend on that.
        /// </summary>
        private string StandardTable() => Table("\"ID\" BIGSERIAL PRIMARY KEY, \"Timestamp\" TIMESTAMP, \"Name\" VARCHAR(80), \"Value\" DOUBLE PRECISION");

        [Fact]
        public async Task Connection_of_the_asynchronous_class_runs_commands_and_its_rows_are_read_into_the_controller()
        {
            string table = Table("\"ID\" INT PRIMARY KEY, \"Name\" VARCHAR(20), \"Value\" DOUBLE PRECISION");
            uint handle = await _srv.Open(1);

            // The NODATARETURN group runs a command that returns no result set.
            Status(await _srv.Cmd(handle, $"INSERT INTO \"{table}\" VALUES (1, 'one', 1.5), (2, 'two', 2.5)", ADSRDWRT_SQLDBCMDNODATARETURN));
            // record with byte alignment 1: ID DINT, Name STRING(20), Value LREAL
            byte[] rows = await _srv.FetchRows(await _srv.Cmd(handle, $"SELECT \"ID\", \"Name\", \"Value\" FROM \"{table}\" ORDER BY 1"), 2, 2 * 33, 1);
            // a value of a type the controller has none for, such as a uuid, does not stop the
            // row from being read; its schema length is 0 here
            byte[] uuidRow = await _srv.FetchRows(await _srv.Cmd(handle, "SELECT 7, 'a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11'::uuid"), 1, 4, 1);
            // The connector type is read before Close, because Close removes it and the lookup
            // then returns null, as the last assertion checks.
            string connector = _srv.Server.DBConnList.GetAsyncDbConnector(handle).GetType().Name;
            Status(await _srv.Close(handle));

            // One record is 4 (DINT) + 21 (STRING(20) with terminator) + 8 (LREAL) = 33 bytes at
            // alignment 1. Row two therefore starts at offset 33, with Name at o+4 and Value at
            // o+25.
            Assert.Equal(new[] { (1, "one", 1.5), (2, "two", 2.5) }, new[] { 0, 33 }.Select(o => (BitConverter.ToInt32(rows, o), PlcData.ReadString(rows, o + 4, 21), BitConverter.ToDouble(rows, o + 25))));
            // The uuid row is 4 bytes long, only the DINT, because the uuid column contributes no
            // bytes.
            Assert.Equal(7, BitConverter.ToInt32(uuidRow));
            Assert.Equal("AsyncDBConnector", connector);
            Assert.Null(_srv.Server.DBConnList.GetAsyncDbConnector(handle));
        }

        /// <summary>
        /// Ordering by ID returns the rows in the order they were inserted.
        /// </summary>
        private static List<(string, double)> NameValues(string table)
            => Query($"SELECT \"Name\", \"Value\" FROM \"{table}\" ORDER BY \"ID\"").Select(r => ((string)r[0], (double)r[1])).ToList();

        [Fact]
        public async Task Controller_values_are_written_in_append_update_and_ring_buffer_modes()
        {
            string append = StandardTable(), update = StandardTable(), count = StandardTable(), time = StandardTable();
            // One timestamp is two hours old and one thirty seconds old, so a 60-second time ring
            // buffer should delete "old" and keep "recent".
            Query($"INSERT INTO \"{time}\" (\"Timestamp\", \"Name\", \"Value\") VALUES (@p0, 'old', 1), (@p1, 'recent', 2)", DateTime.Now.AddHours(-2), DateTime.Now.AddSeconds(-30));

            // APPEND adds a row per write; the symbol-based write is expected as a second row
            // ("fValue", 3.14159).
            await _srv.WriteByVar(1, append, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            await _srv.WriteFValueBySymbol(1, append);
            // UPDATE replaces the row of the same name: fValue is written as 1.5, then 2.5,
            // leaving one row with 2.5. nDint, a different name, adds its own row.
            await _srv.WriteByVar(1, update, "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE);
            await _srv.WriteByVar(1, update, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);
            await _srv.WriteByVar(1, update, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE);
            // The ring buffer size is 2, so after the writes 1, 2 and 3, only the last two values,
            // 2.0 and 3.0, should remain.
            foreach (short v in new short[] { 1, 2, 3 })
                await _srv.WriteByVar(1, count, "MAIN.nCounter", BitConverter.GetBytes(v), RINGBUFFER_COUNT, 2);
            await _srv.WriteByVar(1, time, "MAIN.nCounter", BitConverter.GetBytes((short)3), RINGBUFFER_TIME, 60);

            Assert.Equal(new[] { ("MAIN.nCounter_db", 42.0), ("fValue", 3.14159) }, NameValues(append));
            Assert.Equal(new[] { ("MAIN.fValue_db", 2.5), ("MAIN.nDint_db", -7.0) }, NameValues(update));
            Assert.Equal(new[] { 2.0, 3.0 }, NameValues(count).Select(r => r.Item2));
            Assert.Equal(new[] { "recent", "MAIN.nCounter_db" }, NameValues(time).Select(r => r.Item1));
        }

        [Fact]
        public async Task Struct_array_rows_are_written_by_their_column_names()
        {
            // SMALLINT comes back from the driver as a short, hence the Convert.ToInt32 when the
            // rows are read.
            string table = Table("\"ID\" SERIAL PRIMARY KEY, \"Num\" SMALLINT, \"Value\" DOUBLE PRECISION, \"Name\" VARCHAR(20)");

            await _srv.WriteRecords(1, table, Record(1, 1.25, "first"), Record(2, 2.5, "second"));

            Assert.Equal(new[] { (1, 1.25, "first"), (2, 2.5, "second") }, Query($"SELECT \"Num\", \"Value\", \"Name\" FROM \"{table}\" ORDER BY \"ID\"").Select(r => (Convert.ToInt32(r[0]), (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Rows_of_a_name_and_selected_columns_are_read_into_the_controller()
        {
            string table = StandardTable();
            Query($"INSERT INTO \"{table}\" (\"Timestamp\", \"Name\", \"Value\") VALUES ('2026-01-01 00:00:00', 'a', 1), ('2026-01-01 00:00:01', 'b', 2), ('2026-01-01 00:00:02', 'a', 3)");

            // Name "a" with count 2 is expected newest first: ID 3 (value 3), then ID 1 (value 1).
            // The ID of "b" is skipped.
            Assert.Equal(new[] { (3L, "a", 3.0), (1L, "a", 1.0) }, await _srv.ReadByName(1, table, "a", 2));
            // Three rows ordered by the ID column are expected in descending order: 3, 2, 1.
            Assert.Equal(new[] { (3.0, "a"), (2.0, "b"), (1.0, "a") }, await _srv.ReadValueAndName(1, table, "ID", 3));
        }

        [Fact]
        public async Task Parameterised_command_runs_per_value_row_and_bulk_insert_loads_all_rows()
        {
            // The bulk table's unquoted column names a, b and c are folded to lower case by
            // PostgreSQL.
            string command = Table("\"A\" INT, \"B\" DOUBLE PRECISION, \"C\" VARCHAR(20)"), bulk = Table("a INT, b DOUBLE PRECISION, c VARCHAR(20)");
            // There are two value rows, so the parameterised command is expected to run twice,
            // inserting one row each time.
            byte[] rows = Bytes(CmdRow(1, 1.5, "one"), CmdRow(2, 2.5, "two"));

            // placeholders in another order than the parameters, a quoted one among them
            Status(await _srv.Command(await _srv.AddParameters(1, rows, CmdParameters), $"INSERT INTO \"{command}\" (\"C\", \"A\", \"B\") VALUES ('{{c}}', {{a}}, {{b}})"));
            // "SQLBULK<INSERT>#" followed by the table name asks for a bulk load of every value
            // row into that table.
            Status(await _srv.Command(await _srv.AddParameters(1, rows, CmdParameters), "SQLBULK<INSERT>#" + bulk));

            Assert.Equal(new[] { (1, 1.5, "one"), (2, 2.5, "two") }, Query($"SELECT \"A\", \"B\", \"C\" FROM \"{command}\" ORDER BY 1").Select(r => ((int)r[0], (double)r[1], (string)r[2])));
            Assert.Equal(new[] { (1, 1.5, "one"), (2, 2.5, "two") }, Query($"SELECT a, b, c FROM \"{bulk}\" ORDER BY 1").Select(r => ((int)r[0], (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Table_and_database_are_created_as_the_controller_describes_them()
        {
            // The database name is not queued in _drop, so the test drops the database itself.
            string table = Table(null), database = UniqueName("tcdbsrv_");

            Status(await _srv.CreateTable(1, table, StandardColumns));
            // version, type NpgSql_Postgres, server, database, port, user, password, authentication
            AdsReqResponse created = await _srv.Call("CreateAsyncDb", ADSRDWRT_PLCDBCREATEDATABASE, 0, Bytes((short)1, (short)E_DatabaseType.NpgSql_Postgres, (PostgreSqlServerFixture.Setting("Host"), 256), (database, 256),
                uint.Parse(PostgreSqlServerFixture.Setting("Port")), (PostgreSqlServerFixture.Setting("Username"), 256), (PostgreSqlServerFixture.Setting("Password"), 256), true));
            // Existence is checked and the database dropped before any assertion runs, so a
            // failing status still leaves no database behind.
            bool exists = Query("SELECT 1 FROM pg_database WHERE datname = @p0", database).Count == 1;
            if (exists)
                Query($"DROP DATABASE \"{database}\"");

            Status(created);
            Assert.True(exists);
            // IDENTITY becomes a bigserial column, whose default is its sequence
            Assert.Equal(new[] { "ID bigint True", "Timestamp timestamp without time zone False", "Name character varying80 False", "Value double precision False" },
                Query("SELECT column_name, data_type, character_maximum_length, coalesce(column_default LIKE 'nextval%', false) FROM information_schema.columns WHERE table_name = @p0 ORDER BY ordinal_position", table)
                    .Select(r => $"{r[0]} {r[1]}{(r[2] is DBNull ? "" : r[2])} {r[3]}"));
        }

        /// <summary>
        /// A procedure of the parameters and body, by default with an input, an input/output and an
        /// output parameter; CALL returns the output values as its row.
        /// </summary>
        private string Procedure(string parameters = "IN a INT, INOUT b DOUBLE PRECISION, OUT c VARCHAR", string body = "b := b * a; c := 'n' || a;")
        {
            string name = UniqueName("p");
            // Dollar quoting lets the body contain single-quoted literals such as 'n'.
            Query($"CREATE PROCEDURE \"{name}\" ({parameters}) LANGUAGE plpgsql AS $$ BEGIN {body} END $$");
            // No argument list is given, which PostgreSQL accepts while the procedure name is not
            // overloaded.
            _drop.Add($"DROP PROCEDURE IF EXISTS \"{name}\"");
            return name;
        }

        [Fact]
        public async Task Table_and_stored_procedure_schemas_are_read_into_the_controller()
        {
            // Name reports 81 bytes: VARCHAR(80) plus the string terminator.
            Assert.Equal(new[] { "ID Int64 8", "Timestamp DateTime 4", "Name String 81", "Value Double 8" }, await _srv.TableSchema(1, StandardTable()));
            // Only b (INOUT) and c (OUT) appear; the IN parameter a returns no value.
            Assert.Equal(new[] { "b Double 8", "c String 256" }, await _srv.SpSchema(1, Procedure(), SpAbc));
        }

        // parameter values a DINT @0, b LREAL, c STRING(20) at alignment 8; ADSRDWRT_SQLDBSP with the
        // row CALL returns (b, c), ADSRDWRT_SQLDBSPNODATARETURN without rows
        [Theory]
        [InlineData(ADSRDWRT_SQLDBSP)]
        [InlineData(ADSRDWRT_SQLDBSPNODATARETURN)]
        public async Task Stored_procedure_runs_with_input_and_output_parameters_and_its_values_are_read(uint group)
        {
            string procedure = Procedure();
            uint connection = await _srv.Open(1);
            uint sp = await _srv.SpConfig(procedure, connection, SpAbc);
            // At alignment 8, a sits at 0 (4 bytes), b at 8, and c as STRING(20) at 16, so 16 + 21
            // = 37 bytes, padded to 40.
            byte[] data = new byte[40];
            BitConverter.GetBytes(3).CopyTo(data, 0);
            BitConverter.GetBytes(1.5).CopyTo(data, 8);

            AdsReqResponse r = await _srv.Call("SqlStoredProceduresAsync", group, sp, data, 18);
            // The CALL row is b as an LREAL followed by c in a 256-byte string, matching the
            // schema lengths read above.
            byte[] rows = group == ADSRDWRT_SQLDBSPNODATARETURN ? null : await _srv.FetchRows(r, 1, 8 + 256);
            // thread key, byte alignment
            byte[] values = (await _srv.Call("SQLSPGetValuesAsync", ADSRDWRT_SQLDBSPRETURNVALUES, 0, Bytes(U32(r, 4), (byte)8), 40)).GetBytes();
            // The procedure is released before its connection is closed.
            await _srv.SpRelease(sp);
            Status(await _srv.Close(connection));

            // The NODATARETURN group returns no rows, so only its status is checked.
            if (rows == null)
                Status(r);
            else
                Assert.Equal((4.5, "n3"), (BitConverter.ToDouble(rows, 0), PlcData.ReadString(rows, 8, 256)));
            // With a = 3 and b = 1.5, the body gives b = 4.5 and c = 'n' || 3 = "n3", while a
            // comes back unchanged as 3.
            Assert.Equal((3, 4.5, "n3"), (BitConverter.ToInt32(values, 0), BitConverter.ToDouble(values, 8), PlcData.ReadString(values, 16, 21)));
        }

        /// <summary>
        /// One parameter of the older (TC2) stored-procedure request: value[256], name[60], size,
        /// column type, direction.
        /// </summary>
        private static byte[] Tc2Parameter(byte[] value, string name, uint size, short type, short direction)
            => Bytes(value.Concat(new byte[256 - value.Length]).ToArray(), (name, 60), size, type, direction);

        [Fact]
        public void Stored_procedure_runs_through_the_older_interface_and_its_output_values_are_read()
        {
            // The input a is sent as a one-byte TinyInt of 3, so c = 'x' || 3 = "x3" and b = 1.5 *
            // 3 = 4.5.
            string procedure = Procedure("IN a INT, INOUT b DOUBLE PRECISION, IN s VARCHAR, OUT c VARCHAR", "b := b * a; c := s || a;");
            // DBID, parameter count, name, parameters
            byte[] request = Bytes(1u, 4u, (procedure, 256), Tc2Parameter(new byte[] { 3 }, "a", 1, TinyInt, Input), Tc2Parameter(BitConverter.GetBytes(1.5), "b", 8, Float, InputOutput),
                Tc2Parameter(PlcData.String("x", 21), "s", 21, NText, Input), Tc2Parameter(new byte[0], "c", 21, NVarChar, Output));
            // Both handlers are non-public, so they are found by reflection; the ! tells the
            // compiler the lookups are not null.
            MethodInfo run = typeof(TcDbServer).GetMethod("Tc2StoredProcedures", BindingFlags.Instance | BindingFlags.NonPublic)!;
            MethodInfo read = typeof(TcDbServer).GetMethod("Tc2ReadStoredProcedureReturnValues", BindingFlags.Instance | BindingFlags.NonPublic)!;

            // Key 77 links this run to the later value reads, and the reply echoes it after the
            // error code.
            byte[] reply = (byte[])run.Invoke(_srv.Server, new object[] { request, 77u, new AmsAddress(AmsNetId.Local, 851) });
            // Each call is expected to return the next output value by key: b first (8 bytes),
            // then c (21 bytes).
            byte[] ReadValue(int length) => (byte[])read.Invoke(_srv.Server, new object[] { 77u, length, null });

            // error code, key
            Assert.Equal((0u, 77u), (BitConverter.ToUInt32(reply, 0), BitConverter.ToUInt32(reply, 4)));
            Assert.Equal(4.5, BitConverter.ToDouble(ReadValue(8)));
            Assert.Equal("x3", PlcData.ReadString(ReadValue(21), 0, 21));
        }

        [Fact]
        public async Task Stored_procedure_returns_the_rows_of_its_cursor_parameter()
        {
            // The cursor is opened over generate_series(1, a), so a = 3 yields the BIGINT rows 1,
            // 2 and 3.
            string procedure = Procedure("IN a INT, INOUT cur REFCURSOR", "OPEN cur FOR SELECT g::BIGINT FROM generate_series(1, a) g;");
            uint connection = await _srv.Open(1);
            // the cursor parameter (direction 4, type 19 RefCursor) takes no value; the server names the cursor and fetches it
            uint sp = await _srv.SpConfig(procedure, connection, SpParameters((Input, Integer, 4, "a"), (4, 19, 81, "cur")));

            // The only value sent is a, as a 4-byte 3. Three BIGINT rows of 8 bytes each make the
            // 24 bytes fetched.
            byte[] rows = await _srv.FetchRows(await _srv.Call("SqlStoredProceduresAsync", ADSRDWRT_SQLDBSP, sp, BitConverter.GetBytes(3), 18), 3, 24);
            await _srv.SpRelease(sp);
            Status(await _srv.Close(connection));

            Assert.Equal(new long[] { 1, 2, 3 }, new[] { 0, 8, 16 }.Select(o => BitConverter.ToInt64(rows, o)));
        }

        [Fact]
        public async Task Query_notification_sends_the_rows_in_samples_and_its_status_to_the_subscriber()
        {
            // The port is disposed when the test ends, which closes its TCP connection and ends
            // its receive loop.
            using var port = new AmsTestPort(_fx.Runtime);
            // The reply is expected to be Running, and the notification connection handle is read
            // from offset 10.
            uint handle = U32(Status(await _srv.Call("SqlSelectNotificationConnectAsync", ADSRDWRT_SELECTNotification, 0, Bytes(1u), 14), AdsStatusReqResponse.E_Status.Running), 10);
            // Both notifications use the same connection handle and a data length of 8. Their
            // returned handles tell the samples apart.
            var (e1, hRows) = port.AddDeviceNotification(ADSNOTIFI_SELECTNotification, handle, 8, 0);
            var (e2, hStatus) = port.AddDeviceNotification(ADSNOTIFI_SELECTNotificationStatus, handle, 8, 0);
            Assert.Equal((AdsErrorCode.NoError, AdsErrorCode.NoError), (e1, e2));

            // connection handle, rows per sample, cycle time in ms, query
            Status(await _srv.Call("SqlSelectNotificationStartAsync", ADSRDWRT_SELECTNotification, 1, Bytes(handle, 2u, 10u, "SELECT generate_series(1, 3)::BIGINT")), AdsStatusReqResponse.E_Status.Running);

            // Three rows at two per sample make two row samples (two rows, then one), plus three
            // status samples, five in all.
            var samples = Enumerable.Range(0, 5).Select(_ => Next(port)).ToList();
            // rows: the header of a stored result (handle, count), read as a controller reads results
            var rows = samples.Where(s => s.Handle == hRows).ToDictionary(s => BitConverter.ToUInt32(s.Data, 4), s => BitConverter.ToUInt32(s.Data, 0));
            // The row samples are keyed by their row count: rows[2] holds the first two rows (16
            // bytes) and rows[1] holds the last row (8 bytes).
            byte[] firstRows = (await _srv.Read(rows[2], 0, 2, 16, true)).GetBytes();
            byte[] lastRow = (await _srv.Read(rows[1], 0, 1, 8, true)).GetBytes();
            // status: sample count, running, cancel, done, error
            var status = samples.Where(s => s.Handle == hStatus).Select(s => s.Data).ToList();
            // The query is stopped before the notifications are deleted, so no further samples
            // arrive for handles that are being removed.
            Status(await _srv.Call("SqlSelectNotificationStopAsync", ADSRDWRT_SELECTNotification, 2, Bytes(handle)));
            port.DeleteDeviceNotification(hRows);
            port.DeleteDeviceNotification(hStatus);

            Assert.Equal(new long[] { 1, 2, 3 }, new[] { BitConverter.ToInt64(firstRows, 0), BitConverter.ToInt64(firstRows, 8), BitConverter.ToInt64(lastRow, 0) });
            Assert.Equal(3, status.Count);
            // The final status is a sample count of 3 as a little-endian 4-byte value, then
            // running 0, cancel 0, done 1 and error 0.
            Assert.Contains(status, d => d.SequenceEqual(new byte[] { 3, 0, 0, 0, 0, 0, 1, 0 }));
        }

        [Fact]
        public async Task Wrong_password_and_unknown_objects_reach_the_controller_as_database_errors()
        {
            // DBID 2 carries the wrong password, so the open is expected to end in Error.
            var login = Status(await _srv.Call("SQLDBConOpenAsync", ADSRDWRT_SQLDBCONOPEN, 0, Bytes(2u), 14), AdsStatusReqResponse.E_Status.Error);
            uint handle = await _srv.Open(1);
            // The unknown table makes the command fail on a connection that was opened
            // successfully.
            var table = Status(await _srv.Cmd(handle, "SELECT * FROM no_such_table"), AdsStatusReqResponse.E_Status.Error);
            Status(await _srv.Close(handle));

            // SQLSTATE 28P01 (password authentication failed) and 42P01 (undefined table) by their classes 28 and 42
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 50).Value, login.ErrorID.Value);
            Assert.Contains("password authentication failed", login.ErrorMsg);
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 59).Value, table.ErrorID.Value);
        }
    }
}
