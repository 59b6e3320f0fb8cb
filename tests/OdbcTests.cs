using System.Data.Common;
using System.Reflection;
using System.Text;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Core.Server;
using TF6420DBSrv.Errors;
using TwinCAT.Ads;
using TwinCAT.Ams;
using Xunit;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A runtime stand-in and an in-process server whose configuration has ODBC databases (014
    /// type Database_Odbc): DBID 1 the generic connector on the MariaDB driver, 2 the MySQL flavour
    /// on MariaDB (TCDBSRV_MYSQL), 3 the PostgreSQL flavour on PostgreSQL (TCDBSRV_PG), and 4 to 6
    /// the Oracle, DB2 and Firebird flavours, whose drivers are not installed.
    /// </summary>
    public sealed class OdbcServerFixture : IAsyncLifetime
    {
        private static DbConnectionStringBuilder Env(string name) => new DbConnectionStringBuilder
        {
            ConnectionString = Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} (a test database's connection string, set by .ci/run) is not set")
        };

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

        public async Task InitializeAsync()
        {
            ServerPaths.ResetServerFiles();
            Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
            var cfg = new ConfigurationFile(ConfigurationTests.AppConfig(), ServerPaths.ConfigFile) { FileVersion = "2.1" };
            cfg.Config.DBSrvSettings = new ServerSettings(false);
            cfg.Config.DatabaseList.Add(1, OdbcDatabase(1, E_OdbcSubType.Unknown, Parameters(1)));
            cfg.Config.DatabaseList.Add(2, OdbcDatabase(2, E_OdbcSubType.MySQL, Parameters(2)));
            cfg.Config.DatabaseList.Add(3, OdbcDatabase(3, E_OdbcSubType.Postgre, Parameters(3)));
            cfg.Config.DatabaseList.Add(4, OdbcDatabase(4, E_OdbcSubType.Oracle, new[] { ("Driver", "Oracle ODBC"), ("Dbq", "127.0.0.1:1521/XE"), ("Uid", "u"), ("Pwd", "p") }));
            cfg.Config.DatabaseList.Add(5, OdbcDatabase(5, E_OdbcSubType.DB2, new[] { ("Driver", "IBM DB2 ODBC DRIVER"), ("Hostname", "127.0.0.1"), ("Database", "d"), ("Uid", "u"), ("Pwd", "p") }));
            cfg.Config.DatabaseList.Add(6, OdbcDatabase(6, E_OdbcSubType.Firebird, new[] { ("Driver", "Firebird/InterBase(r) driver"), ("Database", "127.0.0.1:/tmp/x.fdb"), ("Uid", "u"), ("Pwd", "p") }));
            Assert.True(cfg.WriteConfigXML(ServerPaths.ConfigFile, "127.0.0.1.1.1"));
            Runtime = StandInRuntime.Start();
            Server = await InProcessServer.StartAsync(Runtime);
        }

        public Task DisposeAsync()
        {
            Server?.Dispose();
            Runtime?.Dispose();
            ServerPaths.ResetServerFiles();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The licensed jobs behind the licence check on ODBC databases (plug-ins 012: the generic
    /// connector and its flavours, one DLL each): the handlers are called with the bytes a
    /// controller sends.
    /// </summary>
    [Collection("Server")]
    public class OdbcTests : IClassFixture<OdbcServerFixture>, IDisposable
    {
        private const uint SQLDBCONOPEN = 0x10001101, SQLDBCONCLOSE = 0x10001102, SQLDBCMD = 0x10001200, SQLDBCMDNODATARETURN = 0x10001210,
            SQLDBREADDATA = 0x10001400, DBINFO = 0x10001500, PLCDBWRITE = 0x10002100, PLCDBCOMMAND = 0x10002500, PLCDBCMDEXECUTE = 0x10002501,
            PLCDBCREATETABLE = 0x10002301;
        private const short UPDATE = 0, APPEND = 1;

        private readonly OdbcServerFixture _fx;
        private readonly List<(uint, string)> _drop = new List<(uint, string)>();

        public OdbcTests(OdbcServerFixture fx) => _fx = fx;

        public void Dispose()
        {
            foreach (var (dbId, statement) in _drop)
                Query(dbId, statement);
        }

        /// <summary>
        /// Request bytes as the controller lays them out: uint/int 4, short/ushort 2, double 8,
        /// bool/byte 1, (text, length) a fixed string field, string a zero-terminated text, byte[] as is.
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

        private Task<AdsReqResponse> Call(string handler, uint group, uint offset, byte[] data, uint readLength = 10)
            => _fx.Server.InvokeHandlerAsync(handler, group, offset, data, readLength);

        private static AdsStatusReqResponse Status(AdsReqResponse r, AdsStatusReqResponse.E_Status expected = AdsStatusReqResponse.E_Status.Done)
        {
            var s = Assert.IsType<AdsStatusReqResponse>(r);
            Assert.True(s.Status == expected, $"status {s.Status}, error 0x{s.ErrorID.Value:X8} {s.ErrorMsg}");
            return s;
        }

        private static uint U32(AdsReqResponse r, int offset) => BitConverter.ToUInt32(r.GetBytes(), offset);

        private static readonly Type ConnectionType = Assembly.LoadFrom(Path.Combine(ServerPaths.PluginDir, "012_TF6420DBSrvDBTypeExtensionODBC", "runtimes", "unix", "lib", "net10.0", "System.Data.Odbc.dll")).GetType("System.Data.Odbc.OdbcConnection");

        /// <summary>
        /// Runs SQL on the database of the DBID through ODBC; values as positional parameters (?).
        /// </summary>
        private static List<object[]> Query(uint dbId, string sql, params object[] values)
        {
            using var conn = (DbConnection)Activator.CreateInstance(ConnectionType, OdbcServerFixture.ConnectionString(dbId));
            conn.Open();
            using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (object value in values)
            {
                DbParameter p = cmd.CreateParameter();
                p.Value = value;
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
        /// Quotes an identifier for the database of the DBID (backquotes on MariaDB, double quotes on PostgreSQL).
        /// </summary>
        private static string Q(uint dbId, string name) => dbId == 3 ? $"\"{name}\"" : $"`{name}`";

        /// <summary>
        /// Creates a table with a unique name that is dropped after the test; column names in {braces} are quoted.
        /// </summary>
        private string Table(uint dbId, string columns)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            if (columns != null)
                Query(dbId, $"CREATE TABLE {name} ({System.Text.RegularExpressions.Regex.Replace(columns, @"\{(\w+)\}", m => Q(dbId, m.Groups[1].Value))})");
            _drop.Add((dbId, $"DROP TABLE IF EXISTS {name}"));
            return name;
        }

        private async Task<uint> Open(uint dbId)
            => U32(Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(dbId), 14), AdsStatusReqResponse.E_Status.Running), 10);

        private Task<AdsReqResponse> Cmd(uint handle, string sql, uint group = SQLDBCMD) => Call("SqlCmdAsync", group, handle, Bytes(sql), 18);

        /// <summary>
        /// The controller fetches the rows of a result handle (SQLSELECT: handle, index, count, alignment, release).
        /// </summary>
        private async Task<byte[]> FetchRows(AdsReqResponse r, uint count, uint readLength, byte align = 1)
        {
            byte[] header = Status(r, AdsStatusReqResponse.E_Status.Done_WithData).GetBytes();
            Assert.Equal(count, BitConverter.ToUInt32(header, 14));
            AdsReqResponse rows = await Call("ReadDataAsync", SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(header, 10), 0u, count, align, true), readLength);
            Assert.Equal(AdsErrorCode.NoError, rows.ADSReturnCode);
            return rows.GetBytes();
        }

        // The MariaDB driver gives the byte length of a utf8mb4 text column (4 per character) as its size.
        [Theory]
        [InlineData(1u, 81)]
        [InlineData(2u, 81)]
        [InlineData(3u, 21)]
        public async Task Connection_runs_commands_and_its_rows_are_read_into_the_controller(uint dbId, int text)
        {
            string table = Table(dbId, "ID INT PRIMARY KEY, Name VARCHAR(20), Value DOUBLE PRECISION");
            uint handle = await Open(dbId);

            Status(await Cmd(handle, $"INSERT INTO {table} VALUES (1, 'one', 1.5), (2, 'two', 2.5)", SQLDBCMDNODATARETURN));
            // record with byte alignment 1: ID DINT, Name STRING, Value LREAL
            int record = 4 + text + 8;
            byte[] rows = await FetchRows(await Cmd(handle, $"SELECT ID, Name, Value FROM {table} ORDER BY ID"), 2, 2 * (uint)record);
            Status(await Call("SqlDbConClose", SQLDBCONCLOSE, 0, Bytes(handle)));

            Assert.Equal(new[] { (1, "one", 1.5), (2, "two", 2.5) }, new[] { 0, record }.Select(o => (BitConverter.ToInt32(rows, o), PlcData.ReadString(rows, o + 4, text), BitConverter.ToDouble(rows, o + 4 + text))));
            Assert.Null(_fx.Server.Server.DBConnList.GetAsyncDbConnector(handle));
        }

        private string StandardTable(uint dbId) => Table(dbId, dbId == 3
            ? "{ID} BIGSERIAL PRIMARY KEY, {Timestamp} TIMESTAMP, {Name} VARCHAR(80), {Value} DOUBLE PRECISION"
            : "{ID} BIGINT AUTO_INCREMENT PRIMARY KEY, {Timestamp} DATETIME, {Name} VARCHAR(80), {Value} DOUBLE");

        /// <summary>
        /// Stores a value buffer (PLCDBWrite / ADDITEM) and returns its handle.
        /// </summary>
        private async Task<uint> AddValue(byte[] value)
            => U32(await Call("PLCDBWriteAddValueList", PLCDBWRITE, PLCDBIndexOffset.ADDITEM, value, 4), 0);

        // tDBWrite_Header: DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, DB name, table
        private async Task WriteByVar(uint dbId, string table, string symbol, byte[] value, short mode)
            => Status(await Call("PLCDbWriteAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR,
                Bytes(dbId, await AddValue(value), 0u, (ushort)851, mode, (symbol, 256), (symbol + "_db", 256), (table, 256))));

        [Theory]
        [InlineData(1u)]
        [InlineData(2u)]
        [InlineData(3u)]
        public async Task Controller_values_are_written_in_append_and_update_mode(uint dbId)
        {
            string append = StandardTable(dbId), update = StandardTable(dbId);

            await WriteByVar(dbId, append, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            await WriteByVar(dbId, append, "MAIN.fValue", BitConverter.GetBytes(1.5), APPEND);
            await WriteByVar(dbId, update, "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE);
            await WriteByVar(dbId, update, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);
            await WriteByVar(dbId, update, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE);

            List<(string, double)> NameValues(string table)
                => Query(dbId, $"SELECT {Q(dbId, "Name")}, {Q(dbId, "Value")} FROM {table} ORDER BY {Q(dbId, "ID")}").Select(r => ((string)r[0], (double)r[1])).ToList();
            Assert.Equal(new[] { ("MAIN.nCounter_db", 42.0), ("MAIN.fValue_db", 1.5) }, NameValues(append));
            Assert.Equal(new[] { ("MAIN.fValue_db", 2.5), ("MAIN.nDint_db", -7.0) }, NameValues(update));
        }

        /// <summary>
        /// Stores the value rows and the parameter list (PLCDBCommandPara: DBID, value handle, then per
        /// parameter name, size, type, 2 pad bytes) and returns the parameter list handle.
        /// </summary>
        private async Task<uint> AddParameters(uint dbId, byte[] rows, params (string Name, uint Size, short Type)[] parameters)
        {
            var info = new ReadWriteCallbackInfo(Bytes(new object[] { dbId, await AddValue(rows) }.Concat(parameters.SelectMany(p => new object[] { (p.Name, 256), p.Size, p.Type, (short)0 })).ToArray()),
                new ST_ADSInfo(E_ADSType.eADS_ReadWrite, new AmsAddress(AmsNetId.Local, 0), 1, PLCDBCOMMAND, 0, 4, 0));
            return U32(await _fx.Server.Server.PLCDBCommandAddParaListAsync(info), 0);
        }

        // command rows: a DINT @0, b LREAL @8, c STRING(20) @16, size 40
        private static byte[] CmdRow(int a, double b, string c) => Bytes(a, new byte[4], b, (c, 21), new byte[3]);

        [Theory]
        [InlineData(1u)]
        [InlineData(2u)]
        [InlineData(3u)]
        public async Task Parameterised_command_runs_once_per_value_row(uint dbId)
        {
            string table = Table(dbId, "A INT, B DOUBLE PRECISION, C VARCHAR(20)");
            uint handle = await AddParameters(dbId, Bytes(CmdRow(1, 1.5, "one"), CmdRow(2, 2.5, "two")), ("a", 4, 4), ("b", 8, 11), ("c", 21, 12));

            // placeholders in another order than the parameters, a quoted one among them
            Status(await Call("PLCDBCommandAsync", PLCDBCMDEXECUTE, handle, Encoding.UTF8.GetBytes($"INSERT INTO {table} (C, A, B) VALUES ('{{c}}', {{a}}, {{b}})")));

            Assert.Equal(new[] { (1, 1.5, "one"), (2, 2.5, "two") }, Query(dbId, $"SELECT A, B, C FROM {table} ORDER BY A").Select(r => ((int)r[0], (double)r[1], (string)r[2])));
        }

        [Theory]
        [InlineData(2u, "ID bigint,Name varchar,Value double,Stamp datetime")]
        [InlineData(3u, "ID bigint,Name character varying,Value double precision,Stamp timestamp without time zone")]
        public async Task Table_is_created_from_the_column_list_of_the_controller(uint dbId, string columns)
        {
            string table = Table(dbId, null);
            // per column: name, property, length, type (0 BigInt, 12 NVarChar, 6 Float, 8 DateTime), attributes
            byte[] Column(string name, string property, uint length, ushort type) => Bytes((name, 51), (property, 81), length, type, (short)0);

            Status(await Call("PLCDBTableCreateAsync", PLCDBCREATETABLE, dbId, Bytes((table, 256), Column("ID", "IDENTITY(1,1)", 8, 0), Column("Name", "", 80, 12), Column("Value", "", 8, 6), Column("Stamp", "", 4, 8))));

            Assert.Equal(columns.Split(','), Query(dbId, "SELECT column_name, data_type FROM information_schema.columns WHERE table_name = ? ORDER BY ordinal_position", table).Select(r => $"{r[0]} {r[1]}"));
            // the same table again is refused
            Status(await Call("PLCDBTableCreateAsync", PLCDBCREATETABLE, dbId, Bytes((table, 256), Column("ID", "", 8, 0))), AdsStatusReqResponse.E_Status.Error);
        }

        /// <summary>
        /// Schema records of the reply: name[128], type[16], length, read-only flag.
        /// </summary>
        private static IEnumerable<string> SchemaRecords(byte[] data, int offset = 0)
            => Enumerable.Range(0, (data.Length - offset) / 149).Select(i => offset + i * 149).Where(o => data[o] != 0)
                .Select(o => $"{PlcData.ReadString(data, o, 128)} {PlcData.ReadString(data, o + 128, 16)} {BitConverter.ToInt32(data, o + 144)}");

        [Theory]
        [InlineData(1u, "ID Int64 8,Timestamp DateTime 4,Name String 256,Value Double 8")]
        [InlineData(2u, "ID Int64 8,Timestamp DateTime 4,Name String 256,Value Double 8")]
        [InlineData(3u, "ID Int64 8,Timestamp DateTime 4,Name String 81,Value Double 8")]
        public async Task Table_and_command_schema_are_read_into_the_controller(uint dbId, string schema)
        {
            string table = StandardTable(dbId);

            // DBID, table name only, then the table name or the command
            AdsReqResponse t = await Call("SQLGetTableSchemaAsync", DBINFO, SQLDBInfoIndexTable.DBInfo_GetTableXYSchema, Bytes(dbId, true, table), 10 * 149);
            var c = Status(await Call("SQLGetTableSchemaAsync", DBINFO, 1, Bytes(dbId, false, $"SELECT * FROM {table}"), 10 + 10 * 149), AdsStatusReqResponse.E_Status.Running);

            Assert.Equal(AdsErrorCode.NoError, t.ADSReturnCode);
            Assert.Equal(schema.Split(','), SchemaRecords(t.GetBytes()));
            Assert.Equal(schema.Split(','), SchemaRecords(c.GetBytes(), 10));
        }

        // The ODBC error of a database of type ODBC is turned into a database error by its SQLSTATE.
        [Theory]
        [InlineData(2u, 61)]     // 42S02 base table not found
        [InlineData(3u, 59)]     // 42P01, by its class 42 (syntax error or access rule violation)
        public async Task Unknown_table_reaches_the_controller_as_the_database_error_of_its_SQLSTATE(uint dbId, ushort code)
        {
            uint handle = await Open(dbId);
            var s = Status(await Cmd(handle, "SELECT * FROM no_such_table"), AdsStatusReqResponse.E_Status.Error);
            await Call("SqlDbConClose", SQLDBCONCLOSE, 0, Bytes(handle));

            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, code).Value, s.ErrorID.Value);
        }

        // The Oracle, DB2 and Firebird flavours load, but no driver of theirs is installed here.
        [Theory]
        [InlineData(4u)]
        [InlineData(5u)]
        [InlineData(6u)]
        public async Task Flavour_without_an_installed_driver_reports_the_missing_driver(uint dbId)
        {
            var s = Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(dbId), 14), AdsStatusReqResponse.E_Status.Error);

            // the driver manager cannot load the named driver: SQLSTATE 01000, database error 1
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 1).Value, s.ErrorID.Value);
            Assert.Contains("Can't open lib", s.ErrorMsg);
        }
    }
}
