/*
 * Exercises autolog groups end to end: each test starts the server with SQLite databases, one
 * controller device and manually started groups, creates the group tables itself, then drives the
 * groups through the handlers a controller calls and checks table rows, status records and
 * controller memory. Autolog sends start and stop requests, Status decodes the packed status area,
 * and Query and Count read the database file. Query needs the server's SQLite plug-in already
 * loaded, so every test calls StartServer before touching the database.
 */
using System.Reflection;
using System.Runtime.Loader;
using TF6420DBSrv.ADSCommunication.Core;
using TwinCAT.Ads;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// Autolog groups on SQLite and the stand-in controller, behind the licence check: started,
    /// stopped and read through the PLCAutolog / PLCAutologStatus handlers with the bytes a
    /// controller sends. Each test has its own runtime, database file and configuration.
    /// </summary>
    [Collection("Server")]
    public class AutologTests : IAsyncLifetime
    {
        /// <summary>
        /// Index group for raw controller memory; the on-change and database-to-device tests use it
        /// to write and read the symbols the groups log or set, at the offsets where those symbols
        /// lie.
        /// </summary>
        private const uint PLC = 0x4040;
        /// <summary>
        /// Columns of a STANDARD table: each logged symbol lands as its own row, with the symbol's
        /// allocation name in Name and its value in Value, so three symbols logged twice give six
        /// rows.
        /// </summary>
        private const string Standard = "(ID INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp DATETIME, Name NVARCHAR(80), Value FLOAT)";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own directory and
        /// database file.
        /// </summary>
        private readonly string _dir = TestPaths.NewTempDir();
        private StandInRuntime _runtime;
        private InProcessServer _server;

        /// <summary>
        /// Both configured databases point at this one file, which makes the fail-over case land in
        /// the same file.
        /// </summary>
        private string DbFile => Path.Combine(_dir, "autolog.db");

        public Task InitializeAsync() => Task.CompletedTask;

        public Task DisposeAsync() => StopAsync(_server, _runtime);

        /// <summary>
        /// Database 1 is the SQLite file; database 2 is the same file with database 1 as its
        /// fail-over database. Device 1 is the stand-in controller.
        /// </summary>
        private async Task StartServer(params string[] groups) => (_runtime, _server) = await StartAsync(ConfigXml(_dir, $@"
			<Database Type=""18"" Name=""Log""><DBId>1</DBId><DBServer>{DbFile}</DBServer></Database>
			<Database Type=""18"" Name=""WithFailOver""><DBId>2</DBId><DBServer>{DbFile}</DBServer><FailOverDBID>1</FailOverDBID></Database>",
            $@"<Devices><AdsDevice Name=""PLC""><DeviceId>1</DeviceId><NetID>127.0.0.1.1.1</NetID><Port>851</Port><ADSReadWriteSetting>2</ADSReadWriteSetting><Timeout>2000</Timeout></AdsDevice></Devices>
		<AutoLogGroups>{string.Concat(groups)}</AutoLogGroups>"));

        /// <summary>
        /// A group and its table (table ID = group ID); symbols are resolved by name on the
        /// controller, so their type and address here are placeholders.
        /// </summary>
        private static string Group(uint id, string table, string symbols, string direction = "DeviceAsSource", string sampling = "CYCLIC",
            string write = "<WriteMode>APPEND</WriteMode>", string tableMode = "STANDARD", string columns = "", string failOverTable = "", uint db = 1)
            => $@"<AutoLogGroup Name=""G{id}""><AutoLogGrpID>{id}</AutoLogGrpID><StartUp>MANUAL</StartUp><Direction>{direction}</Direction>
<WriteSettings>{write}</WriteSettings><SamplingSettings><SamplingMode>{sampling}</SamplingMode><SamplingRate>40</SamplingRate></SamplingSettings>
<Database><DBId>{db}</DBId><DBTable Name=""{table}""><ID>{id}</ID><TableMode>{tableMode}</TableMode><Columns>{columns}</Columns><FailoverTableName>{failOverTable}</FailoverTableName></DBTable></Database>
<Device><DeviceId>1</DeviceId><Timeout>2000</Timeout></Device><Symbols>{symbols}</Symbols></AutoLogGroup>";

        /// <summary>
        /// Without an allocation name the symbol name is used; STANDARD tables store this name in
        /// Name, and database-to-device groups match rows by it.
        /// </summary>
        private static string Symbol(uint id, string name, string allocationName = null)
            => $@"<AdsSymbol ID=""{id}"" Type=""INT"" IGroup=""0"" IOffset=""0"" BitSize=""16"" AllocationName=""{allocationName ?? name}"">{name}</AdsSymbol>";

        /// <summary>
        /// The index offset selects the action: 0 starts all groups, 1 stops them, 2 starts only
        /// the group whose ID is sent as the four data bytes; the data is sent for 0 and 1 too and
        /// reads as group 0.
        /// </summary>
        private Task<AdsReqResponse> Autolog(uint offset, uint groupId = 0)
            => _server.InvokeHandlerAsync("PLCAutologAsync", ADSRDWRT_PLCDBAUTOLOG, offset, BitConverter.GetBytes(groupId), 10);

        /// <summary>
        /// Status records by group ID: cycle count, error code, error type, error flag.
        /// </summary>
        private async Task<Dictionary<uint, (uint Cycles, int Error, short Type, bool Failed)>> Status()
        {
            // 160 bytes leave room for ten status records of 16 bytes each.
            byte[] data = (await _server.InvokeHandlerAsync("RequestAutoLogInfo", ADSRDWRT_PLCDBAUTOLOGSTATUS, 0, Array.Empty<byte>(), 160)).GetBytes();
            var status = new Dictionary<uint, (uint, int, short, bool)>();
            // Each record holds group ID at byte 0, cycles at 4, error code at 8, error type at 12
            // and the failed flag at 14; a zero byte 15 marks the first unused record and ends the
            // scan. For example, three filled records followed by zeros give a dictionary of three
            // entries.
            for (int i = 0; i + 16 <= data.Length && data[i + 15] != 0; i += 16)
                status[BitConverter.ToUInt32(data, i)] = (BitConverter.ToUInt32(data, i + 4), BitConverter.ToInt32(data, i + 8), BitConverter.ToInt16(data, i + 12), data[i + 14] != 0);
            return status;
        }

        /// <summary>
        /// Runs SQL on the database file with the SQLite library of the server's plug-in: a second
        /// copy of the native library in this process would break the file locks of the server's
        /// connections while the groups run.
        /// </summary>
        private List<object[]> Query(string sql)
        {
            // Last picks the most recently loaded copy outside collectible contexts; if the server
            // has not loaded the plug-in yet, Last throws.
            Assembly plugin = AppDomain.CurrentDomain.GetAssemblies().Last(a => a.GetName().Name == "TF6420DBSrv.DBTypeExtension.SQLite" && !AssemblyLoadContext.GetLoadContext(a).IsCollectible);
            // The connection type is loaded through the plug-in's own load context, so the server
            // and the test share one native SQLite library.
            return SqliteQuery(DbFile, sql, AssemblyLoadContext.GetLoadContext(plugin).LoadFromAssemblyName(new AssemblyName("Microsoft.Data.Sqlite")).GetType("Microsoft.Data.Sqlite.SqliteConnection"));
        }

        /// <summary>
        /// SQLite returns COUNT(*) as a 64-bit integer, which is why the result is cast to long.
        /// </summary>
        private long Count(string table) => (long)Query($"SELECT COUNT(*) FROM {table}")[0][0];

        [Fact]
        public async Task Start_all_logs_cyclically_with_the_column_mapping_shows_status_and_stops()
        {
            // Group 3's table is never created, so its writes fail and its status turns to an
            // error.
            await StartServer(
                Group(1, "tbl_std", Symbol(1, "MAIN.nCounter", "Counter") + Symbol(2, "MAIN.fValue") + Symbol(3, "MAIN.sText")),
                Group(2, "tbl_custom", Symbol(1, "MAIN.nCounter", "Counter") + Symbol(2, "MAIN.rValue"), tableMode: "CUSTOM", columns:
                    @"<Column Type=""1"" Mode=""AUTOID"" SymbolID=""0"">Id</Column><Column Type=""8"" Mode=""TIMESTAMP"" SymbolID=""0"">Ts</Column>
                      <Column Type=""1"" Mode=""MAPPED"" SymbolID=""1"">Counter</Column><Column Type=""6"" Mode=""MAPPED"" SymbolID=""2"">Real</Column>
                      <Column Type=""12"" Mode=""SYMALLOCATIONNAME"" SymbolID=""1"">Alloc</Column><Column Type=""12"" Mode=""UNMAPPED"" SymbolID=""0"">Free</Column>"),
                Group(3, "tbl_wrong_name", Symbol(1, "MAIN.nCounter")));
            // Creating the tables after start is possible because MANUAL groups do not run before
            // the start request below.
            Query($"CREATE TABLE tbl_std {Standard}");
            Query("CREATE TABLE tbl_custom (Id INTEGER PRIMARY KEY AUTOINCREMENT, Ts DATETIME, Counter INTEGER, Real FLOAT, Alloc TEXT, Free TEXT)");

            Assert.Equal(AdsStatusReqResponse.E_Status.Done, ((AdsStatusReqResponse)await Autolog(0)).Status);
            // Six rows mean the three symbols of group 1 were written at least twice; two rows in
            // the custom table mean two cycles of group 2.
            await Until(async () => Count("tbl_std") >= 6 && Count("tbl_custom") >= 2);

            // Picks the newest row per Name; MAIN.nCounter appears under its allocation name
            // Counter.
            var std = Query("SELECT Name, Value FROM tbl_std WHERE ID IN (SELECT MAX(ID) FROM tbl_std GROUP BY Name)").ToDictionary(r => (string)r[0], r => r[1]);
            Assert.Equal(42.0, Convert.ToDouble(std["Counter"]));
            Assert.Equal(3.14159, Convert.ToDouble(std["MAIN.fValue"]), 5);
            Assert.Equal("Hello controller", std["MAIN.sText"]);
            object[] custom = Query("SELECT Counter, Real, Alloc, Free, Ts FROM tbl_custom ORDER BY Id DESC LIMIT 1")[0];
            // Counter comes back as an integer, Alloc holds the allocation name of symbol 1, and
            // the UNMAPPED column Free stays NULL; the TIMESTAMP column must be filled.
            Assert.Equal(new object[] { 42L, 2.5, "Counter", DBNull.Value }, custom.Take(4));
            Assert.NotEqual(DBNull.Value, custom[4]);

            // Waits until group 3 reports the failure caused by its missing table.
            await Until(async () => (await Status()).TryGetValue(3, out var s) && s.Failed);
            var status = await Status();
            Assert.Equal(new uint[] { 1, 2, 3 }, status.Keys.Order());
            Assert.True(status[1].Cycles > 0 && !status[1].Failed && status[1].Error == 0);
            Assert.True(status[3].Cycles > 0 && status[3].Error != 0);
            Assert.Equal(2, status[3].Type);                                  // DataBaseError

            // After the stop request the row count must stay the same over 300 ms, several
            // sampling periods of 40 ms.
            await Autolog(1);
            long rows = Count("tbl_std");
            await Task.Delay(300);
            Assert.Equal(rows, Count("tbl_std"));
        }

        [Fact]
        public async Task Start_one_group_logs_on_change_only_when_the_controller_value_changes()
        {
            await StartServer(
                Group(1, "tbl_change", Symbol(1, "MAIN.nAutologChange"), sampling: "ONCHANGE"),
                Group(2, "tbl_other", Symbol(1, "MAIN.nCounter")));
            Query($"CREATE TABLE tbl_change {Standard}");
            Query($"CREATE TABLE tbl_other {Standard}");

            // Starts only group 1, so group 2 never writes to tbl_other.
            await Autolog(2, 1);
            await Until(async () => (await Status()).TryGetValue(1, out var s) && s.Cycles >= 5);
            // Only started groups appear in the status area.
            Assert.Equal(new uint[] { 1 }, (await Status()).Keys);
            // At least five cycles have passed, but an unchanged value was written only once.
            Assert.Equal(1, Count("tbl_change"));

            // Writes 6 into MAIN.nAutologChange, which triggers exactly one more row.
            using (var controller = new ControllerClient(_runtime, 851))
                Assert.Equal(AdsErrorCode.NoError, controller.Write(PLC, 3000, BitConverter.GetBytes((short)6)));
            await Until(async () => Count("tbl_change") == 2);
            // The first row holds the initial controller value 5, the second the written 6.
            Assert.Equal(new[] { 5.0, 6.0 }, Query("SELECT Value FROM tbl_change ORDER BY ID").Select(r => Convert.ToDouble(r[0])));
            Assert.Equal(0, Count("tbl_other"));

            // After stopping, the cycle count of group 1 must stay frozen.
            await Autolog(1);
            uint cycles = (await Status())[1].Cycles;
            await Task.Delay(200);
            Assert.Equal(cycles, (await Status())[1].Cycles);
        }

        [Fact]
        public async Task Database_to_device_group_sets_the_controller_symbols_from_the_latest_rows()
        {
            await StartServer(Group(1, "tbl_source", Symbol(1, "MAIN.nAutologTarget") + Symbol(2, "MAIN.fAutologTarget", "fTarget") + Symbol(3, "MAIN.sAutologTarget"), direction: "DB_to_ADS"));
            Query($"CREATE TABLE tbl_source {Standard}");
            // MAIN.nAutologTarget has two rows and the later one (123) must reach the controller;
            // the fTarget row addresses MAIN.fAutologTarget through its allocation name.
            Query("INSERT INTO tbl_source (Name, Value) VALUES ('MAIN.nAutologTarget', 11), ('MAIN.nAutologTarget', 123), ('fTarget', 2.75), ('MAIN.sAutologTarget', 'from table')");

            await Autolog(2, 1);
            using var controller = new ControllerClient(_runtime, 851);
            // Polls controller memory until the group has copied the table values.
            await Until(async () => BitConverter.ToInt16(controller.Read(PLC, 3002, 2).Data) == 123);
            Assert.Equal(2.75, BitConverter.ToDouble(controller.Read(PLC, 3008, 8).Data));
            Assert.Equal("from table", PlcData.ReadString(controller.Read(PLC, 3016, 21).Data, 0, 21));
            Assert.False((await Status())[1].Failed);
        }

        [Fact]
        public async Task Ring_buffer_by_count_keeps_only_its_last_rows_and_update_keeps_one_row()
        {
            await StartServer(Group(1, "tbl_ring", Symbol(1, "MAIN.nCounter"),
                write: "<WriteMode>RINGBUFFER_COUNT</WriteMode><RingBuffPara>3</RingBuffPara><RingBuffParaUnit>Rows</RingBuffParaUnit>"),
                Group(2, "tbl_update", Symbol(1, "MAIN.nCounter"), write: "<WriteMode>UPDATE</WriteMode>", tableMode: "CUSTOM",
                    columns: @"<Column Type=""8"" Mode=""TIMESTAMP"" SymbolID=""0"">Ts</Column><Column Type=""1"" Mode=""MAPPED"" SymbolID=""1"">Counter</Column>"));
            Query($"CREATE TABLE tbl_ring {Standard}");
            Query("CREATE TABLE tbl_update (Ts DATETIME, Counter INTEGER)");

            await Autolog(0);
            // IFNULL turns the empty table's NULL into 0; waiting for ID 8 makes sure rows beyond
            // the limit of 3 have already been removed several times.
            await Until(async () => (long)Query("SELECT IFNULL(MAX(ID), 0) FROM tbl_ring")[0][0] >= 8);
            await Autolog(1);
            long max = (long)Query("SELECT MAX(ID) FROM tbl_ring")[0][0];
            // Only the newest three IDs remain; with max = 11, for example, the table holds 9, 10
            // and 11.
            Assert.Equal(new[] { max - 2, max - 1, max }, Query("SELECT ID FROM tbl_ring ORDER BY ID").Select(r => (long)r[0]));
            // the custom table of the update group holds one row with the controller's value
            Assert.Equal(42L, Query("SELECT Counter FROM tbl_update").Single()[0]);
            // More than one cycle has run, yet the update group still holds only its single row.
            Assert.True((await Status())[2].Cycles > 1);
        }

        [Fact]
        public async Task Failing_database_moves_the_group_to_its_fail_over_database_and_table()
        {
            // Database 2 has no tbl_missing, so the group must switch to database 1 and its table
            // tbl_failover.
            await StartServer(Group(1, "tbl_missing", Symbol(1, "MAIN.nCounter"), failOverTable: "tbl_failover", db: 2));
            Query($"CREATE TABLE tbl_failover {Standard}");

            await Autolog(2, 1);
            await Until(async () => Count("tbl_failover") >= 2);
            Assert.False((await Status())[1].Failed);
        }

        [Fact]
        public async Task Error_notification_sends_the_status_of_the_groups_each_cycle()
        {
            await StartServer(Group(1, "tbl_wrong_name", Symbol(1, "MAIN.nCounter")));
            using var port = new AmsTestPort(_runtime);
            // Watches only the first 16-byte record of the status area.
            var (error, handle) = port.AddDeviceNotification(ADSRDWRT_PLCDBAUTOLOGSTATUS, 0, 16, 1_000_000);   // every 100 ms
            Assert.Equal(AdsErrorCode.NoError, error);

            await Autolog(0);
            (uint Handle, byte[] Data) sample;
            // Takes samples until one carries the failed flag; each wait allows 5 s, after which
            // the test fails.
            do
                Assert.True(port.Samples.TryTake(out sample, 5000), "no status sample with the error");
            while (sample.Data[14] == 0);
            Assert.Equal(handle, sample.Handle);
            // The watched record belongs to group 1, whose table is missing.
            Assert.Equal(1u, BitConverter.ToUInt32(sample.Data, 0));
            Assert.Equal(2, BitConverter.ToInt16(sample.Data, 12));          // DataBaseError
            port.DeleteDeviceNotification(handle);
        }
    }
}
