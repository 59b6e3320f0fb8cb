using Microsoft.Data.Sqlite;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Core.Server;
using TwinCAT.Ads;
using TwinCAT.Ams;
using Xunit;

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
        public string DbFile { get; } = Path.Combine(TestPaths.NewTempDir(), "plc.db");

        public async Task InitializeAsync()
        {
            string dir = Path.GetDirectoryName(DbFile);
            Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
            File.WriteAllText(ServerPaths.ConfigFile, $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<Configuration>
	<Header><Configurator>test</Configurator><Timestamp>2026-01-01T00:00:00</Timestamp><FileVersion>2.1</FileVersion><TargetSystemNetID>127.0.0.1.1.1</TargetSystemNetID></Header>
	<GlobalConfig><GCfg Name=""LogMode"">1</GCfg><GCfg Name=""LogPath"">{dir}</GCfg><GCfg Name=""MaxLogFileSize"">10</GCfg><GCfg Name=""DBCommandTimeout"">30</GCfg><GCfg Name=""MaxStringLength"">256</GCfg><GCfg Name=""AdsStringEncoding"">UTF-8</GCfg></GlobalConfig>
	<BaseConfig><DataStores><Databases><Database Type=""18"" Name=""SQLiteDB""><DBId>1</DBId><DBServer>{DbFile}</DBServer></Database></Databases></DataStores></BaseConfig>
</Configuration>");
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
    /// The licensed PLC data jobs (write, read, parameterised commands) behind the licence check:
    /// the handlers are called with the bytes a controller sends.
    /// </summary>
    [Collection("Server")]
    public class PlcDbJobsTests : IClassFixture<PlcDbServerFixture>
    {
        private const uint PLCDBWRITE = 0x10002100, PLCDBREAD = 0x10002200, PLCDBCOMMAND = 0x10002500, PLCDBCMDEXECUTE = 0x10002501;
        private const short UPDATE = 0, APPEND = 1, RINGBUFFER_TIME = 2, RINGBUFFER_COUNT = 3;

        private readonly PlcDbServerFixture _fx;

        public PlcDbJobsTests(PlcDbServerFixture fx) => _fx = fx;

        /// <summary>
        /// Request bytes as the controller lays them out: uint/int 4, short/ushort 2, double 8,
        /// bool/byte 1, (text, length) a fixed string field, byte[] as is.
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
                    case byte[] a: w.Write(a); break;
                    default: throw new ArgumentException(f.GetType().Name);
                }
            }
            return ms.ToArray();
        }

        private Task<AdsReqResponse> Call(string handler, uint group, uint offset, byte[] data, uint readLength = 10)
            => _fx.Server.InvokeHandlerAsync(handler, group, offset, data, readLength);

        private List<object[]> Query(string sql)
        {
            using var conn = new SqliteConnection($"Data Source={_fx.DbFile};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        private string StandardTable()
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Query($"CREATE TABLE \"{name}\" (ID INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp DATETIME, Name NVARCHAR(80), Value FLOAT)");
            return name;
        }

        /// <summary>
        /// Stores a value buffer (PLCDBWrite / ADDITEM) and returns its handle.
        /// </summary>
        private async Task<uint> AddValue(byte[] value)
        {
            AdsReqResponse r = await Call("PLCDBWriteAddValueList", PLCDBWRITE, PLCDBIndexOffset.ADDITEM, value, 4);
            return BitConverter.ToUInt32(r.GetBytes(), 0);
        }

        private static void AssertDone(AdsReqResponse r, AdsStatusReqResponse.E_Status status = AdsStatusReqResponse.E_Status.Done)
        {
            var s = Assert.IsType<AdsStatusReqResponse>(r);
            Assert.True(s.Status == status, $"status {s.Status}, error 0x{s.ErrorID.Value:X8} {s.ErrorMsg}");
        }

        // tDBWrite_Header: DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, DB name, table
        private async Task<AdsReqResponse> WriteByVar(string table, string symbol, byte[] value, short mode, uint ringPara = 0)
            => await Call("PLCDbWriteAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR,
                Bytes(1u, await AddValue(value), ringPara, (ushort)851, mode, (symbol, 256), (symbol + "_db", 256), (table, 256)));

        private const string Ts = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        [Fact]
        public async Task Value_row_is_appended_with_the_symbol_type_read_from_the_controller()
        {
            string table = StandardTable();

            AssertDone(await WriteByVar(table, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND));
            AssertDone(await WriteByVar(table, "MAIN.nCounter", BitConverter.GetBytes((short)43), APPEND));

            var rows = Query($"SELECT Name, Value FROM \"{table}\" ORDER BY ID");
            Assert.Equal(new[] { "MAIN.nCounter_db", "MAIN.nCounter_db" }, rows.Select(r => (string)r[0]));
            Assert.Equal(new[] { 42.0, 43.0 }, rows.Select(r => Convert.ToDouble(r[1])));
        }

        [Fact]
        public async Task Update_mode_inserts_the_row_of_a_new_name_and_then_updates_it()
        {
            string table = StandardTable();

            AssertDone(await WriteByVar(table, "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE));
            AssertDone(await WriteByVar(table, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE));
            AssertDone(await WriteByVar(table, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE));

            var rows = Query($"SELECT Name, Value FROM \"{table}\" ORDER BY ID");
            Assert.Equal(new[] { ("MAIN.fValue_db", 2.5), ("MAIN.nDint_db", -7.0) }, rows.Select(r => ((string)r[0], Convert.ToDouble(r[1]))));
        }

        [Fact]
        public async Task Count_ring_buffer_keeps_the_newest_rows()
        {
            string table = StandardTable();

            foreach (short v in new short[] { 1, 2, 3 })
                AssertDone(await WriteByVar(table, "MAIN.nCounter", BitConverter.GetBytes(v), RINGBUFFER_COUNT, 2));

            Assert.Equal(new[] { 2.0, 3.0 }, Query($"SELECT Value FROM \"{table}\" ORDER BY ID").Select(r => Convert.ToDouble(r[0])));
        }

        [Fact]
        public async Task Time_ring_buffer_deletes_rows_older_than_the_parameter()
        {
            string table = StandardTable();
            Query($"INSERT INTO \"{table}\" (Timestamp, Name, Value) VALUES ('{DateTime.Now.AddHours(-2).ToString(Ts)}', 'old', 1), ('{DateTime.Now.AddSeconds(-30).ToString(Ts)}', 'recent', 2)");

            AssertDone(await WriteByVar(table, "MAIN.nCounter", BitConverter.GetBytes((short)3), RINGBUFFER_TIME, 60));

            Assert.Equal(new[] { "recent", "MAIN.nCounter_db" }, Query($"SELECT Name FROM \"{table}\" ORDER BY ID").Select(r => (string)r[0]));
        }

        // ST_Record array element: nId INT @0, fValue LREAL @8, sName STRING(20) @16, size 40
        private static byte[] Record(short id, double value, string name) => Bytes(id, new byte[6], value, (name, 21), new byte[3]);

        [Fact]
        public async Task Struct_array_rows_are_written_by_their_column_names()
        {
            string table = "s" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Query($"CREATE TABLE \"{table}\" (ID INTEGER PRIMARY KEY AUTOINCREMENT, Num SMALLINT, Value FLOAT, Name NVARCHAR(20))");
            byte[] records = Bytes(Record(1, 1.25, "first"), Record(2, 2.5, "second"));

            // DBID, value handle, table, column names
            AssertDone(await Call("PLCDbWriteStructAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYSTRUCT, Bytes(1u, await AddValue(records), (table, 256), ("Num", 51), ("Value", 51), ("Name", 51))));

            var rows = Query($"SELECT Num, Value, Name FROM \"{table}\" ORDER BY ID");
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

            AssertDone(await Call("PLCDBWriteBySymbolAsync", PLCDBWRITE, PLCDBIndexOffset.ADDITEMS,
                Bytes(1u, ("", 24), (ushort)851, connectionType, 5000u, 0u, (table, 256), ("MAIN.fValue", 256), ("fValue", 256), group, offset, size, dataType, (short)64, APPEND)));

            Assert.Equal(new object[] { "fValue", 3.14159 }, Query($"SELECT Name, Value FROM \"{table}\"").Single());
        }

        /// <summary>
        /// The controller fetches the rows of a result handle (SQLSELECT: handle, index, count, alignment, release).
        /// </summary>
        private async Task<byte[]> FetchRows(AdsReqResponse r, uint count, uint readLength)
        {
            AssertDone(r, AdsStatusReqResponse.E_Status.Done_WithData);
            byte[] header = r.GetBytes();
            Assert.Equal(count, BitConverter.ToUInt32(header, 14));
            AdsReqResponse rows = await Call("ReadDataAsync", 0x10001400, 0, Bytes(BitConverter.ToUInt32(header, 10), 0u, count, (byte)8, true), readLength);
            Assert.Equal(AdsErrorCode.NoError, rows.ADSReturnCode);
            return rows.GetBytes();
        }

        [Fact]
        public async Task Rows_of_a_name_are_read_into_the_controller_in_the_asked_order()
        {
            string table = StandardTable();
            Query($"INSERT INTO \"{table}\" (Timestamp, Name, Value) VALUES ('2026-01-01 00:00:00', 'a', 1), ('2026-01-01 00:00:01', 'b', 2), ('2026-01-01 00:00:02', 'a', 3)");

            // DB name, table, DBID, order by (3 = Value), order type (1 = DESC); row: ID LINT, Timestamp DT, Name STRING(80), Value LREAL @96
            byte[] data = await FetchRows(await Call("PLCDBReadAsync", PLCDBREAD, PLCDBIndexOffset.ADDITEM, Bytes(("a", 256), (table, 256), 1u, (short)3, (short)1), 18), 2, 2 * 104);

            Assert.Equal(new[] { (3L, "a", 3.0), (1L, "a", 1.0) }, new[] { 0, 104 }.Select(o => (BitConverter.ToInt64(data, o), PlcData.ReadString(data, o + 12, 81), BitConverter.ToDouble(data, o + 96))));
        }

        [Fact]
        public async Task Selected_columns_are_read_into_a_struct_array()
        {
            string table = StandardTable();
            Query($"INSERT INTO \"{table}\" (Timestamp, Name, Value) VALUES ('2026-01-01 00:00:00', 'a', 1.5), ('2026-01-01 00:00:01', 'b', 2.5)");

            // table, DBID, order type (1 = DESC), order by, pad, columns; row: Value LREAL, Name STRING(80), size 96
            byte[] data = await FetchRows(await Call("PLCDBReadStructAsync", PLCDBREAD, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes((table, 256), 1u, (short)1, ("ID", 51), (byte)0, ("Value", 51), ("Name", 51)), 18), 2, 2 * 96);

            Assert.Equal(new[] { (2.5, "b"), (1.5, "a") }, new[] { 0, 96 }.Select(o => (BitConverter.ToDouble(data, o), PlcData.ReadString(data, o + 8, 81))));
        }

        /// <summary>
        /// Stores the value rows and the parameter list (PLCDBCommandPara: DBID, value handle, then per
        /// parameter name, size, type, 2 pad bytes) and returns the parameter list handle.
        /// </summary>
        private async Task<uint> AddParameters(byte[] rows, params (string Name, uint Size, short Type)[] parameters)
        {
            var info = new ReadWriteCallbackInfo(Bytes(new object[] { 1u, await AddValue(rows) }.Concat(parameters.SelectMany(p => new object[] { (p.Name, 256), p.Size, p.Type, (short)0 })).ToArray()),
                new ST_ADSInfo(E_ADSType.eADS_ReadWrite, new AmsAddress(AmsNetId.Local, 0), 1, PLCDBCOMMAND, 0, 4, 0));
            AdsReqResponse r = await _fx.Server.Server.PLCDBCommandAddParaListAsync(info);
            return BitConverter.ToUInt32(r.GetBytes(), 0);
        }

        private static byte[] Text(string s) => System.Text.Encoding.UTF8.GetBytes(s);

        // command rows: a DINT @0, b LREAL @8, c STRING(20) @16, size 40
        private static byte[] CmdRow(int a, double b, string c) => Bytes(a, new byte[4], b, (c, 21), new byte[3]);
        private static readonly (string, uint, short)[] CmdParameters = { ("a", 4, 4), ("b", 8, 11), ("c", 21, 12) };

        [Fact]
        public async Task Parameterised_command_runs_once_per_value_row()
        {
            string table = "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Query($"CREATE TABLE \"{table}\" (C TEXT, A INTEGER, B FLOAT, D BLOB)");
            // the rows also carry d ARRAY[0..3] OF BYTE @37, size 48
            byte[] Row(int a, double b, string c, byte d) => Bytes(a, new byte[4], b, (c, 21), new byte[] { d, d, d, d }, new byte[7]);
            uint handle = await AddParameters(Bytes(Row(1, 1.5, "one", 1), Row(2, 2.5, "two", 2), Row(3, 3.5, "three", 3)), CmdParameters.Append(("d", 4u, (short)13)).ToArray());

            // placeholders in another order than the parameters
            AssertDone(await Call("PLCDBCommandAsync", PLCDBCMDEXECUTE, handle, Text($"INSERT INTO \"{table}\" (C, A, B, D) VALUES ({{c}}, {{a}}, {{b}}, {{d}})")));

            Assert.Equal(new[] { ("one", 1L, 1.5, "01010101"), ("two", 2L, 2.5, "02020202"), ("three", 3L, 3.5, "03030303") },
                Query($"SELECT C, A, B, D FROM \"{table}\" ORDER BY A").Select(r => ((string)r[0], (long)r[1], (double)r[2], Convert.ToHexString((byte[])r[3]))));
        }

        [Fact]
        public async Task Bulk_insert_writes_all_value_rows_into_the_named_table()
        {
            string table = "b" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Query($"CREATE TABLE \"{table}\" (a INTEGER, b FLOAT, c TEXT)");
            uint handle = await AddParameters(Bytes(CmdRow(1, 1.5, "one"), CmdRow(2, 2.5, "two")), CmdParameters);

            AssertDone(await Call("PLCDBCommandAsync", PLCDBCMDEXECUTE, handle, Text("SQLBULK<INSERT>#" + table)));

            Assert.Equal(new[] { (1L, 1.5, "one"), (2L, 2.5, "two") }, Query($"SELECT a, b, c FROM \"{table}\" ORDER BY a").Select(r => ((long)r[0], (double)r[1], (string)r[2])));
        }

        [Fact]
        public async Task Unknown_database_or_handle_bad_sql_and_short_requests_end_in_an_error_status()
        {
            string table = StandardTable();
            async Task Error(string handler, uint group, uint offset, byte[] data)
            {
                var s = Assert.IsType<AdsStatusReqResponse>(await Call(handler, group, offset, data));
                Assert.Equal(AdsStatusReqResponse.E_Status.Error, s.Status);
                Assert.NotEqual(0, s.ErrorID.Value);
            }

            // unknown DB id
            await Error("PLCDbWriteAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR, Bytes(99u, await AddValue(new byte[2]), 0u, (ushort)851, APPEND, ("MAIN.nCounter", 256), ("n", 256), (table, 256)));
            await Error("PLCDBReadAsync", PLCDBREAD, PLCDBIndexOffset.ADDITEM, Bytes(("n", 256), (table, 256), 99u, (short)0, (short)0));
            // unknown value handle and parameter list handle
            await Error("PLCDbWriteStructAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYSTRUCT, Bytes(1u, 12345u, (table, 256), ("Value", 51)));
            await Error("PLCDBCommandAsync", PLCDBCMDEXECUTE, 12345u, Text("SELECT 1"));
            // bad SQL statement
            await Error("PLCDBCommandAsync", PLCDBCMDEXECUTE, await AddParameters(CmdRow(1, 1, "x"), CmdParameters), Text("INSERT INTO nosuchtable VALUES ({a})"));
            // too-short requests
            await Error("PLCDbWriteAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR, new byte[12]);
            await Error("PLCDBWriteBySymbolAsync", PLCDBWRITE, PLCDBIndexOffset.ADDITEMS, new byte[40]);
            await Error("PLCDBReadStructAsync", PLCDBREAD, PLCDBIndexOffset.ADDALLBYSTRUCT, new byte[100]);
            // a value buffer is only stored with room for its handle
            Assert.Equal(new byte[8], (await Call("PLCDBWriteAddValueList", PLCDBWRITE, PLCDBIndexOffset.ADDITEM, new byte[2], 8)).GetBytes());

            Assert.Empty(Query($"SELECT * FROM \"{table}\""));
        }
    }
}
