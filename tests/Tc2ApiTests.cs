using System.Reflection;
using System.Text;
using TF6420DBSrv.Core.Server;
using TwinCAT.Ads;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// Unlicensed TC2 jobs over ADS from the daemon's start; the licensed ones are refused there.
    /// </summary>
    [Collection("Server")]
    public class Tc2ApiDaemonTests : IClassFixture<DaemonFixture>, IDisposable
    {
        private readonly ControllerClient _controller;

        public Tc2ApiDaemonTests(DaemonFixture fixture)
        {
            _controller = new ControllerClient(fixture.Runtime);
        }

        public void Dispose() => _controller.Dispose();

        private string ReadXml()
        {
            var open = _controller.ReadWrite(DBADS_IGR_READXML, 0, Array.Empty<byte>(), 8);
            int length = (int)BitConverter.ToUInt32(open.Data, 4);
            var chunk = _controller.ReadWrite(DBADS_IGR_READXML, 1, Array.Empty<byte>(), 4 + length);
            _controller.ReadWrite(DBADS_IGR_READXML, 2, Array.Empty<byte>(), 4);
            return Encoding.UTF8.GetString(chunk.Data, 4, length);
        }

        private void WriteXml(string xml)
        {
            Assert.Equal(new byte[4], _controller.ReadWrite(DBADS_IGR_WRITEXML, 0, Encoding.UTF8.GetBytes(xml), 4).Data);
            Assert.Equal(new byte[4], _controller.ReadWrite(DBADS_IGR_WRITEXML, 1, Array.Empty<byte>(), 4).Data);
        }

        [Fact]
        public void Xml_configuration_is_read_written_and_reloaded()
        {
            string original = ReadXml();
            string changed = original.Replace("<GCfg Name=\"DBCommandTimeout\">30</GCfg>", "<GCfg Name=\"DBCommandTimeout\">46</GCfg>");
            Assert.NotEqual(original, changed);
            try
            {
                WriteXml(changed);
                var reload = _controller.ReadWrite(DBADS_IGR_RELOADXML, 0, Array.Empty<byte>(), 4);

                Assert.Equal(AdsErrorCode.NoError, reload.Error);
                Assert.Equal(changed, ReadXml());
                Assert.Equal(46, BitConverter.ToInt32(_controller.Read(ADSREAD_GLOBALCONFIG, 6, 4).Data));
            }
            finally
            {
                WriteXml(original);
                _controller.ReadWrite(DBADS_IGR_RELOADXML, 0, Array.Empty<byte>(), 4);
            }
        }

        [Fact]
        public void Autolog_status_is_read_without_licence()
        {
            var (error, data) = _controller.Read(DBADS_IGR_GETSTATE, 0, 16);

            Assert.Equal(AdsErrorCode.NoError, error);
            Assert.Equal(new byte[16], data);
        }

        [Fact]
        public void Licensed_tc2_requests_are_refused_while_the_licence_is_refused()
        {
            Assert.Equal(AdsErrorCode.LicenseInvalid, _controller.Read(DBADS_IGR_DBCONNOPEN, 1, 16).Error);
            Assert.Equal(AdsErrorCode.LicenseInvalid, _controller.ReadWrite(DBADS_IGR_DBWRITE, 0, new byte[798], 16).Error);
            Assert.Equal(AdsErrorCode.LicenseInvalid, _controller.Write((uint)E_Tc2Api_ADSWrite.ADSIOID_WRITE_BYTE_ALIGNMENT, 1 << 16, Array.Empty<byte>()));
        }
    }

    /// <summary>
    /// Licensed TC2 jobs behind the licence check: the TC2 handlers of a server in this process,
    /// called with the bytes a controller sends, on SQLite and the stand-in controller.
    /// </summary>
    [Collection("Server")]
    public class Tc2ApiInProcessTests : IAsyncLifetime
    {
        // a configuration of file version 1.0, whose databases carry the table of the TC2 jobs
        private const string ConfigV10 = @"<?xml version=""1.0"" encoding=""utf-8""?>
<TcDBSrvConfig>
	<Log>0</Log>
	<Databases>
		<Database Type=""SQLite"" ValueType=""Double"" Name=""SQLiteDB""><DBId>1</DBId><DBUrl>{DBFILE}</DBUrl><DBTable>tbl_tc2</DBTable></Database>
	</Databases>
	<AdsDevices>
		<AdsDevice Name=""PLC1""><AdsId>1</AdsId><NetID>127.0.0.1.1.1</NetID><Port>851</Port><Timeout>2000</Timeout><ADSReadWriteSetting>1</ADSReadWriteSetting></AdsDevice>
	</AdsDevices>
	<StartUp>Manual</StartUp>
	<SymbolGroups>
		<SymbolGroup Name=""Group1""><SymGrpID>1</SymGrpID><Direction>ADS_to_DB_APPEND</Direction><CycleTime>100</CycleTime><AdsId>1</AdsId><DBId>1</DBId>
			<Symbols><Symbol><Name>MAIN.nCounter</Name><DBName>nCounter</DBName><Type>INT</Type><IGroup>16448</IGroup><IOffset>0</IOffset><BitSize>16</BitSize></Symbol></Symbols>
		</SymbolGroup>
	</SymbolGroups>
</TcDBSrvConfig>";

        private StandInRuntime _runtime;
        private InProcessServer _server;
        private string _dbFile;

        public async Task InitializeAsync()
        {
            _dbFile = Path.Combine(TestPaths.NewTempDir(), "tc2.db");
            (_runtime, _server) = await StartAsync(ConfigV10.Replace("{DBFILE}", _dbFile));
        }

        public Task DisposeAsync() => StopAsync(_server, _runtime);

        private object Call(string handler, params object[] args)
            => typeof(TcDbServer).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_server.Server, args);

        private static object Member(object target, string name, params object[] args)
            => target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(target, args);

        private object Field(string name)
            => typeof(TcDbServer).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(_server.Server);

        private static byte[] Column(string name, string value, short type)
            => Bytes((name, 60), (value, 60), type);

        /// <summary>
        /// CREATE_TABLE request: DBID, table name and 256 column records (name, type text, type).
        /// </summary>
        private static byte[] CreateTableRequest(uint dbId, string table, params byte[][] columns)
            => Bytes(dbId, (table, 256), columns.SelectMany(c => c).ToArray(), new byte[(256 - columns.Length) * 122]);

        /// <summary>
        /// Runs a TC2 select handler with its output array: whether no record came, the reply
        /// (SQL state, error, TC2 error code, key at 16, row count at 20) and the record.
        /// </summary>
        private (bool NoRecord, byte[] Reply, byte[] Record) Select(string handler, params object[] args)
        {
            object[] output = new object[2];
            object[] all = args.Append(output).ToArray();
            bool noRecord = (bool)Call(handler, all);
            output = (object[])all[^1];
            return (noRecord, (byte[])output[1], (byte[])output[0]);
        }

        private void CreateStandardTable(string table)
        {
            byte[] reply = (byte[])Call("Tc2CreateTable", CreateTableRequest(1, table,
                Column("ID", "IDENTITY", 0), Column("Timestamp", "", 8), Column("Name", "(80)", 12), Column("Value", "", 6)));
            Assert.Equal(new byte[16], reply);
        }

        /// <summary>
        /// WRITE_DB request: symbol, its type, name in the table, DBID, device ID, index group,
        /// offset and size of the symbol, ring buffer count and time (ms), write mode.
        /// </summary>
        private static byte[] WriteDbRequest(string symbol, string type, string dbName, short writeMode, uint ringCount, uint ringTime)
            => Bytes((symbol, 256), (type, 256), (dbName, 256), 1u, 1u, 0u, 0u, 0u, ringCount, ringTime, writeMode);

        private (bool NoRecord, byte[] Reply, byte[] Record) SelectForm(uint form, string sql, uint row, uint size, uint count = 1) => form switch
        {
            0 => Select("Tc2SelectValues", Bytes((sql, 256), 1u, size, row), 24u),
            1 => Select("Tc2SelectValuesEX", Bytes(1u, size, row, sql), (uint)Bytes(1u, size, row, sql).Length, 24u),
            _ => Select("Tc2SelectValueArray", form == 3, Bytes(1u, size, row, count, sql), (uint)Bytes(1u, size, row, count, sql).Length, 24u),
        };

        [Fact]
        public async Task Database_and_device_connections_are_opened_and_closed()
        {
            object dbPool = Field("_tc2DbConnectionHandleTable");
            object adsPool = Field("_tc2AdsDevConnectionHandleTable");

            Assert.Equal(new byte[16], (byte[])Call("Tc2OpenDBConnection", 1u, 16));
            Assert.True((bool)Member(dbPool, "ConnectionExist", 1u));
            Assert.Equal(new byte[4], (byte[])Call("Tc2OpenADSDevConnection", 1u, 4));
            Assert.True((bool)Member(adsPool, "ConnectionExist", 1u));

            Call("Tc2CloseDBConnection", 1u);
            Call("Tc2CloseADSDevConnection", 1u);

            Assert.False((bool)Member(dbPool, "ConnectionExist", 1u));
            Assert.False((bool)Member(adsPool, "ConnectionExist", 1u));
            Assert.Equal(1u, BitConverter.ToUInt32((byte[])Call("Tc2OpenADSDevConnection", 9u, 4)));

            // a caller waiting for a connection in use is released when the connection is closed
            // before its holder frees it
            foreach (var (pool, kind) in new[] { (dbPool, "DB"), (adsPool, "ADSDev") })
            {
                Call($"Tc2Open{kind}Connection", 1u, kind == "DB" ? 16 : 4);
                Assert.NotNull(Member(pool, "GetConnection", 1u));
                Task<object> waiter = Task.Run(() => Member(pool, "GetConnection", 1u));
                await Task.Delay(500);
                Call($"Tc2Close{kind}Connection", 1u);
                Member(pool, "FreeConnection", 1u);
                Assert.Same(waiter, await Task.WhenAny(waiter, Task.Delay(5000)));
                Assert.Null(await waiter);
            }
        }

        [Fact]
        public void Controller_symbol_is_written_into_the_table_and_read_back()
        {
            CreateStandardTable("tbl_tc2");

            byte[] first = (byte[])Call("Tc2WriteDB", WriteDbRequest("MAIN.fValue", "", "fValue", 0, 0, 0));
            byte[] second = (byte[])Call("Tc2WriteDB", WriteDbRequest("MAIN.fValue", "", "fValue", 0, 0, 0));
            var read = Select("Tc2ReadDB", Bytes(("fValue", 256), 1u));

            Assert.Equal(new byte[16], first);
            Assert.Equal(new byte[16], second);
            Assert.False(read.NoRecord);
            Assert.Equal(new byte[20], read.Reply);
            Assert.Equal(3.14159, BitConverter.ToDouble(read.Record));
            Assert.Equal(1u, BitConverter.ToUInt32(SelectForm(0, "SELECT Value FROM tbl_tc2", 0, 8).Reply, 20));   // updated, not appended
            // a name without a value answers an error
            var missing = Select("Tc2ReadDB", Bytes(("nosuch", 256), 1u));
            Assert.True(missing.NoRecord);
            Assert.NotEqual(0u, BitConverter.ToUInt32(missing.Reply, 12));
        }

        [Fact]
        public void Time_ring_buffer_keeps_the_rows_of_the_given_time()
        {
            CreateStandardTable("tbl_tc2");
            string hourAgo = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss");
            Call("Tc2InsertValues", Bytes($"INSERT INTO tbl_tc2 (Timestamp, Name, Value) VALUES ('{hourAgo}', 'old', 1)"), 1);

            byte[] reply = (byte[])Call("Tc2WriteDB", WriteDbRequest("MAIN.fValue", "", "fValue", 2, 0, 60000));   // one minute

            Assert.Equal(new byte[16], reply);
            var rows = SelectForm(0, "SELECT Name FROM tbl_tc2", 0, 81);
            Assert.Equal(1u, BitConverter.ToUInt32(rows.Reply, 20));
            Assert.Equal("fValue", PlcData.ReadString(rows.Record, 0, 81));
        }

        [Fact]
        public void Records_are_inserted_selected_in_four_forms_read_back_by_key_and_deleted()
        {
            CreateStandardTable("tbl_rec");
            foreach (string row in new[] { "('a', 1.5)", "('b', 2.5)" })
                Assert.Equal(new byte[16], (byte[])Call("Tc2InsertValues", Bytes("INSERT INTO tbl_rec (Name, Value) VALUES " + row), 1));

            const string query = "SELECT Name, Value FROM tbl_rec ORDER BY ID";
            foreach (uint form in new uint[] { 0, 1, 2, 3 })
            {
                var (noRecord, reply, record) = SelectForm(form, query, 1, 89);
                Assert.False(noRecord);
                Assert.Equal(0u, BitConverter.ToUInt32(reply, 12));
                Assert.Equal(2u, BitConverter.ToUInt32(reply, 20));
                Assert.Equal("b", PlcData.ReadString(record, 0, 81));
                Assert.Equal(2.5, BitConverter.ToDouble(record, 81));
            }
            var rows = SelectForm(3, query, 0, 178, 2).Record;
            Assert.Equal("a", PlcData.ReadString(rows, 0, 81));
            Assert.Equal("b", PlcData.ReadString(rows, 89, 81));

            // the result is kept under the request's key and read once
            object list = Field("_tc2RecordSelectValueList");
            uint key = (uint)Call("GetTc2InvokeKey");
            Member(list, "Add", key, rows);
            Assert.Equal(rows, (byte[])Call("Tc2ReadRecordSelectValues", key, 178));
            Assert.Equal(new byte[178], (byte[])Call("Tc2ReadRecordSelectValues", key, 178));

            // only DELETE, DROP and TRUNCATE statements are run by the delete job
            byte[] refused = (byte[])Call("Tc2DeleteValues", Bytes("UPDATE tbl_rec SET Value = 0"), 1);
            byte[] deleted = (byte[])Call("Tc2DeleteValues", Bytes("DELETE FROM tbl_rec WHERE Name = 'a'"), 1);
            Assert.Equal(1u, BitConverter.ToUInt32(refused, 12));
            Assert.Equal(new byte[16], deleted);
            var left = SelectForm(0, query, 0, 96);
            Assert.Equal(1u, BitConverter.ToUInt32(left.Reply, 20));
            Assert.Equal(2.5, BitConverter.ToDouble(left.Record, 88));     // the array select left the standard alignment 8
        }

        [Fact]
        public void Table_schema_lists_the_columns()
        {
            CreateStandardTable("tbl_schema");
            byte[] schema = new byte[16 + 4 * 149];
            // on a connection held open, the error of a failed select is not reported again
            Assert.Equal(new byte[16], (byte[])Call("Tc2OpenDBConnection", 1u, 16));
            Assert.NotEqual(0u, BitConverter.ToUInt32(SelectForm(0, "SELECT nope FROM nosuchtable", 0, 8).Reply, 12));

            object[] args = { Bytes(1u, ("tbl_schema", 256)), (uint)schema.Length, schema };
            Call("Tc2GetTableSchema", args);
            schema = (byte[])args[2];

            Call("Tc2CloseDBConnection", 1u);
            Assert.Equal(0u, BitConverter.ToUInt32(schema, 8));
            Assert.Equal(0u, BitConverter.ToUInt32(schema, 12));
            Assert.Equal(new[] { "ID", "Timestamp", "Name", "Value" }, Enumerable.Range(0, 4).Select(i => PlcData.ReadString(schema, 16 + i * 149, 128)));
            Assert.Equal(81, BitConverter.ToInt32(schema, 16 + 2 * 149 + 144));
        }

        [Fact]
        public void Database_is_created()
        {
            string file = Path.Combine(TestPaths.NewTempDir(), "created.db");
            byte[] request = Bytes((file, 256), ("created", 256), new byte[768], (short)18);

            Assert.Equal(0u, (uint)Call("Tc2CreateDB", request));
            Assert.True(File.Exists(file));
            Assert.Equal(1u, (uint)Call("Tc2CreateDB", request));
        }

        [Fact]
        public void Database_odbc_database_and_device_are_added_to_the_configuration()
        {
            byte[] db = Bytes((_dbFile, 256), new byte[256], ("added", 256), ("tbl_added", 256), new byte[768], (short)18, (short)0);
            byte[] odbc = Bytes(("Driver", 256), ("localhost", 256), ("odbcdb", 256), new byte[1024], ("tbl_odbc", 256), new byte[512], 5432u, (short)17, (short)0);
            byte[] device = Bytes(("127.0.0.1.1.1", 24), 3000u, (ushort)851);

            byte[] dbReply = (byte[])Call("Tc2AddDatabase", db);
            byte[] odbcReply = (byte[])Call("Tc2AddODBCDatabase", odbc);
            byte[] deviceReply = (byte[])Call("Tc2AddAdsDevice", device);

            Assert.Equal(Bytes(2u, 0u), dbReply);
            Assert.Equal(Bytes(3u, 0u), odbcReply);
            Assert.Equal(Bytes(2u, 0u), deviceReply);
            var config = _server.Server.ConfigurationData;
            Assert.Equal("added", config.DatabaseList[2].DatabaseName);
            Assert.Equal(TF6420DBSrv.Configuration.BaseObjects.E_ValueType.Alphanumeric, config.DatabaseList[2].DBValueType);
            Assert.Equal("Driver", config.DatabaseList[3].Driver);
            Assert.Equal(5432u, config.DatabaseList[3].Port);
            Assert.Equal(3000, config.AdsDeviceList[2].Timeout);
        }

        [Fact]
        public void Configurations_are_uploaded_with_the_byte_alignment()
        {
            byte[] dbs = new byte[2 * 168];
            byte[] devices = new byte[36];
            object[] dbArgs = { 1u, dbs };
            object[] devArgs = { 2u, devices };

            Assert.False((bool)Call("Tc2GetDBXMLConfig", dbArgs));
            Assert.False((bool)Call("Tc2GetADSDevXMLConfig", devArgs));
            dbs = (byte[])dbArgs[1];
            devices = (byte[])devArgs[1];

            Assert.Equal("tbl_tc2", PlcData.ReadString(dbs, 81, 81));
            Assert.Equal(1u, BitConverter.ToUInt32(dbs, 162));
            Assert.Equal(18, BitConverter.ToInt16(dbs, 166));
            Assert.Equal("127.0.0.1.1.1", PlcData.ReadString(devices, 0, 24));
            Assert.Equal(2000, BitConverter.ToInt32(devices, 24));
            Assert.Equal(1u, BitConverter.ToUInt32(devices, 28));
            Assert.Equal(851, BitConverter.ToUInt16(devices, 32));

            // the alignment set by the controller lays out the selected records
            CreateStandardTable("tbl_align");
            Assert.Equal(new byte[16], (byte[])Call("Tc2InsertValues", Bytes("INSERT INTO tbl_align (Name, Value) VALUES ('a', 1.5)"), 1));
            Call("Tc2SetByteAlignment", 8u << 16);
            var record = SelectForm(0, "SELECT Name, Value FROM tbl_align", 0, 96).Record;
            Assert.Equal(1.5, BitConverter.ToDouble(record, 88));
        }

        [Fact]
        public async Task Autolog_is_started_and_stopped_and_its_status_shows_a_missing_table()
        {
            _server.Server.LocalTcDbSrvState = TcDbSrvState.Idle;

            var (reply, error) = await (Task<(byte[], AdsErrorCode)>)Call("Tc2StartAsync", CancellationToken.None);
            object controller = Field("_autologController");
            var entries = (System.Collections.IDictionary)controller.GetType().GetField("AutoLogEntryList")!.GetValue(controller);

            Assert.Equal(AdsErrorCode.NoError, error);
            Assert.Equal(new byte[4], reply);
            Assert.Equal(TcDbSrvState.AutologMode, _server.Server.LocalTcDbSrvState);
            Assert.True(entries.Contains(1u));
            Assert.Equal(AdsErrorCode.DeviceBusy, (await (Task<(byte[], AdsErrorCode)>)Call("Tc2StartAsync", CancellationToken.None)).Item2);

            // the status read (error code at 12) reports the missing table, and clears once the group writes its rows
            await Until(() => Task.FromResult(BitConverter.ToUInt32((byte[])Call("Tc2ReadAutoLogStatus", 16), 12) != 0));
            CreateStandardTable("tbl_tc2");
            await Until(() => Task.FromResult(((byte[])Call("Tc2ReadAutoLogStatus", 16)).SequenceEqual(new byte[16])));
            Assert.NotEqual(0u, BitConverter.ToUInt32(SelectForm(0, "SELECT Value FROM tbl_tc2", 0, 8).Reply, 20));

            await (Task)Call("Tc2StopAsync", CancellationToken.None);
            Assert.Equal(TcDbSrvState.Idle, _server.Server.LocalTcDbSrvState);
        }
    }
}
