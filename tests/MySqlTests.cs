using System.Data.Common;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Errors;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A runtime stand-in and an in-process server whose configuration has the MySQL/MariaDB
    /// database of TCDBSRV_MYSQL (DBID 1) and the same database with a wrong password (DBID 2).
    /// </summary>
    public sealed class MySqlServerFixture : IAsyncLifetime
    {
        /// <summary>
        /// Shared by the fixture and the tests: the Server, Port, Database, User and Password keys
        /// configure the server, and its whole connection string is also what Query connects with.
        /// </summary>
        public static readonly DbConnectionStringBuilder Settings = Env("TCDBSRV_MYSQL");

        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }

        public static string Setting(string key) => (string)Settings[key];

        /// <summary>
        /// Port goes through uint.Parse, so a non-numeric Port setting throws while the fixture
        /// initialises, before any test runs.
        /// </summary>
        private static Database MySqlDatabase(uint id, string password) => new Database
        {
            ID = id, Name = "MySQL" + id, DBType = E_DatabaseType.NET_MySQL, ServerName = Setting("Server"), Port = uint.Parse(Setting("Port")),
            DatabaseName = Setting("Database"), UserID = Setting("User"), Password = password, Authentication = true
        };

        /// <summary>
        /// DBID 2 reuses every setting of DBID 1 and only appends "-wrong" to the password, so its
        /// logins are refused by the same server.
        /// </summary>
        public async Task InitializeAsync() => (Runtime, Server) = await StartAsync(MySqlDatabase(1, Setting("Password")), MySqlDatabase(2, Setting("Password") + "-wrong"));

        public Task DisposeAsync() => StopAsync(Server, Runtime);
    }

    /// <summary>
    /// The licensed jobs behind the licence check on a MySQL-type database (MySql plug-in): the
    /// handlers are called with the bytes a controller sends.
    /// </summary>
    [Collection("Server")]
    public class MySqlTests : IClassFixture<MySqlServerFixture>, IDisposable
    {
        private readonly InProcessServer _srv;
        /// <summary>
        /// Statements are collected in the order objects are created and run by Dispose.
        /// </summary>
        private readonly List<string> _drop = new List<string>();

        public MySqlTests(MySqlServerFixture fx) => _srv = fx.Server;

        /// <summary>
        /// xUnit builds a new instance per test, so this runs after each test and drops its objects
        /// even when an assertion failed.
        /// </summary>
        public void Dispose()
        {
            foreach (string statement in _drop)
                Query(statement);
        }

        /// <summary>
        /// Loads the connection type from the MySql plug-in's MySqlConnector.dll, so the test
        /// checks read data with the same driver the server uses.
        /// </summary>
        private static readonly Type ConnectionType = DriverConnection("TF6420DBSrv.DBTypeExtension.MySql", "MySqlConnector.dll", "MySqlConnector.MySqlConnection");

        /// <summary>
        /// Runs SQL on the test database with the driver the plug-in ships; values as parameters @p0, @p1, ...
        /// </summary>
        private static List<object[]> Query(string sql, params object[] values) => SqlRequests.Query(ConnectionType, MySqlServerFixture.Settings.ConnectionString, sql, "@p", values);

        /// <summary>
        /// Creates a table with a unique name that is dropped after the test.
        /// </summary>
        private string Table(string columns)
        {
            string name = UniqueName("t");
            // A null column list creates nothing but still registers the drop; this is used when
            // the server itself is to create the table.
            if (columns != null)
                Query($"CREATE TABLE `{name}` ({columns})");
            // Registered only after CREATE succeeds, so a failed creation leaves no drop; IF
            // EXISTS keeps the drop harmless if the table is already gone.
            _drop.Add($"DROP TABLE IF EXISTS `{name}`");
            return name;
        }

        /// <summary>
        /// The write handlers fill Name and Value, and NameValues reads them back in ID order.
        /// </summary>
        private string StandardTable() => Table("ID BIGINT AUTO_INCREMENT PRIMARY KEY, Timestamp DATETIME, Name VARCHAR(80), Value DOUBLE");

        [Fact]
        public async Task Connection_runs_commands_and_its_rows_are_read_into_the_controller()
        {
            string table = Table("ID INT PRIMARY KEY, Name VARCHAR(20), Value DOUBLE");
            uint handle = await _srv.Open(1);

            // The NODATARETURN group only executes the statement; no rows are fetched for it.
            Status(await _srv.Cmd(handle, $"INSERT INTO `{table}` VALUES (1, 'one', 1.5), (2, 'two', 2.5)", ADSRDWRT_SQLDBCMDNODATARETURN));
            // record with byte alignment 1: ID DINT, Name STRING(20), Value LREAL
            byte[] rows = await _srv.FetchRows(await _srv.Cmd(handle, $"SELECT ID, Name, Value FROM `{table}` ORDER BY ID"), 2, 2 * 33, 1);
            // Closed before the asserts so that the last assert can check the connector was
            // removed.
            Status(await _srv.Close(handle));

            // Each 33-byte record is DINT 4 + STRING(20) 21 (20 characters plus terminator) +
            // LREAL 8, so record 2 starts at 33, with Name at o+4 and Value at o+25.
            Assert.Equal(new[] { (1, "one", 1.5), (2, "two", 2.5) }, new[] { 0, 33 }.Select(o => (BitConverter.ToInt32(rows, o), PlcData.ReadString(rows, o + 4, 21), BitConverter.ToDouble(rows, o + 25))));
            Assert.Null(_srv.Server.DBConnList.GetAsyncDbConnector(handle));
        }

        /// <summary>
        /// The casts expect Name as string and Value as double, which the DOUBLE column gives even
        /// for integer controller values.
        /// </summary>
        private static List<(string, double)> NameValues(string table)
            => Query($"SELECT Name, Value FROM `{table}` ORDER BY ID").Select(r => ((string)r[0], (double)r[1])).ToList();

        [Fact]
        public async Task Controller_values_are_written_in_append_and_update_mode()
        {
            string append = StandardTable(), update = StandardTable();

            // The written row is named after the variable with "_db" appended, and the INT 42
            // becomes 42.0 in the DOUBLE column.
            await _srv.WriteByVar(1, append, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            await _srv.WriteFValueBySymbol(1, append);
            // In UPDATE mode the second write of the same name replaces the first, leaving 2.5,
            // while a new name such as MAIN.nDint adds its own row.
            await _srv.WriteByVar(1, update, "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE);
            await _srv.WriteByVar(1, update, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);
            await _srv.WriteByVar(1, update, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE);

            Assert.Equal(new[] { ("MAIN.nCounter_db", 42.0), ("fValue", 3.14159) }, NameValues(append));
            Assert.Equal(new[] { ("MAIN.fValue_db", 2.5), ("MAIN.nDint_db", -7.0) }, NameValues(update));
        }

        [Fact]
        public async Task Ring_buffers_keep_the_newest_rows_by_count_and_by_time()
        {
            string count = StandardTable(), time = StandardTable();
            // One pre-existing row is two hours old and one is 30 seconds old; the time-limited
            // write of 60 has to remove only the first.
            Query($"INSERT INTO `{time}` (Timestamp, Name, Value) VALUES (@p0, 'old', 1), (@p1, 'recent', 2)", DateTime.Now.AddHours(-2), DateTime.Now.AddSeconds(-30));

            foreach (short v in new short[] { 1, 2, 3 })
                await _srv.WriteByVar(1, count, "MAIN.nCounter", BitConverter.GetBytes(v), RINGBUFFER_COUNT, 2);
            await _srv.WriteByVar(1, time, "MAIN.nCounter", BitConverter.GetBytes((short)3), RINGBUFFER_TIME, 60);

            Assert.Equal(new[] { 2.0, 3.0 }, NameValues(count).Select(r => r.Item2));
            Assert.Equal(new[] { "recent", "MAIN.nCounter_db" }, NameValues(time).Select(r => r.Item1));
        }

        [Fact]
        public async Task Struct_array_rows_are_written_by_their_column_names()
        {
            string table = Table("ID INT AUTO_INCREMENT PRIMARY KEY, Num SMALLINT, Value DOUBLE, Name VARCHAR(20)");

            await _srv.WriteRecords(1, table, Record(1, 1.25, "first"), Record(2, 2.5, "second"));

            // Convert.ToInt32 accepts whatever integer type the driver returns for SMALLINT, where
            // a direct cast would need the exact type.
            Assert.Equal(new[] { (1, 1.25, "first"), (2, 2.5, "second") }, Query($"SELECT Num, Value, Name FROM `{table}` ORDER BY ID").Select(r => (Convert.ToInt32(r[0]), (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Rows_of_a_name_and_selected_columns_are_read_into_the_controller()
        {
            string table = StandardTable();
            // IDs 1 to 3 hold 'a', 'b' and 'a' with one-second-apart timestamps.
            Query($"INSERT INTO `{table}` (Timestamp, Name, Value) VALUES ('2026-01-01 00:00:00', 'a', 1), ('2026-01-01 00:00:01', 'b', 2), ('2026-01-01 00:00:02', 'a', 3)");

            // Asking for two rows named 'a' gives the newest first: ID 3 and then ID 1, with 'b'
            // skipped.
            Assert.Equal(new[] { (3L, "a", 3.0), (1L, "a", 1.0) }, await _srv.ReadByName(1, table, "a", 2));
            // Ordered by ID descending, all three rows come back as (Value, Name).
            Assert.Equal(new[] { (3.0, "a"), (2.0, "b"), (1.0, "a") }, await _srv.ReadValueAndName(1, table, "ID", 3));
        }

        [Fact]
        public async Task Parameterised_command_runs_per_value_row_and_bulk_insert_loads_all_rows()
        {
            // The bulk table uses lower-case column names and the command table upper-case ones;
            // both are read back with the same SELECT.
            string command = Table("A INT, B DOUBLE, C VARCHAR(20)"), bulk = Table("a INT, b DOUBLE, c VARCHAR(20)");
            // the third text holds the bulk file's separator and a line break
            byte[] rows = Bytes(CmdRow(1, 1.5, "one"), CmdRow(2, 2.5, "two"), CmdRow(3, 3.5, "th;r\nee"));

            // placeholders in another order than the parameters, a quoted one among them
            Status(await _srv.Command(await _srv.AddParameters(1, rows, CmdParameters), $"INSERT INTO `{command}` (C, A, B) VALUES ('{{c}}', {{a}}, {{b}})"));
            // The "SQLBULK<INSERT>#" prefix followed by the table name makes the server load every
            // parameter row in one bulk insert.
            Status(await _srv.Command(await _srv.AddParameters(1, rows, CmdParameters), "SQLBULK<INSERT>#" + bulk));

            foreach (string table in new[] { command, bulk })
                Assert.Equal(new[] { (1, 1.5, "one"), (2, 2.5, "two"), (3, 3.5, "th;r\nee") }, Query($"SELECT A, B, C FROM `{table}` ORDER BY A").Select(r => ((int)r[0], (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Table_and_database_are_created_as_the_controller_describes_them()
        {
            // The database drop is registered before the database is created, so a test that fails
            // after creation still removes it; IF EXISTS covers the case where it never was
            // created.
            string table = Table(null), database = UniqueName("tcdbsrv_");
            _drop.Add($"DROP DATABASE IF EXISTS `{database}`");

            Status(await _srv.CreateTable(1, table, StandardColumns));
            // version, type NET_MySQL, server, database, port, user, password, authentication
            Status(await _srv.Call("CreateAsyncDb", ADSRDWRT_PLCDBCREATEDATABASE, 0, Bytes((short)1, (short)E_DatabaseType.NET_MySQL, (MySqlServerFixture.Setting("Server"), 256), (database, 256),
                uint.Parse(MySqlServerFixture.Setting("Port")), (MySqlServerFixture.Setting("User"), 256), (MySqlServerFixture.Setting("Password"), 256), true)));

            // Each entry joins name, type plus length, and extra: "Name varchar80 " comes from
            // varchar, 80 and an empty EXTRA, and ID has no length but the auto_increment extra.
            Assert.Equal(new[] { "ID bigint auto_increment", "Timestamp datetime ", "Name varchar80 ", "Value double " },
                Query("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, EXTRA FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @p0 ORDER BY ORDINAL_POSITION", table)
                    .Select(r => $"{r[0]} {r[1]}{(r[2] is DBNull ? "" : r[2])} {r[3]}"));
            // Exactly one SCHEMATA row shows that the created database exists.
            Assert.Single(Query("SELECT 1 FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @p0", database));
        }

        [Fact]
        public async Task Table_schema_is_read_into_the_controller()
        {
            string table = StandardTable();

            // VARCHAR(80) is reported as String 81, which counts the terminator, and DATETIME as
            // DateTime 4.
            Assert.Equal(new[] { "ID Int64 8", "Timestamp DateTime 4", "Name String 81", "Value Double 8" }, await _srv.TableSchema(1, table));
        }

        private string Procedure()
        {
            string name = UniqueName("p");
            // With a=3 and b=1.5 the procedure sets b to 4.5 and c to 'n3', and selects one row
            // (A, B).
            Query($"CREATE PROCEDURE `{name}` (IN a INT, INOUT b DOUBLE, OUT c VARCHAR(20)) BEGIN SET b = b * a; SET c = CONCAT('n', a); SELECT a AS A, b AS B; END");
            _drop.Add($"DROP PROCEDURE IF EXISTS `{name}`");
            return name;
        }

        // parameter values a DINT @0, b LREAL, c STRING(20) at the alignment of the group:
        // ADSRDWRT_SQLDBSP alignment 8 with the result rows, the configurator's group alignment 1, ADSRDWRT_SQLDBSPNODATARETURN no rows
        [Theory]
        [InlineData(ADSRDWRT_SQLDBSP, 8, 8, 16, 40)]
        [InlineData(ADSRDWRT_SQLDBSP_CONFIGURATOR, 1, 4, 12, 33)]
        [InlineData(ADSRDWRT_SQLDBSPNODATARETURN, 8, 8, 16, 40)]
        public async Task Stored_procedure_runs_with_input_and_output_parameters_and_its_values_are_read(uint group, byte align, int b, int c, int size)
        {
            string procedure = Procedure();
            uint sp = await _srv.SpConfig(procedure, await _srv.Open(1), SpAbc);
            // At alignment 8, a takes bytes 0 to 3, b is padded to 8, c starts at 16, and 16+21 is
            // padded to 40; at alignment 1, b is at 4, c at 12, and the size is 33.
            byte[] data = new byte[size];
            BitConverter.GetBytes(3).CopyTo(data, 0);
            BitConverter.GetBytes(1.5).CopyTo(data, b);

            AdsReqResponse r = await _srv.Call("SqlStoredProceduresAsync", group, sp, data, 18);
            // The single result row is A DINT at 0 and B LREAL at 8, 16 bytes in all.
            byte[] rows = group == ADSRDWRT_SQLDBSPNODATARETURN ? null : await _srv.FetchRows(r, 1, 16);
            // thread key, byte alignment
            byte[] values = (await _srv.Call("SQLSPGetValuesAsync", ADSRDWRT_SQLDBSPRETURNVALUES, 0, Bytes(U32(r, 4), align), 40)).GetBytes();
            // Released before the asserts so that the last assert can check the configuration was
            // removed.
            await _srv.SpRelease(sp);

            // The NODATARETURN group yields no rows, so only its status is checked.
            if (rows == null)
                Status(r);
            else
                Assert.Equal((3, 4.5), (BitConverter.ToInt32(rows, 0), BitConverter.ToDouble(rows, 8)));
            // The output values come back at the same offsets as the input, set by the alignment
            // passed with the thread key.
            Assert.Equal((3, 4.5, "n3"), (BitConverter.ToInt32(values, 0), BitConverter.ToDouble(values, b), PlcData.ReadString(values, c, 21)));
            Assert.Null(_srv.Server.SPConfigList.GetValue(sp));
        }

        [Fact]
        public async Task Stored_procedure_returns_a_negative_tinyint_output()
        {
            string procedure = UniqueName("p");
            Query($"CREATE PROCEDURE `{procedure}` (OUT t TINYINT) BEGIN SET t = -5; END");
            _drop.Add($"DROP PROCEDURE IF EXISTS `{procedure}`");
            uint sp = await _srv.SpConfig(procedure, await _srv.Open(1), SpParameters((Output, TinyInt, 1, "t")));

            AdsReqResponse r = await _srv.Call("SqlStoredProceduresAsync", ADSRDWRT_SQLDBSPNODATARETURN, sp, new byte[8], 18);
            byte[] values = (await _srv.Call("SQLSPGetValuesAsync", ADSRDWRT_SQLDBSPRETURNVALUES, 0, Bytes(U32(r, 4), (byte)8), 8)).GetBytes();
            await _srv.SpRelease(sp);

            Status(r);
            // -5 arrives as byte 0xFB (251), so the cast to sbyte is needed to compare it with -5.
            Assert.Equal(-5, (sbyte)values[0]);
        }

        [Fact]
        public async Task Stored_procedure_schema_is_read_into_the_controller()
        {
            // The schema is that of the procedure's result row, SELECT a AS A, b AS B, so INT maps
            // to Int32 4 and DOUBLE to Double 8.
            Assert.Equal(new[] { "A Int32 4", "B Double 8" }, await _srv.SpSchema(1, Procedure(), SpAbc));
        }

        [Fact]
        public async Task Wrong_password_and_unknown_objects_reach_the_controller_as_database_errors()
        {
            // Opening DBID 2 fails at login because of its altered password.
            var login = Status(await _srv.Call("SQLDBConOpenAsync", ADSRDWRT_SQLDBCONOPEN, 0, Bytes(2u), 14), AdsStatusReqResponse.E_Status.Error);
            uint handle = await _srv.Open(1);
            var table = Status(await _srv.Cmd(handle, "SELECT * FROM no_such_table"), AdsStatusReqResponse.E_Status.Error);
            // a stored procedure the server does not know
            var procedure = Status(await _srv.Call("SqlStoredProceduresAsync", ADSRDWRT_SQLDBSP, await _srv.SpConfig("no_such_procedure", handle, SpAbc), new byte[40], 18), AdsStatusReqResponse.E_Status.Error);

            // MySQL errors 1045 (access denied) and 1146 (no such table) are the database errors 50 and 61
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 50).Value, login.ErrorID.Value);
            // Besides the code, the controller also receives the database server's own message
            // text.
            Assert.Contains("Access denied", login.ErrorMsg);
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 61).Value, table.ErrorID.Value);
            // For an unknown procedure only the database facility is checked, not a specific error
            // number.
            Assert.Equal(HRESULT.E_Facility.eTcDBSrv_DB, new HRESULT(procedure.ErrorID.Value).Facility);
        }
    }
}
