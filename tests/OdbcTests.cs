using System.Data.Common;
using System.Reflection;
using TF6420DBSrv.Core.Server;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Errors;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A runtime stand-in and an in-process server whose configuration has ODBC databases
    /// (configuration type Database_Odbc): DBID 1 the generic connector on the MariaDB driver, 2 the MySQL flavour
    /// on MariaDB (TCDBSRV_MYSQL), 3 the PostgreSQL flavour on PostgreSQL (TCDBSRV_PG), and 4 to 6
    /// the Oracle, DB2 and Firebird flavours, whose drivers are not installed.
    /// </summary>
    public sealed class OdbcServerFixture : IAsyncLifetime
    {
        private static readonly DbConnectionStringBuilder MySql = Env("TCDBSRV_MYSQL");
        private static readonly DbConnectionStringBuilder Pg = Env("TCDBSRV_PG");

        /// <summary>
        /// The ODBC parameters of a database: driver (as registered in odbcinst.ini), server, database, port, user, password
        /// (and on MariaDB option 3, matched rather than changed rows, as the configuration converter adds it).
        /// </summary>
        public static (string Name, string Value)[] Parameters(uint dbId) => dbId == 3
            ? new[] { ("Driver", "PostgreSQL Unicode"), ("Server", (string)Pg["Host"]), ("Database", (string)Pg["Database"]), ("Port", (string)Pg["Port"]), ("Uid", (string)Pg["Username"]), ("Pwd", (string)Pg["Password"]) }
            : new[] { ("Driver", "MariaDB Unicode"), ("Server", (string)MySql["Server"]), ("Database", (string)MySql["Database"]), ("Port", (string)MySql["Port"]), ("Uid", (string)MySql["User"]), ("Pwd", (string)MySql["Password"]), ("Option", "3") };

        public static string ConnectionString(uint dbId) => string.Join(";", Parameters(dbId).Select(p => $"{p.Name}={p.Value}"));

        private static Database OdbcDatabase(uint id, E_OdbcSubType subType, (string Name, string Value)[] parameters)
        {
            var db = new Database { ID = id, Name = "ODBC" + id, DBType = E_DatabaseType.Database_Odbc, OdbcSubType = subType };
            foreach (var p in parameters)
                db.ParameterList.Add(new ConnStringParameter(p.Name, p.Value, p.Name == "Pwd" ? ConnStringParameter.ConnStringParameterType.password : ConnStringParameter.ConnStringParameterType.standard));
            return db;
        }

        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }

        public async Task InitializeAsync() => (Runtime, Server) = await StartAsync(
            OdbcDatabase(1, E_OdbcSubType.Unknown, Parameters(1)),
            OdbcDatabase(2, E_OdbcSubType.MySQL, Parameters(2)),
            OdbcDatabase(3, E_OdbcSubType.Postgre, Parameters(3)),
            OdbcDatabase(4, E_OdbcSubType.Oracle, new[] { ("Driver", "Oracle ODBC"), ("Dbq", "127.0.0.1:1521/XE"), ("Uid", "u"), ("Pwd", "p") }),
            OdbcDatabase(5, E_OdbcSubType.DB2, new[] { ("Driver", "IBM DB2 ODBC DRIVER"), ("Hostname", "127.0.0.1"), ("Database", "d"), ("Uid", "u"), ("Pwd", "p") }),
            OdbcDatabase(6, E_OdbcSubType.Firebird, new[] { ("Driver", "Firebird/InterBase(r) driver"), ("Database", "127.0.0.1:/tmp/x.fdb"), ("Uid", "u"), ("Pwd", "p") }));

        public Task DisposeAsync() => StopAsync(Server, Runtime);
    }

    /// <summary>
    /// The licensed jobs behind the licence check on ODBC databases (ODBC plug-ins: the generic
    /// connector and its flavours, one DLL each): the handlers are called with the bytes a
    /// controller sends.
    /// </summary>
    [Collection("Server")]
    public class OdbcTests : IClassFixture<OdbcServerFixture>, IDisposable
    {
        private readonly InProcessServer _srv;
        private readonly List<(uint, string)> _drop = new List<(uint, string)>();

        public OdbcTests(OdbcServerFixture fx) => _srv = fx.Server;

        public void Dispose()
        {
            foreach (var (dbId, statement) in _drop)
                Query(dbId, statement);
        }

        private static readonly Type ConnectionType = DriverConnection("TF6420DBSrv.DBTypeExtension.ODBC", Path.Combine("runtimes", "unix", "lib", "net10.0", "System.Data.Odbc.dll"), "System.Data.Odbc.OdbcConnection");

        /// <summary>
        /// Runs SQL on the database of the DBID through ODBC; values as positional parameters (?).
        /// </summary>
        private static List<object[]> Query(uint dbId, string sql, params object[] values) => SqlRequests.Query(ConnectionType, OdbcServerFixture.ConnectionString(dbId), sql, null, values);

        /// <summary>
        /// Quotes an identifier for the database of the DBID (backquotes on MariaDB, double quotes on PostgreSQL).
        /// </summary>
        private static string Q(uint dbId, string name) => dbId == 3 ? $"\"{name}\"" : $"`{name}`";

        /// <summary>
        /// Creates a table with a unique name that is dropped after the test; column names in {braces} are quoted.
        /// </summary>
        private string Table(uint dbId, string columns)
        {
            string name = UniqueName("t");
            if (columns != null)
                Query(dbId, $"CREATE TABLE {name} ({System.Text.RegularExpressions.Regex.Replace(columns, @"\{(\w+)\}", m => Q(dbId, m.Groups[1].Value))})");
            _drop.Add((dbId, $"DROP TABLE IF EXISTS {name}"));
            return name;
        }

        // The MariaDB driver gives the byte length of a utf8mb4 text column (4 per character) as its size.
        [Theory]
        [InlineData(1u, 81)]
        [InlineData(2u, 81)]
        [InlineData(3u, 21)]
        public async Task Connection_runs_commands_and_its_rows_are_read_into_the_controller(uint dbId, int text)
        {
            string table = Table(dbId, "ID INT PRIMARY KEY, Name VARCHAR(20), Value DOUBLE PRECISION");
            uint handle = await _srv.Open(dbId);

            Status(await _srv.Cmd(handle, $"INSERT INTO {table} VALUES (1, 'one', 1.5), (2, 'two', 2.5)", ADSRDWRT_SQLDBCMDNODATARETURN));
            // record with byte alignment 1: ID DINT, Name STRING, Value LREAL
            int record = 4 + text + 8;
            byte[] rows = await _srv.FetchRows(await _srv.Cmd(handle, $"SELECT ID, Name, Value FROM {table} ORDER BY ID"), 2, 2 * (uint)record, 1);
            Status(await _srv.Close(handle));

            Assert.Equal(new[] { (1, "one", 1.5), (2, "two", 2.5) }, new[] { 0, record }.Select(o => (BitConverter.ToInt32(rows, o), PlcData.ReadString(rows, o + 4, text), BitConverter.ToDouble(rows, o + 4 + text))));
            Assert.Null(_srv.Server.DBConnList.GetAsyncDbConnector(handle));
        }

        private string StandardTable(uint dbId) => Table(dbId, dbId == 3
            ? "{ID} BIGSERIAL PRIMARY KEY, {Timestamp} TIMESTAMP, {Name} VARCHAR(80), {Value} DOUBLE PRECISION"
            : "{ID} BIGINT AUTO_INCREMENT PRIMARY KEY, {Timestamp} DATETIME, {Name} VARCHAR(80), {Value} DOUBLE");

        [Theory]
        [InlineData(1u)]
        [InlineData(2u)]
        [InlineData(3u)]
        public async Task Controller_values_are_written_in_append_and_update_mode(uint dbId)
        {
            string append = StandardTable(dbId), update = StandardTable(dbId);

            await _srv.WriteByVar(dbId, append, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            await _srv.WriteByVar(dbId, append, "MAIN.fValue", BitConverter.GetBytes(1.5), APPEND);
            await _srv.WriteByVar(dbId, update, "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE);
            await _srv.WriteByVar(dbId, update, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);
            await _srv.WriteByVar(dbId, update, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE);

            List<(string, double)> NameValues(string table)
                => Query(dbId, $"SELECT {Q(dbId, "Name")}, {Q(dbId, "Value")} FROM {table} ORDER BY {Q(dbId, "ID")}").Select(r => ((string)r[0], (double)r[1])).ToList();
            Assert.Equal(new[] { ("MAIN.nCounter_db", 42.0), ("MAIN.fValue_db", 1.5) }, NameValues(append));
            Assert.Equal(new[] { ("MAIN.fValue_db", 2.5), ("MAIN.nDint_db", -7.0) }, NameValues(update));
        }

        [Theory]
        [InlineData(1u)]
        [InlineData(2u)]
        [InlineData(3u)]
        public async Task Parameterised_command_runs_once_per_value_row(uint dbId)
        {
            string table = Table(dbId, "A INT, B DOUBLE PRECISION, C VARCHAR(20)");
            uint handle = await _srv.AddParameters(dbId, Bytes(CmdRow(1, 1.5, "one"), CmdRow(2, 2.5, "two")), CmdParameters);

            // placeholders in another order than the parameters, a quoted one among them
            Status(await _srv.Command(handle, $"INSERT INTO {table} (C, A, B) VALUES ('{{c}}', {{a}}, {{b}})"));

            Assert.Equal(new[] { (1, 1.5, "one"), (2, 2.5, "two") }, Query(dbId, $"SELECT A, B, C FROM {table} ORDER BY A").Select(r => ((int)r[0], (double)r[1], (string)r[2])));
        }

        [Theory]
        [InlineData(2u, "ID bigint,Timestamp datetime,Name varchar,Value double")]
        [InlineData(3u, "ID bigint,Timestamp timestamp without time zone,Name character varying,Value double precision")]
        public async Task Table_is_created_from_the_column_list_of_the_controller(uint dbId, string columns)
        {
            string table = Table(dbId, null);

            Status(await _srv.CreateTable(dbId, table, StandardColumns));

            Assert.Equal(columns.Split(','), Query(dbId, "SELECT column_name, data_type FROM information_schema.columns WHERE table_name = ? ORDER BY ordinal_position", table).Select(r => $"{r[0]} {r[1]}"));
            // the same table again is refused
            Status(await _srv.CreateTable(dbId, table, Column("ID", 0, 8)), AdsStatusReqResponse.E_Status.Error);
        }

        [Theory]
        [InlineData(1u, "ID Int64 8,Timestamp DateTime 4,Name String 256,Value Double 8")]
        [InlineData(2u, "ID Int64 8,Timestamp DateTime 4,Name String 256,Value Double 8")]
        [InlineData(3u, "ID Int64 8,Timestamp DateTime 4,Name String 81,Value Double 8")]
        public async Task Table_and_command_schema_are_read_into_the_controller(uint dbId, string schema)
        {
            string table = StandardTable(dbId);

            // DBID, table name only (false: the command), the command
            var c = Status(await _srv.Call("SQLGetTableSchemaAsync", ADSRDWRT_SQLGETTABLESCHEMA, 1, Bytes(dbId, false, $"SELECT * FROM {table}"), 10 + 10 * 149), AdsStatusReqResponse.E_Status.Running);

            Assert.Equal(schema.Split(','), await _srv.TableSchema(dbId, table));
            Assert.Equal(schema.Split(','), SchemaRecords(c.GetBytes(), 10));
        }

        [Fact]
        public void Mysql_odbc_database_added_through_the_tc2_interface_opens()
        {
            object Call(string handler, params object[] args)
                => typeof(TcDbServer).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_srv.Server, args);
            var p = OdbcServerFixture.Parameters(2).ToDictionary(x => x.Name, x => x.Value);
            // driver, server, database, protocol, scheme, sequence, client DLL, table, user, password, port, type, value type
            byte[] request = Bytes((p["Driver"], 256), (p["Server"], 256), (p["Database"], 256), new byte[1024], ("tbl_tc2", 256),
                (p["Uid"], 256), (p["Pwd"], 256), uint.Parse(p["Port"]), (short)E_DatabaseType.ODBC_MySQL, (short)0);

            byte[] reply = (byte[])Call("Tc2AddODBCDatabase", request);
            uint dbId = BitConverter.ToUInt32(reply, 0);

            Assert.Equal(0u, BitConverter.ToUInt32(reply, 4));
            Assert.Equal(new byte[16], (byte[])Call("Tc2OpenDBConnection", dbId, 16));
            Call("Tc2CloseDBConnection", dbId);

            // a failed select on a database of type ODBC carries the ODBC source bit
            object[] select = { Bytes(("SELECT * FROM no_such_table", 256), 2u, 8u, 0u), 24u, new object[2] };
            Call("Tc2SelectValues", select);
            Assert.Equal(0x80000001u, BitConverter.ToUInt32((byte[])((object[])select[2])[1], 12));
        }

        [Fact]
        public async Task Stored_procedure_returns_a_tinyint_output()
        {
            // the call marks only parameters that take a value, so the output is an INOUT one
            string procedure = UniqueName("p");
            Query(2, $"CREATE PROCEDURE {procedure} (INOUT t TINYINT) BEGIN SET t = 7; END");
            _drop.Add((2, $"DROP PROCEDURE IF EXISTS {procedure}"));
            uint sp = await _srv.SpConfig(procedure, await _srv.Open(2), SpParameters((InputOutput, TinyInt, 1, "t")));

            AdsReqResponse r = await _srv.Call("SqlStoredProceduresAsync", ADSRDWRT_SQLDBSPNODATARETURN, sp, new byte[8], 18);
            byte[] values = (await _srv.Call("SQLSPGetValuesAsync", ADSRDWRT_SQLDBSPRETURNVALUES, 0, Bytes(U32(r, 4), (byte)8), 8)).GetBytes();
            await _srv.SpRelease(sp);

            Status(r);
            Assert.Equal(7, values[0]);
        }

        [Fact]
        public async Task Null_output_of_a_stored_procedure_is_returned_as_zero_when_nulls_are_allowed()
        {
            // PostgreSQL's driver returns the null of an INOUT parameter, MariaDB's keeps the input
            string procedure = UniqueName("p");
            Query(3, $"CREATE PROCEDURE {procedure} (INOUT t INTEGER) LANGUAGE plpgsql AS $$ BEGIN t := NULL; END $$");
            _drop.Add((3, $"DROP PROCEDURE IF EXISTS {procedure}"));
            // the configuration's DBNULLAllowed, read when the connection opens
            var settings = ((ConfigurationFile)typeof(TcDbServer).GetField("_configurationFile", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(_srv.Server)).Config.DBSrvSettings;
            settings.DBNULLAllowed = true;
            try
            {
                uint sp = await _srv.SpConfig(procedure, await _srv.Open(3), SpParameters((InputOutput, Integer, 4, "t")));
                AdsReqResponse r = await _srv.Call("SqlStoredProceduresAsync", ADSRDWRT_SQLDBSPNODATARETURN, sp, new byte[] { 5, 0, 0, 0 }, 18);
                byte[] values = (await _srv.Call("SQLSPGetValuesAsync", ADSRDWRT_SQLDBSPRETURNVALUES, 0, Bytes(U32(r, 4), (byte)8), 8)).GetBytes();
                await _srv.SpRelease(sp);

                Status(r);
                Assert.Equal(0, BitConverter.ToInt32(values));
            }
            finally
            {
                settings.DBNULLAllowed = false;
            }
        }

        // The ODBC error of a database of type ODBC is turned into a database error by its SQLSTATE.
        [Theory]
        [InlineData(2u, 61)]     // 42S02 base table not found
        [InlineData(3u, 59)]     // 42P01, by its class 42 (syntax error or access rule violation)
        public async Task Unknown_table_reaches_the_controller_as_the_database_error_of_its_SQLSTATE(uint dbId, ushort code)
        {
            uint handle = await _srv.Open(dbId);
            var s = Status(await _srv.Cmd(handle, "SELECT * FROM no_such_table"), AdsStatusReqResponse.E_Status.Error);
            await _srv.Close(handle);

            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, code).Value, s.ErrorID.Value);
        }

        // The Oracle, DB2 and Firebird flavours load, but no driver of theirs is installed here.
        [Theory]
        [InlineData(4u)]
        [InlineData(5u)]
        [InlineData(6u)]
        public async Task Flavour_without_an_installed_driver_reports_the_missing_driver(uint dbId)
        {
            var s = Status(await _srv.Call("SQLDBConOpenAsync", ADSRDWRT_SQLDBCONOPEN, 0, Bytes(dbId), 14), AdsStatusReqResponse.E_Status.Error);

            // the driver manager cannot load the named driver: SQLSTATE 01000, database error 1
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 1).Value, s.ErrorID.Value);
            Assert.Contains("Can't open lib", s.ErrorMsg);
        }
    }
}
