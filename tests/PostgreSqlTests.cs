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
    /// A runtime stand-in and an in-process server whose configuration has the PostgreSQL database
    /// of TCDBSRV_PG (DBID 1, plug-in 010) and the same database with a wrong password (DBID 2).
    /// </summary>
    public sealed class PostgreSqlServerFixture : IAsyncLifetime
    {
        public static readonly DbConnectionStringBuilder Settings = new DbConnectionStringBuilder
        {
            ConnectionString = Environment.GetEnvironmentVariable("TCDBSRV_PG") ?? throw new InvalidOperationException("TCDBSRV_PG (the test database's connection string, set by .ci/run) is not set")
        };

        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }

        public static string Setting(string key) => (string)Settings[key];

        public static Database PgDatabase(uint id, string password) => new Database
        {
            ID = id, Name = "PostgreSQL" + id, DBType = E_DatabaseType.NpgSql_Postgres, ServerName = Setting("Host"), Port = uint.Parse(Setting("Port")),
            DatabaseName = Setting("Database"), UserID = Setting("Username"), Password = password, Authentication = true
        };

        public async Task InitializeAsync()
        {
            ServerPaths.ResetServerFiles();
            var cfg = new ConfigurationFile(ConfigurationTests.AppConfig(), ServerPaths.ConfigFile) { FileVersion = "2.1" };
            cfg.Config.DBSrvSettings = new ServerSettings(false);
            cfg.Config.DatabaseList.Add(1, PgDatabase(1, Setting("Password")));
            cfg.Config.DatabaseList.Add(2, PgDatabase(2, Setting("Password") + "-wrong"));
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
    /// The licensed jobs behind the licence check on a PostgreSQL-type database (plug-in 010, its
    /// asynchronous class): the handlers are called with the bytes a controller sends.
    /// </summary>
    [Collection("Server")]
    public class PostgreSqlTests : IClassFixture<PostgreSqlServerFixture>, IDisposable
    {
        private const uint SQLDBCONOPEN = 0x10001101, SQLDBCONCLOSE = 0x10001102, SQLDBCMD = 0x10001200, SQLDBCMDNODATARETURN = 0x10001210,
            SQLSTOREDPROC = 0x10001300, SQLEXEC = 0x10001301, SQLGETSTOREDPROCVAL = 0x10001302, SQLSTOREDPROCVOID = 0x10001310,
            SQLDBREADDATA = 0x10001400, DBINFO = 0x10001500, PLCDBWRITE = 0x10002100, PLCDBREAD = 0x10002200,
            PLCDBCOMMAND = 0x10002500, PLCDBCMDEXECUTE = 0x10002501, PLCDBCREATETABLE = 0x10002301, PLCDBCREATEDATABASE = 0x10002302,
            SELECTNOTIFICATION = 0x10006001, SELECTNOTIFICATIONSTATUS = 0x10006002;
        private const short UPDATE = 0, APPEND = 1, RINGBUFFER_TIME = 2, RINGBUFFER_COUNT = 3;

        private readonly PostgreSqlServerFixture _fx;
        private readonly List<string> _drop = new List<string>();

        public PostgreSqlTests(PostgreSqlServerFixture fx) => _fx = fx;

        public void Dispose()
        {
            foreach (string statement in _drop)
                Query(statement);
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

        private static readonly Type ConnectionType = Assembly.LoadFrom(Path.Combine(ServerPaths.PluginDir, "010_TF6420DBSrvDBTypeExtensionPostgr", "Npgsql.dll")).GetType("Npgsql.NpgsqlConnection");

        /// <summary>
        /// Runs SQL on the test database with the driver the plug-in ships; values as parameters @p0, @p1, ...
        /// </summary>
        private static List<object[]> Query(string sql, params object[] values)
        {
            using var conn = (DbConnection)Activator.CreateInstance(ConnectionType, PostgreSqlServerFixture.Settings.ConnectionString);
            conn.Open();
            using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "p" + i;
                p.Value = values[i];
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

        private static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Creates a table with a unique name that is dropped after the test.
        /// </summary>
        private string Table(string columns)
        {
            string name = UniqueName("t");
            if (columns != null)
                Query($"CREATE TABLE \"{name}\" ({columns})");
            _drop.Add($"DROP TABLE IF EXISTS \"{name}\"");
            return name;
        }

        private string StandardTable() => Table("\"ID\" BIGSERIAL PRIMARY KEY, \"Timestamp\" TIMESTAMP, \"Name\" VARCHAR(80), \"Value\" DOUBLE PRECISION");

        private async Task<uint> Open(uint dbId)
            => U32(Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(dbId), 14), AdsStatusReqResponse.E_Status.Running), 10);

        private Task<AdsReqResponse> Close(uint handle) => Call("SqlDbConClose", SQLDBCONCLOSE, 0, Bytes(handle));

        private Task<AdsReqResponse> Cmd(uint handle, string sql, uint group = SQLDBCMD) => Call("SqlCmdAsync", group, handle, Bytes(sql), 18);

        /// <summary>
        /// The controller fetches the rows of a result handle (SQLSELECT: handle, index, count, alignment, release).
        /// </summary>
        private async Task<byte[]> FetchRows(AdsReqResponse r, uint count, uint readLength, byte align = 8)
        {
            byte[] header = Status(r, AdsStatusReqResponse.E_Status.Done_WithData).GetBytes();
            Assert.Equal(count, BitConverter.ToUInt32(header, 14));
            AdsReqResponse rows = await Call("ReadDataAsync", SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(header, 10), 0u, count, align, true), readLength);
            Assert.Equal(AdsErrorCode.NoError, rows.ADSReturnCode);
            return rows.GetBytes();
        }

        [Fact]
        public async Task Connection_of_the_asynchronous_class_runs_commands_and_its_rows_are_read_into_the_controller()
        {
            string table = Table("\"ID\" INT PRIMARY KEY, \"Name\" VARCHAR(20), \"Value\" DOUBLE PRECISION");
            uint handle = await Open(1);

            Status(await Cmd(handle, $"INSERT INTO \"{table}\" VALUES (1, 'one', 1.5), (2, 'two', 2.5)", SQLDBCMDNODATARETURN));
            // record with byte alignment 1: ID DINT, Name STRING(20), Value LREAL
            byte[] rows = await FetchRows(await Cmd(handle, $"SELECT \"ID\", \"Name\", \"Value\" FROM \"{table}\" ORDER BY 1"), 2, 2 * 33, 1);
            string connector = _fx.Server.Server.DBConnList.GetAsyncDbConnector(handle).GetType().Name;
            Status(await Close(handle));

            Assert.Equal(new[] { (1, "one", 1.5), (2, "two", 2.5) }, new[] { 0, 33 }.Select(o => (BitConverter.ToInt32(rows, o), PlcData.ReadString(rows, o + 4, 21), BitConverter.ToDouble(rows, o + 25))));
            Assert.Equal("AsyncDBConnector", connector);
            Assert.Null(_fx.Server.Server.DBConnList.GetAsyncDbConnector(handle));
        }

        /// <summary>
        /// Stores a value buffer (PLCDBWrite / ADDITEM) and returns its handle.
        /// </summary>
        private async Task<uint> AddValue(byte[] value)
            => U32(await Call("PLCDBWriteAddValueList", PLCDBWRITE, PLCDBIndexOffset.ADDITEM, value, 4), 0);

        // tDBWrite_Header: DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, DB name, table
        private async Task WriteByVar(string table, string symbol, byte[] value, short mode, uint ringPara = 0)
            => Status(await Call("PLCDbWriteAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR,
                Bytes(1u, await AddValue(value), ringPara, (ushort)851, mode, (symbol, 256), (symbol + "_db", 256), (table, 256))));

        private static List<(string, double)> NameValues(string table)
            => Query($"SELECT \"Name\", \"Value\" FROM \"{table}\" ORDER BY \"ID\"").Select(r => ((string)r[0], (double)r[1])).ToList();

        [Fact]
        public async Task Controller_values_are_written_in_append_update_and_ring_buffer_modes()
        {
            string append = StandardTable(), update = StandardTable(), count = StandardTable(), time = StandardTable();
            Query($"INSERT INTO \"{time}\" (\"Timestamp\", \"Name\", \"Value\") VALUES (@p0, 'old', 1), (@p1, 'recent', 2)", DateTime.Now.AddHours(-2), DateTime.Now.AddSeconds(-30));

            await WriteByVar(append, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            // the server reads the controller value itself: DBID, NetID, port, connection type (1 bySymbolName), timeout,
            // ring-buffer parameter, table, symbol, DB name, index group, index offset, size, data type, bit size, write mode
            Status(await Call("PLCDBWriteBySymbolAsync", PLCDBWRITE, PLCDBIndexOffset.ADDITEMS,
                Bytes(1u, ("", 24), (ushort)851, (short)1, 5000u, 0u, (append, 256), ("MAIN.fValue", 256), ("fValue", 256), 0u, 0u, 0u, (short)0, (short)64, APPEND)));
            await WriteByVar(update, "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE);
            await WriteByVar(update, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);
            await WriteByVar(update, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE);
            foreach (short v in new short[] { 1, 2, 3 })
                await WriteByVar(count, "MAIN.nCounter", BitConverter.GetBytes(v), RINGBUFFER_COUNT, 2);
            await WriteByVar(time, "MAIN.nCounter", BitConverter.GetBytes((short)3), RINGBUFFER_TIME, 60);

            Assert.Equal(new[] { ("MAIN.nCounter_db", 42.0), ("fValue", 3.14159) }, NameValues(append));
            Assert.Equal(new[] { ("MAIN.fValue_db", 2.5), ("MAIN.nDint_db", -7.0) }, NameValues(update));
            Assert.Equal(new[] { 2.0, 3.0 }, NameValues(count).Select(r => r.Item2));
            Assert.Equal(new[] { "recent", "MAIN.nCounter_db" }, NameValues(time).Select(r => r.Item1));
        }

        // ST_Record array element: nId INT @0, fValue LREAL @8, sName STRING(20) @16, size 40
        private static byte[] Record(short id, double value, string name) => Bytes(id, new byte[6], value, (name, 21), new byte[3]);

        [Fact]
        public async Task Struct_array_rows_are_written_by_their_column_names()
        {
            string table = Table("\"ID\" SERIAL PRIMARY KEY, \"Num\" SMALLINT, \"Value\" DOUBLE PRECISION, \"Name\" VARCHAR(20)");

            // DBID, value handle, table, column names
            Status(await Call("PLCDbWriteStructAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes(1u, await AddValue(Bytes(Record(1, 1.25, "first"), Record(2, 2.5, "second"))), (table, 256), ("Num", 51), ("Value", 51), ("Name", 51))));

            Assert.Equal(new[] { (1, 1.25, "first"), (2, 2.5, "second") }, Query($"SELECT \"Num\", \"Value\", \"Name\" FROM \"{table}\" ORDER BY \"ID\"").Select(r => (Convert.ToInt32(r[0]), (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Rows_of_a_name_and_selected_columns_are_read_into_the_controller()
        {
            string table = StandardTable();
            Query($"INSERT INTO \"{table}\" (\"Timestamp\", \"Name\", \"Value\") VALUES ('2026-01-01 00:00:00', 'a', 1), ('2026-01-01 00:00:01', 'b', 2), ('2026-01-01 00:00:02', 'a', 3)");

            // DB name, table, DBID, order by (3 = Value), order type (1 = DESC); row: ID LINT, Timestamp DT, Name STRING(80), Value LREAL @96
            byte[] rows = await FetchRows(await Call("PLCDBReadAsync", PLCDBREAD, PLCDBIndexOffset.ADDITEM, Bytes(("a", 256), (table, 256), 1u, (short)3, (short)1), 18), 2, 2 * 104);
            // table, DBID, order type (1 = DESC), order by, pad, columns; row: Value LREAL, Name STRING(80), size 96
            byte[] columns = await FetchRows(await Call("PLCDBReadStructAsync", PLCDBREAD, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes((table, 256), 1u, (short)1, ("ID", 51), (byte)0, ("Value", 51), ("Name", 51)), 18), 3, 3 * 96);

            Assert.Equal(new[] { (3L, "a", 3.0), (1L, "a", 1.0) }, new[] { 0, 104 }.Select(o => (BitConverter.ToInt64(rows, o), PlcData.ReadString(rows, o + 12, 81), BitConverter.ToDouble(rows, o + 96))));
            Assert.Equal(new[] { (3.0, "a"), (2.0, "b"), (1.0, "a") }, new[] { 0, 96, 192 }.Select(o => (BitConverter.ToDouble(columns, o), PlcData.ReadString(columns, o + 8, 81))));
        }

        /// <summary>
        /// Stores the value rows and the parameter list (PLCDBCommandPara: DBID, value handle, then per
        /// parameter name, size, type, 2 pad bytes) and returns the parameter list handle.
        /// </summary>
        private async Task<uint> AddParameters(byte[] rows, params (string Name, uint Size, short Type)[] parameters)
        {
            var info = new ReadWriteCallbackInfo(Bytes(new object[] { 1u, await AddValue(rows) }.Concat(parameters.SelectMany(p => new object[] { (p.Name, 256), p.Size, p.Type, (short)0 })).ToArray()),
                new ST_ADSInfo(E_ADSType.eADS_ReadWrite, new AmsAddress(AmsNetId.Local, 0), 1, PLCDBCOMMAND, 0, 4, 0));
            return U32(await _fx.Server.Server.PLCDBCommandAddParaListAsync(info), 0);
        }

        private Task<AdsReqResponse> Command(uint handle, string sql) => Call("PLCDBCommandAsync", PLCDBCMDEXECUTE, handle, Encoding.UTF8.GetBytes(sql));

        // command rows: a DINT @0, b LREAL @8, c STRING(20) @16, size 40
        private static byte[] CmdRow(int a, double b, string c) => Bytes(a, new byte[4], b, (c, 21), new byte[3]);
        private static readonly (string, uint, short)[] CmdParameters = { ("a", 4, 4), ("b", 8, 11), ("c", 21, 12) };

        [Fact]
        public async Task Parameterised_command_runs_per_value_row_and_bulk_insert_loads_all_rows()
        {
            string command = Table("\"A\" INT, \"B\" DOUBLE PRECISION, \"C\" VARCHAR(20)"), bulk = Table("a INT, b DOUBLE PRECISION, c VARCHAR(20)");
            byte[] rows = Bytes(CmdRow(1, 1.5, "one"), CmdRow(2, 2.5, "two"));

            // placeholders in another order than the parameters, a quoted one among them
            Status(await Command(await AddParameters(rows, CmdParameters), $"INSERT INTO \"{command}\" (\"C\", \"A\", \"B\") VALUES ('{{c}}', {{a}}, {{b}})"));
            Status(await Command(await AddParameters(rows, CmdParameters), "SQLBULK<INSERT>#" + bulk));

            Assert.Equal(new[] { (1, 1.5, "one"), (2, 2.5, "two") }, Query($"SELECT \"A\", \"B\", \"C\" FROM \"{command}\" ORDER BY 1").Select(r => ((int)r[0], (double)r[1], (string)r[2])));
            Assert.Equal(new[] { (1, 1.5, "one"), (2, 2.5, "two") }, Query($"SELECT a, b, c FROM \"{bulk}\" ORDER BY 1").Select(r => ((int)r[0], (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Table_and_database_are_created_as_the_controller_describes_them()
        {
            string table = Table(null), database = UniqueName("tcdbsrv_");
            // per column: name, property, length, type (0 BigInt, 12 NVarChar, 6 Float, 8 DateTime), attributes
            byte[] Column(string name, string property, uint length, ushort type) => Bytes((name, 51), (property, 81), length, type, (short)0);

            Status(await Call("PLCDBTableCreateAsync", PLCDBCREATETABLE, 1, Bytes((table, 256), Column("ID", "IDENTITY(1,1)", 8, 0), Column("Name", "", 80, 12), Column("Value", "", 8, 6), Column("Stamp", "", 4, 8))));
            // version, type NpgSql_Postgres, server, database, port, user, password, authentication
            AdsReqResponse created = await Call("CreateAsyncDb", PLCDBCREATEDATABASE, 0, Bytes((short)1, (short)E_DatabaseType.NpgSql_Postgres, (PostgreSqlServerFixture.Setting("Host"), 256), (database, 256),
                uint.Parse(PostgreSqlServerFixture.Setting("Port")), (PostgreSqlServerFixture.Setting("Username"), 256), (PostgreSqlServerFixture.Setting("Password"), 256), true));
            bool exists = Query("SELECT 1 FROM pg_database WHERE datname = @p0", database).Count == 1;
            if (exists)
                Query($"DROP DATABASE \"{database}\"");

            Status(created);
            Assert.True(exists);
            // IDENTITY becomes a bigserial column, whose default is its sequence
            Assert.Equal(new[] { "ID bigint True", "Name character varying80 False", "Value double precision False", "Stamp timestamp without time zone False" },
                Query("SELECT column_name, data_type, character_maximum_length, coalesce(column_default LIKE 'nextval%', false) FROM information_schema.columns WHERE table_name = @p0 ORDER BY ordinal_position", table)
                    .Select(r => $"{r[0]} {r[1]}{(r[2] is DBNull ? "" : r[2])} {r[3]}"));
        }

        /// <summary>
        /// Schema records of the reply: name[128], type[16], length, read-only flag.
        /// </summary>
        private static IEnumerable<string> SchemaRecords(byte[] data)
            => Enumerable.Range(0, data.Length / 149).Select(i => i * 149).Where(o => data[o] != 0)
                .Select(o => $"{PlcData.ReadString(data, o, 128)} {PlcData.ReadString(data, o + 128, 16)} {BitConverter.ToInt32(data, o + 144)}");

        private const short Input = 0, Output = 1, InputOutput = 2, Integer = 1, TinyInt = 3, Float = 6, NText = 9, NVarChar = 12;

        // per parameter: direction, column type, size, name, pad
        private static byte[] SpParameters(params (short Direction, short Type, uint Size, string Name)[] parameters)
            => parameters.SelectMany(p => Bytes(p.Direction, p.Type, p.Size, (p.Name, 51), (byte)0)).ToArray();

        private static readonly byte[] SpAbc = SpParameters((Input, Integer, 4, "a"), (InputOutput, Float, 8, "b"), (Output, NVarChar, 21, "c"));

        /// <summary>
        /// A procedure with an input, an input/output and an output parameter; CALL returns the
        /// output values as its row.
        /// </summary>
        private string Procedure()
        {
            string name = UniqueName("p");
            Query($"CREATE PROCEDURE \"{name}\" (IN a INT, INOUT b DOUBLE PRECISION, OUT c VARCHAR) LANGUAGE plpgsql AS $$ BEGIN b := b * a; c := 'n' || a; END $$");
            _drop.Add($"DROP PROCEDURE IF EXISTS \"{name}\"");
            return name;
        }

        [Fact]
        public async Task Table_and_stored_procedure_schemas_are_read_into_the_controller()
        {
            string table = StandardTable(), procedure = Procedure();

            // DBID, table name only, name
            AdsReqResponse t = await Call("SQLGetTableSchemaAsync", DBINFO, SQLDBInfoIndexTable.DBInfo_GetTableXYSchema, Bytes(1u, true, table), 10 * 149);
            // DBID, name, parameters
            AdsReqResponse p = await Call("SQLGetTableSchemaSPAsync", DBINFO, SQLDBInfoIndexTable.DBInfo_GetStoredProcedureNameSchema, Bytes(1u, (procedure, 256), SpAbc), 10 * 149);

            Assert.Equal(AdsErrorCode.NoError, t.ADSReturnCode);
            Assert.Equal(new[] { "ID Int64 8", "Timestamp DateTime 4", "Name String 81", "Value Double 8" }, SchemaRecords(t.GetBytes()));
            Assert.Equal(AdsErrorCode.NoError, p.ADSReturnCode);
            Assert.Equal(new[] { "b Double 8", "c String 256" }, SchemaRecords(p.GetBytes()));
        }

        // parameter values a DINT @0, b LREAL, c STRING(20) at alignment 8; SQLSTOREDPROC with the
        // row CALL returns (b, c), SQLSTOREDPROCVOID without rows
        [Theory]
        [InlineData(SQLSTOREDPROC)]
        [InlineData(SQLSTOREDPROCVOID)]
        public async Task Stored_procedure_runs_with_input_and_output_parameters_and_its_values_are_read(uint group)
        {
            string procedure = Procedure();
            uint connection = await Open(1);
            // SQLSPNEWCONFIG: name, connection handle, pad, parameters
            uint sp = U32(await Call("SqlSpCreateNewConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPNEWCONFIG, Bytes((procedure, 256), connection, 0u, SpAbc), 4), 0);
            byte[] data = new byte[40];
            BitConverter.GetBytes(3).CopyTo(data, 0);
            BitConverter.GetBytes(1.5).CopyTo(data, 8);

            AdsReqResponse r = await Call("SqlStoredProceduresAsync", group, sp, data, 18);
            byte[] rows = group == SQLSTOREDPROCVOID ? null : await FetchRows(r, 1, 8 + 256);
            // thread key, byte alignment
            byte[] values = (await Call("SQLSPGetValuesAsync", SQLGETSTOREDPROCVAL, 0, Bytes(U32(r, 4), (byte)8), 40)).GetBytes();
            await Call("SqlSpReleaseConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPRELEASECONFIG, Bytes(sp), 0);
            Status(await Close(connection));

            if (rows == null)
                Status(r);
            else
                Assert.Equal((4.5, "n3"), (BitConverter.ToDouble(rows, 0), PlcData.ReadString(rows, 8, 256)));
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
            string procedure = UniqueName("p");
            Query($"CREATE PROCEDURE \"{procedure}\" (IN a INT, INOUT b DOUBLE PRECISION, IN s VARCHAR, OUT c VARCHAR) LANGUAGE plpgsql AS $$ BEGIN b := b * a; c := s || a; END $$");
            _drop.Add($"DROP PROCEDURE IF EXISTS \"{procedure}\"");
            // DBID, parameter count, name, parameters
            byte[] request = Bytes(1u, 4u, (procedure, 256), Tc2Parameter(new byte[] { 3 }, "a", 1, TinyInt, Input), Tc2Parameter(BitConverter.GetBytes(1.5), "b", 8, Float, InputOutput),
                Tc2Parameter(PlcData.String("x", 21), "s", 21, NText, Input), Tc2Parameter(new byte[0], "c", 21, NVarChar, Output));
            MethodInfo run = typeof(TcDbServer).GetMethod("Tc2StoredProcedures", BindingFlags.Instance | BindingFlags.NonPublic)!;
            MethodInfo read = typeof(TcDbServer).GetMethod("Tc2ReadStoredProcedureReturnValues", BindingFlags.Instance | BindingFlags.NonPublic)!;

            byte[] reply = (byte[])run.Invoke(_fx.Server.Server, new object[] { request, 77u, new AmsAddress(AmsNetId.Local, 851) });
            byte[] ReadValue(int length) => (byte[])read.Invoke(_fx.Server.Server, new object[] { 77u, length, null });

            // error code, key
            Assert.Equal((0u, 77u), (BitConverter.ToUInt32(reply, 0), BitConverter.ToUInt32(reply, 4)));
            Assert.Equal(4.5, BitConverter.ToDouble(ReadValue(8)));
            Assert.Equal("x3", PlcData.ReadString(ReadValue(21), 0, 21));
        }

        [Fact]
        public async Task Stored_procedure_returns_the_rows_of_its_cursor_parameter()
        {
            string procedure = UniqueName("p");
            Query($"CREATE PROCEDURE \"{procedure}\" (IN a INT, INOUT cur REFCURSOR) LANGUAGE plpgsql AS $$ BEGIN OPEN cur FOR SELECT g::BIGINT FROM generate_series(1, a) g; END $$");
            _drop.Add($"DROP PROCEDURE IF EXISTS \"{procedure}\"");
            uint connection = await Open(1);
            // the cursor parameter (direction 4, type 19 RefCursor) takes no value; the server names the cursor and fetches it
            uint sp = U32(await Call("SqlSpCreateNewConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPNEWCONFIG, Bytes((procedure, 256), connection, 0u, SpParameters((Input, Integer, 4, "a"), (4, 19, 81, "cur"))), 4), 0);

            byte[] rows = await FetchRows(await Call("SqlStoredProceduresAsync", SQLSTOREDPROC, sp, BitConverter.GetBytes(3), 18), 3, 24);
            await Call("SqlSpReleaseConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPRELEASECONFIG, Bytes(sp), 0);
            Status(await Close(connection));

            Assert.Equal(new long[] { 1, 2, 3 }, new[] { 0, 8, 16 }.Select(o => BitConverter.ToInt64(rows, o)));
        }

        private static (uint Handle, byte[] Data) Next(AmsTestPort port)
        {
            Assert.True(port.Samples.TryTake(out var sample, 10000), "no notification");
            return sample;
        }

        [Fact]
        public async Task Query_notification_sends_the_rows_in_samples_and_its_status_to_the_subscriber()
        {
            using var port = new AmsTestPort(_fx.Runtime);
            uint handle = U32(Status(await Call("SqlSelectNotificationConnectAsync", SELECTNOTIFICATION, 0, Bytes(1u), 14), AdsStatusReqResponse.E_Status.Running), 10);
            var (e1, hRows) = port.AddDeviceNotification(SELECTNOTIFICATION, handle, 8, 0);
            var (e2, hStatus) = port.AddDeviceNotification(SELECTNOTIFICATIONSTATUS, handle, 8, 0);
            Assert.Equal((AdsErrorCode.NoError, AdsErrorCode.NoError), (e1, e2));

            // connection handle, rows per sample, cycle time in ms, query
            Status(await Call("SqlSelectNotificationStartAsync", SELECTNOTIFICATION, 1, Bytes(handle, 2u, 10u, "SELECT generate_series(1, 3)::BIGINT")), AdsStatusReqResponse.E_Status.Running);

            var samples = Enumerable.Range(0, 5).Select(_ => Next(port)).ToList();
            // rows: the header of a stored result (handle, count), read as a controller reads results
            var rows = samples.Where(s => s.Handle == hRows).ToDictionary(s => BitConverter.ToUInt32(s.Data, 4), s => BitConverter.ToUInt32(s.Data, 0));
            byte[] firstRows = (await Call("ReadDataAsync", SQLDBREADDATA, 0, Bytes(rows[2], 0u, 2u, (byte)1, true), 16)).GetBytes();
            byte[] lastRow = (await Call("ReadDataAsync", SQLDBREADDATA, 0, Bytes(rows[1], 0u, 1u, (byte)1, true), 8)).GetBytes();
            // status: sample count, running, cancel, done, error
            var status = samples.Where(s => s.Handle == hStatus).Select(s => s.Data).ToList();
            Status(await Call("SqlSelectNotificationStopAsync", SELECTNOTIFICATION, 2, Bytes(handle)));
            port.DeleteDeviceNotification(hRows);
            port.DeleteDeviceNotification(hStatus);

            Assert.Equal(new long[] { 1, 2, 3 }, new[] { BitConverter.ToInt64(firstRows, 0), BitConverter.ToInt64(firstRows, 8), BitConverter.ToInt64(lastRow, 0) });
            Assert.Equal(3, status.Count);
            Assert.Contains(status, d => d.SequenceEqual(new byte[] { 3, 0, 0, 0, 0, 0, 1, 0 }));
        }

        [Fact]
        public async Task Wrong_password_and_unknown_objects_reach_the_controller_as_database_errors()
        {
            var login = Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(2u), 14), AdsStatusReqResponse.E_Status.Error);
            uint handle = await Open(1);
            var table = Status(await Cmd(handle, "SELECT * FROM no_such_table"), AdsStatusReqResponse.E_Status.Error);
            Status(await Close(handle));

            // SQLSTATE 28P01 (password authentication failed) and 42P01 (undefined table) by their classes 28 and 42
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 50).Value, login.ErrorID.Value);
            Assert.Contains("password authentication failed", login.ErrorMsg);
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 59).Value, table.ErrorID.Value);
        }
    }
}
