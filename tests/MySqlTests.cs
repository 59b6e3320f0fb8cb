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
    /// A runtime stand-in and an in-process server whose configuration has the MySQL/MariaDB
    /// database of TCDBSRV_MYSQL (DBID 1) and the same database with a wrong password (DBID 2).
    /// </summary>
    public sealed class MySqlServerFixture : IAsyncLifetime
    {
        public static readonly DbConnectionStringBuilder Settings = new DbConnectionStringBuilder
        {
            ConnectionString = Environment.GetEnvironmentVariable("TCDBSRV_MYSQL") ?? throw new InvalidOperationException("TCDBSRV_MYSQL (the test database's connection string, set by .ci/run) is not set")
        };

        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }

        public static string Setting(string key) => (string)Settings[key];

        private static Database MySqlDatabase(uint id, string password) => new Database
        {
            ID = id, Name = "MySQL" + id, DBType = E_DatabaseType.NET_MySQL, ServerName = Setting("Server"), Port = uint.Parse(Setting("Port")),
            DatabaseName = Setting("Database"), UserID = Setting("User"), Password = password, Authentication = true
        };

        public async Task InitializeAsync()
        {
            ServerPaths.ResetServerFiles();
            var cfg = new ConfigurationFile(ConfigurationTests.AppConfig(), ServerPaths.ConfigFile) { FileVersion = "2.1" };
            cfg.Config.DBSrvSettings = new ServerSettings(false);
            cfg.Config.DatabaseList.Add(1, MySqlDatabase(1, Setting("Password")));
            cfg.Config.DatabaseList.Add(2, MySqlDatabase(2, Setting("Password") + "-wrong"));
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
    /// The licensed jobs behind the licence check on a MySQL-type database (plug-in 001): the
    /// handlers are called with the bytes a controller sends.
    /// </summary>
    [Collection("Server")]
    public class MySqlTests : IClassFixture<MySqlServerFixture>, IDisposable
    {
        private const uint SQLDBCONOPEN = 0x10001101, SQLDBCONCLOSE = 0x10001102, SQLDBCMD = 0x10001200, SQLDBCMDNODATARETURN = 0x10001210,
            SQLSTOREDPROC = 0x10001300, SQLEXEC = 0x10001301, SQLGETSTOREDPROCVAL = 0x10001302, SQLSTOREDPROCVOID = 0x10001310, SQLSTOREDPROCCONFIGURATOR = 0x10001303,
            SQLDBREADDATA = 0x10001400, DBINFO = 0x10001500, PLCDBWRITE = 0x10002100, PLCDBREAD = 0x10002200,
            PLCDBCOMMAND = 0x10002500, PLCDBCMDEXECUTE = 0x10002501, PLCDBCREATETABLE = 0x10002301, PLCDBCREATEDATABASE = 0x10002302;
        private const short UPDATE = 0, APPEND = 1, RINGBUFFER_TIME = 2, RINGBUFFER_COUNT = 3;

        private readonly MySqlServerFixture _fx;
        private readonly List<string> _drop = new List<string>();

        public MySqlTests(MySqlServerFixture fx) => _fx = fx;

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

        private static readonly Type ConnectionType = Assembly.LoadFrom(Path.Combine(ServerPaths.PluginDir, "001_TF6420DBSrvDBTypeExtensionMySql", "MySqlConnector.dll")).GetType("MySqlConnector.MySqlConnection");

        /// <summary>
        /// Runs SQL on the test database with the driver the plug-in ships; values as parameters @p0, @p1, ...
        /// </summary>
        private static List<object[]> Query(string sql, params object[] values)
        {
            using var conn = (DbConnection)Activator.CreateInstance(ConnectionType, MySqlServerFixture.Settings.ConnectionString);
            conn.Open();
            using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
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

        /// <summary>
        /// Creates a table with a unique name that is dropped after the test.
        /// </summary>
        private string Table(string columns)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            if (columns != null)
                Query($"CREATE TABLE `{name}` ({columns})");
            _drop.Add($"DROP TABLE IF EXISTS `{name}`");
            return name;
        }

        private string StandardTable() => Table("ID BIGINT AUTO_INCREMENT PRIMARY KEY, Timestamp DATETIME, Name VARCHAR(80), Value DOUBLE");

        private async Task<uint> Open(uint dbId)
            => U32(Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(dbId), 14), AdsStatusReqResponse.E_Status.Running), 10);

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
        public async Task Connection_runs_commands_and_its_rows_are_read_into_the_controller()
        {
            string table = Table("ID INT PRIMARY KEY, Name VARCHAR(20), Value DOUBLE");
            uint handle = await Open(1);

            Status(await Cmd(handle, $"INSERT INTO `{table}` VALUES (1, 'one', 1.5), (2, 'two', 2.5)", SQLDBCMDNODATARETURN));
            // record with byte alignment 1: ID DINT, Name STRING(20), Value LREAL
            byte[] rows = await FetchRows(await Cmd(handle, $"SELECT ID, Name, Value FROM `{table}` ORDER BY ID"), 2, 2 * 33, 1);
            Status(await Call("SqlDbConClose", SQLDBCONCLOSE, 0, Bytes(handle)));

            Assert.Equal(new[] { (1, "one", 1.5), (2, "two", 2.5) }, new[] { 0, 33 }.Select(o => (BitConverter.ToInt32(rows, o), PlcData.ReadString(rows, o + 4, 21), BitConverter.ToDouble(rows, o + 25))));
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
            => Query($"SELECT Name, Value FROM `{table}` ORDER BY ID").Select(r => ((string)r[0], (double)r[1])).ToList();

        [Fact]
        public async Task Controller_values_are_written_in_append_and_update_mode()
        {
            string append = StandardTable(), update = StandardTable();

            await WriteByVar(append, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            // the server reads the controller value itself: DBID, NetID, port, connection type (1 bySymbolName), timeout,
            // ring-buffer parameter, table, symbol, DB name, index group, index offset, size, data type, bit size, write mode
            Status(await Call("PLCDBWriteBySymbolAsync", PLCDBWRITE, PLCDBIndexOffset.ADDITEMS,
                Bytes(1u, ("", 24), (ushort)851, (short)1, 5000u, 0u, (append, 256), ("MAIN.fValue", 256), ("fValue", 256), 0u, 0u, 0u, (short)0, (short)64, APPEND)));
            await WriteByVar(update, "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE);
            await WriteByVar(update, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);
            await WriteByVar(update, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE);

            Assert.Equal(new[] { ("MAIN.nCounter_db", 42.0), ("fValue", 3.14159) }, NameValues(append));
            Assert.Equal(new[] { ("MAIN.fValue_db", 2.5), ("MAIN.nDint_db", -7.0) }, NameValues(update));
        }

        [Fact]
        public async Task Ring_buffers_keep_the_newest_rows_by_count_and_by_time()
        {
            string count = StandardTable(), time = StandardTable();
            Query($"INSERT INTO `{time}` (Timestamp, Name, Value) VALUES (@p0, 'old', 1), (@p1, 'recent', 2)", DateTime.Now.AddHours(-2), DateTime.Now.AddSeconds(-30));

            foreach (short v in new short[] { 1, 2, 3 })
                await WriteByVar(count, "MAIN.nCounter", BitConverter.GetBytes(v), RINGBUFFER_COUNT, 2);
            await WriteByVar(time, "MAIN.nCounter", BitConverter.GetBytes((short)3), RINGBUFFER_TIME, 60);

            Assert.Equal(new[] { 2.0, 3.0 }, NameValues(count).Select(r => r.Item2));
            Assert.Equal(new[] { "recent", "MAIN.nCounter_db" }, NameValues(time).Select(r => r.Item1));
        }

        // ST_Record array element: nId INT @0, fValue LREAL @8, sName STRING(20) @16, size 40
        private static byte[] Record(short id, double value, string name) => Bytes(id, new byte[6], value, (name, 21), new byte[3]);

        [Fact]
        public async Task Struct_array_rows_are_written_by_their_column_names()
        {
            string table = Table("ID INT AUTO_INCREMENT PRIMARY KEY, Num SMALLINT, Value DOUBLE, Name VARCHAR(20)");

            // DBID, value handle, table, column names
            Status(await Call("PLCDbWriteStructAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes(1u, await AddValue(Bytes(Record(1, 1.25, "first"), Record(2, 2.5, "second"))), (table, 256), ("Num", 51), ("Value", 51), ("Name", 51))));

            Assert.Equal(new[] { (1, 1.25, "first"), (2, 2.5, "second") }, Query($"SELECT Num, Value, Name FROM `{table}` ORDER BY ID").Select(r => (Convert.ToInt32(r[0]), (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Rows_of_a_name_and_selected_columns_are_read_into_the_controller()
        {
            string table = StandardTable();
            Query($"INSERT INTO `{table}` (Timestamp, Name, Value) VALUES ('2026-01-01 00:00:00', 'a', 1), ('2026-01-01 00:00:01', 'b', 2), ('2026-01-01 00:00:02', 'a', 3)");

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
            string command = Table("A INT, B DOUBLE, C VARCHAR(20)"), bulk = Table("a INT, b DOUBLE, c VARCHAR(20)");
            byte[] rows = Bytes(CmdRow(1, 1.5, "one"), CmdRow(2, 2.5, "two"));

            // placeholders in another order than the parameters, a quoted one among them
            Status(await Command(await AddParameters(rows, CmdParameters), $"INSERT INTO `{command}` (C, A, B) VALUES ('{{c}}', {{a}}, {{b}})"));
            Status(await Command(await AddParameters(rows, CmdParameters), "SQLBULK<INSERT>#" + bulk));

            foreach (string table in new[] { command, bulk })
                Assert.Equal(new[] { (1, 1.5, "one"), (2, 2.5, "two") }, Query($"SELECT A, B, C FROM `{table}` ORDER BY A").Select(r => ((int)r[0], (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Table_and_database_are_created_as_the_controller_describes_them()
        {
            string table = Table(null), database = "tcdbsrv_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            _drop.Add($"DROP DATABASE IF EXISTS `{database}`");
            // per column: name, property, length, type (0 BigInt, 12 NVarChar, 6 Float, 8 DateTime), attributes
            byte[] Column(string name, string property, uint length, ushort type) => Bytes((name, 51), (property, 81), length, type, (short)0);

            Status(await Call("PLCDBTableCreateAsync", PLCDBCREATETABLE, 1, Bytes((table, 256), Column("ID", "IDENTITY(1,1)", 8, 0), Column("Name", "", 80, 12), Column("Value", "", 8, 6), Column("Stamp", "", 4, 8))));
            // version, type NET_MySQL, server, database, port, user, password, authentication
            Status(await Call("CreateAsyncDb", PLCDBCREATEDATABASE, 0, Bytes((short)1, (short)E_DatabaseType.NET_MySQL, (MySqlServerFixture.Setting("Server"), 256), (database, 256),
                uint.Parse(MySqlServerFixture.Setting("Port")), (MySqlServerFixture.Setting("User"), 256), (MySqlServerFixture.Setting("Password"), 256), true)));

            Assert.Equal(new[] { "ID bigint auto_increment", "Name varchar80 ", "Value double ", "Stamp datetime " },
                Query("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, EXTRA FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @p0 ORDER BY ORDINAL_POSITION", table)
                    .Select(r => $"{r[0]} {r[1]}{(r[2] is DBNull ? "" : r[2])} {r[3]}"));
            Assert.Single(Query("SELECT 1 FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @p0", database));
        }

        /// <summary>
        /// Schema records of the reply: name[128], type[16], length, read-only flag.
        /// </summary>
        private static IEnumerable<string> SchemaRecords(byte[] data)
            => Enumerable.Range(0, data.Length / 149).Select(i => i * 149).Where(o => data[o] != 0)
                .Select(o => $"{PlcData.ReadString(data, o, 128)} {PlcData.ReadString(data, o + 128, 16)} {BitConverter.ToInt32(data, o + 144)}");

        [Fact]
        public async Task Table_schema_is_read_into_the_controller()
        {
            string table = StandardTable();

            // DBID, table name only, name
            AdsReqResponse r = await Call("SQLGetTableSchemaAsync", DBINFO, SQLDBInfoIndexTable.DBInfo_GetTableXYSchema, Bytes(1u, true, table), 10 * 149);

            Assert.Equal(AdsErrorCode.NoError, r.ADSReturnCode);
            Assert.Equal(new[] { "ID Int64 8", "Timestamp DateTime 4", "Name String 81", "Value Double 8" }, SchemaRecords(r.GetBytes()));
        }

        private const short Input = 0, Output = 1, InputOutput = 2, Integer = 1, Float = 6, NVarChar = 12;

        // per parameter: direction, column type, size, name, pad
        private static byte[] SpParameters(params (short Direction, short Type, uint Size, string Name)[] parameters)
            => parameters.SelectMany(p => Bytes(p.Direction, p.Type, p.Size, (p.Name, 51), (byte)0)).ToArray();

        private static readonly byte[] SpAbc = SpParameters((Input, Integer, 4, "a"), (InputOutput, Float, 8, "b"), (Output, NVarChar, 21, "c"));

        private string Procedure()
        {
            string name = "p" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Query($"CREATE PROCEDURE `{name}` (IN a INT, INOUT b DOUBLE, OUT c VARCHAR(20)) BEGIN SET b = b * a; SET c = CONCAT('n', a); SELECT a AS A, b AS B; END");
            _drop.Add($"DROP PROCEDURE IF EXISTS `{name}`");
            return name;
        }

        // parameter values a DINT @0, b LREAL, c STRING(20) at the alignment of the group:
        // SQLSTOREDPROC alignment 8 with the result rows, the configurator's group alignment 1, SQLSTOREDPROCVOID no rows
        [Theory]
        [InlineData(SQLSTOREDPROC, 8, 8, 16, 40)]
        [InlineData(SQLSTOREDPROCCONFIGURATOR, 1, 4, 12, 33)]
        [InlineData(SQLSTOREDPROCVOID, 8, 8, 16, 40)]
        public async Task Stored_procedure_runs_with_input_and_output_parameters_and_its_values_are_read(uint group, byte align, int b, int c, int size)
        {
            string procedure = Procedure();
            uint connection = await Open(1);
            // SQLSPNEWCONFIG: name, connection handle, pad, parameters
            uint sp = U32(await Call("SqlSpCreateNewConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPNEWCONFIG, Bytes((procedure, 256), connection, 0u, SpAbc), 4), 0);
            byte[] data = new byte[size];
            BitConverter.GetBytes(3).CopyTo(data, 0);
            BitConverter.GetBytes(1.5).CopyTo(data, b);

            AdsReqResponse r = await Call("SqlStoredProceduresAsync", group, sp, data, 18);
            byte[] rows = group == SQLSTOREDPROCVOID ? null : await FetchRows(r, 1, 16);
            // thread key, byte alignment
            byte[] values = (await Call("SQLSPGetValuesAsync", SQLGETSTOREDPROCVAL, 0, Bytes(U32(r, 4), align), 40)).GetBytes();
            await Call("SqlSpReleaseConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPRELEASECONFIG, Bytes(sp), 0);

            if (rows == null)
                Status(r);
            else
                Assert.Equal((3, 4.5), (BitConverter.ToInt32(rows, 0), BitConverter.ToDouble(rows, 8)));
            Assert.Equal((3, 4.5, "n3"), (BitConverter.ToInt32(values, 0), BitConverter.ToDouble(values, b), PlcData.ReadString(values, c, 21)));
            Assert.Null(_fx.Server.Server.SPConfigList.GetValue(sp));
        }

        [Fact]
        public async Task Stored_procedure_schema_is_read_into_the_controller()
        {
            string procedure = Procedure();

            // DBID, name, parameters
            AdsReqResponse r = await Call("SQLGetTableSchemaSPAsync", DBINFO, SQLDBInfoIndexTable.DBInfo_GetStoredProcedureNameSchema, Bytes(1u, (procedure, 256), SpAbc), 10 * 149);

            Assert.Equal(AdsErrorCode.NoError, r.ADSReturnCode);
            Assert.Equal(new[] { "A Int32 4", "B Double 8" }, SchemaRecords(r.GetBytes()));
        }

        [Fact]
        public async Task Wrong_password_and_unknown_objects_reach_the_controller_as_database_errors()
        {
            var login = Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(2u), 14), AdsStatusReqResponse.E_Status.Error);
            uint handle = await Open(1);
            var table = Status(await Cmd(handle, "SELECT * FROM no_such_table"), AdsStatusReqResponse.E_Status.Error);
            // a stored procedure the server does not know
            uint sp = U32(await Call("SqlSpCreateNewConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPNEWCONFIG, Bytes(("no_such_procedure", 256), handle, 0u, SpAbc), 4), 0);
            var procedure = Status(await Call("SqlStoredProceduresAsync", SQLSTOREDPROC, sp, new byte[40], 18), AdsStatusReqResponse.E_Status.Error);

            // MySQL errors 1045 (access denied) and 1146 (no such table) are the database errors 50 and 61
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 50).Value, login.ErrorID.Value);
            Assert.Contains("Access denied", login.ErrorMsg);
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 61).Value, table.ErrorID.Value);
            Assert.Equal(HRESULT.E_Facility.eTcDBSrv_DB, new HRESULT(procedure.ErrorID.Value).Facility);
        }
    }
}
