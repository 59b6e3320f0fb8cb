using TF6420DBSrv.ADSCommunication.Core;
using TwinCAT.Ads;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A runtime stand-in and an in-process server whose configuration has one SQLite database
    /// (DBID 1, table tbl_data with three rows) and one autolog group with two symbols.
    /// </summary>
    public sealed class SqlServerFixture : IAsyncLifetime
    {
        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }
        public string Dir { get; } = TestPaths.NewTempDir();
        public string DbFile => Path.Combine(Dir, "data.db");

        public async Task InitializeAsync() => (Runtime, Server) = await StartAsync(() =>
        {
            SqliteQuery(DbFile, "CREATE TABLE tbl_data (ID INTEGER PRIMARY KEY, Name VARCHAR(20), Value FLOAT);" +
                                "INSERT INTO tbl_data VALUES (1, 'one', 1.5), (2, 'two', 2.5), (3, 'three', 3.5);");
            File.WriteAllText(ServerPaths.ConfigFile, ConfigurationTests.ConfigV21
                .Replace("{LOGPATH}", Dir).Replace("{DBFILE}", DbFile)
                .Replace("</AdsSymbol>", "</AdsSymbol>\n<AdsSymbol ID=\"2\" Type=\"LREAL\" IGroup=\"0\" IOffset=\"0\" BitSize=\"64\" AllocationName=\"fValue\">MAIN.fValue</AdsSymbol>"));
        });

        public Task DisposeAsync() => StopAsync(Server, Runtime);
    }

    /// <summary>
    /// The licensed SQL jobs behind the licence check: the handlers are called with the bytes a
    /// controller sends, on a SQLite database file.
    /// </summary>
    [Collection("Server")]
    public class SqlJobsTests : IClassFixture<SqlServerFixture>
    {
        private const short Database = 0, AutoLogGroup = 1, SQLite = 18;

        private readonly SqlServerFixture _fx;
        private readonly InProcessServer _srv;

        public SqlJobsTests(SqlServerFixture fx) => (_fx, _srv) = (fx, fx.Server);

        // T_DBConfig_SQLite after the optional name: object type, database type, file, password, authentication
        private static byte[] SQLiteConfig(string file) => Bytes(Database, SQLite, (file, 256), ("", 256), false);

        private async Task<uint> AddDatabase(string file, uint offset = 0, string name = null)
        {
            byte[] data = name == null ? SQLiteConfig(file) : PlcData.String(name, 255).Concat(SQLiteConfig(file)).ToArray();
            AdsReqResponse r = await _srv.Call("XmlConfigAdd", ADSRDWRT_CONFIGADD, offset, data, 4);
            Assert.Equal(AdsErrorCode.NoError, r.ADSReturnCode);
            return U32(r, 0);
        }

        private string NewDbFile() => Path.Combine(_fx.Dir, Guid.NewGuid().ToString("N") + ".db");

        private static string ConfigFileText() => File.ReadAllText(ServerPaths.ConfigFile);

        #region configuration

        [Fact]
        public async Task ConfigAdd_adds_a_persistent_and_a_temporary_SQLite_database()
        {
            string persistentFile = NewDbFile(), temporaryFile = NewDbFile();

            uint persistent = await AddDatabase(persistentFile);
            uint temporary = await AddDatabase(temporaryFile, 3, "Temp DB");

            var list = _fx.Server.Server.ConfigurationData.DatabaseList;
            Assert.NotEqual(persistent, temporary);
            Assert.Equal(persistentFile, list[persistent].ServerName);
            Assert.False(list[persistent].Temporary);
            Assert.Contains(persistentFile, ConfigFileText());
            Assert.Equal("Temp DB", list[temporary].Name);
            Assert.True(list[temporary].Temporary);
            Assert.DoesNotContain(temporaryFile, ConfigFileText());
            // both can be opened
            Status(await _srv.Close(await _srv.Open(persistent)), AdsStatusReqResponse.E_Status.Done);
            Status(await _srv.Close(await _srv.Open(temporary)), AdsStatusReqResponse.E_Status.Done);
            // a description cut short is refused and adds nothing
            int count = list.Count;
            Assert.Equal(AdsErrorCode.InternalError, (await _srv.Call("XmlConfigAdd", ADSRDWRT_CONFIGADD, 1, Bytes(Database, SQLite, ("short", 100)), 4)).ADSReturnCode);
            Assert.Equal(count, list.Count);
        }

        [Fact]
        public async Task ConfigAddPara_replaces_the_connection_parameters_the_connection_is_opened_with()
        {
            string file = NewDbFile();
            SqliteQuery(file, "CREATE TABLE t (v INTEGER)");
            uint dbId = await AddDatabase(file);
            // count, pad, then per parameter: type (0 standard), pad, name, value
            byte[] readOnly = Bytes(1u, 0u, 0u, 0u, ("Mode", 256), ("ReadOnly", 256));

            AdsReqResponse r = await _srv.Call("XmlConfigAddPara", ADSRDWRT_CONFIGADDPARA, dbId, readOnly, 4);

            Assert.Equal(0u, U32(r, 0));
            Assert.Contains("ReadOnly", ConfigFileText());
            uint handle = await _srv.Open(dbId);
            Status(await _srv.Cmd(handle, "INSERT INTO t VALUES (1)", ADSRDWRT_SQLDBCMDNODATARETURN), AdsStatusReqResponse.E_Status.Error);
            Status(await _srv.Cmd(handle, "SELECT * FROM t", ADSRDWRT_SQLDBCMD), AdsStatusReqResponse.E_Status.Done);
            await _srv.Close(handle);
            // an unknown database is answered with 1
            Assert.Equal(1u, U32(await _srv.Call("XmlConfigAddPara", ADSRDWRT_CONFIGADDPARA, 999, readOnly, 4), 0));
        }

        [Fact]
        public async Task ConfigDelete_removes_a_persistent_database_from_the_file_and_a_temporary_one_from_memory()
        {
            string persistentFile = NewDbFile();
            uint persistent = await AddDatabase(persistentFile);
            uint temporary = await AddDatabase(NewDbFile(), 1);

            Assert.Equal(AdsErrorCode.NoError, (await _srv.Call("XmlConfigDelete", ADSRDWRT_CONFIGDELETE, persistent, Bytes(Database), 0)).ADSReturnCode);
            Assert.Equal(AdsErrorCode.NoError, (await _srv.Call("XmlConfigDelete", ADSRDWRT_CONFIGDELETE, temporary, Bytes(Database), 0)).ADSReturnCode);

            var list = _fx.Server.Server.ConfigurationData.DatabaseList;
            Assert.False(list.ContainsKey(persistent));
            Assert.False(list.ContainsKey(temporary));
            Assert.DoesNotContain(persistentFile, ConfigFileText());
            // an unknown ID changes nothing
            int count = list.Count;
            Assert.Equal(AdsErrorCode.NoError, (await _srv.Call("XmlConfigDelete", ADSRDWRT_CONFIGDELETE, 999, Bytes(Database), 0)).ADSReturnCode);
            Assert.Equal(count, list.Count);
        }

        [Fact]
        public async Task ConfigRead_lists_the_databases_and_the_autolog_groups_as_controller_records()
        {
            // byte alignment 1: name[256], ID, type, server[81], database[81], temporary
            const int dbRecord = 256 + 4 + 2 + 81 + 81 + 1;
            byte[] dbs = (await _srv.Call("XmlConfigRead", ADSRDWRT_CONFIGREAD, 1, Bytes(Database), 20 * dbRecord)).GetBytes();
            Assert.Equal("SQLiteDB", PlcData.ReadString(dbs, 0, 256));
            Assert.Equal(1u, BitConverter.ToUInt32(dbs, 256));
            Assert.Equal(SQLite, BitConverter.ToInt16(dbs, 260));
            Assert.Equal(_fx.DbFile, PlcData.ReadString(dbs, 262, 81));
            Assert.Equal(0, dbs[dbRecord - 1]);

            // name[256], ID, DBID, table[256], NetID[24], port, connection type, timeout, write mode, cycle time, symbol count
            byte[] groups = (await _srv.Call("XmlConfigRead", ADSRDWRT_CONFIGREAD, 1, Bytes(AutoLogGroup), 600)).GetBytes();
            Assert.Equal("Group1", PlcData.ReadString(groups, 0, 256));
            Assert.Equal(1u, BitConverter.ToUInt32(groups, 256));
            Assert.Equal(1u, BitConverter.ToUInt32(groups, 260));
            Assert.Equal("tbl_autolog", PlcData.ReadString(groups, 264, 256));
            Assert.Equal("127.0.0.1.1.1", PlcData.ReadString(groups, 520, 24));
            Assert.Equal(851, BitConverter.ToUInt16(groups, 544));
            Assert.Equal(2000u, BitConverter.ToUInt32(groups, 548));
            Assert.Equal(100u, BitConverter.ToUInt32(groups, 554));
            Assert.Equal(2u, BitConverter.ToUInt32(groups, 558));
        }

        [Fact]
        public async Task ConfigReadSymbolList_gives_name_allocation_and_type_of_each_symbol_of_a_group()
        {
            byte[] data = (await _srv.Call("XmlConfigReadSymbolList", ADSRDWRT_CONFIGREADSYMLIST, 1, Bytes(1u), 3 * 243)).GetBytes();

            Assert.Equal(new[] { "MAIN.nCounter", "MAIN.nCounter", "INT", "MAIN.fValue", "fValue", "LREAL", "" },
                Enumerable.Range(0, 7).Select(i => PlcData.ReadString(data, i * 81, 81)));
            // an unknown group gives no records
            Assert.All((await _srv.Call("XmlConfigReadSymbolList", ADSRDWRT_CONFIGREADSYMLIST, 1, Bytes(9u), 243)).GetBytes(), b => Assert.Equal(0, b));
        }

        [Fact]
        public async Task ConfigReadByEditor_lists_the_databases_with_subtype_scheme_and_user()
        {
            // name[256], ID, type, ODBC subtype, server[81], database[81], scheme[256], user[81], temporary
            byte[] data = (await _srv.Call("XmlDBConfigRead_ByQueryEditor", ADSRDWRT_CONFIGREADBYEDITOR, 1, Bytes(Database), 764)).GetBytes();

            Assert.Equal("SQLiteDB", PlcData.ReadString(data, 0, 256));
            Assert.Equal(1u, BitConverter.ToUInt32(data, 256));
            Assert.Equal(SQLite, BitConverter.ToInt16(data, 260));
            Assert.Equal(_fx.DbFile, PlcData.ReadString(data, 264, 81));
            Assert.Equal(0, data[763]);
        }

        #endregion

        #region connection and commands

        [Fact]
        public async Task A_connection_is_opened_by_DBID_and_closed_by_its_handle()
        {
            uint handle = await _srv.Open(1);

            Assert.NotNull(_fx.Server.Server.DBConnList.GetAsyncDbConnector(handle));
            Status(await _srv.Close(handle), AdsStatusReqResponse.E_Status.Done);
            Assert.Null(_fx.Server.Server.DBConnList.GetAsyncDbConnector(handle));
            // a closed handle and an unknown DBID are refused
            Status(await _srv.Cmd(handle, "SELECT 1"), AdsStatusReqResponse.E_Status.Error);
            Status(await _srv.Call("SQLDBConOpenAsync", ADSRDWRT_SQLDBCONOPEN, 0, Bytes(999u), 14), AdsStatusReqResponse.E_Status.Error);
        }

        [Fact]
        public async Task Command_rows_are_read_in_blocks_into_controller_records_and_released()
        {
            uint handle = await _srv.Open(1);
            var r = Status(await _srv.Cmd(handle, "SELECT ID, Name, Value FROM tbl_data ORDER BY ID"), AdsStatusReqResponse.E_Status.Done_WithData);
            uint hData = U32(r, 10);
            Assert.Equal(3u, U32(r, 14));

            // record with byte alignment 1: ID LINT, Name STRING(20), Value LREAL
            const int record = 8 + 21 + 8;
            byte[] first = (await _srv.Read(hData, 0, 2, 2 * record)).GetBytes();
            byte[] last = (await _srv.Read(hData, 2, 2, 2 * record, release: true)).GetBytes();

            Assert.Equal(1L, BitConverter.ToInt64(first, 0));
            Assert.Equal("one", PlcData.ReadString(first, 8, 21));
            Assert.Equal(1.5, BitConverter.ToDouble(first, 29));
            Assert.Equal(2L, BitConverter.ToInt64(first, record));
            Assert.Equal("three", PlcData.ReadString(last, 8, 21));
            Assert.Equal(3.5, BitConverter.ToDouble(last, 29));
            Assert.All(last.Skip(record), b => Assert.Equal(0, b));
            // released by the last read
            Assert.All((await _srv.Read(hData, 0, 1, record)).GetBytes(), b => Assert.Equal(0, b));

            // and released by ClearData
            hData = U32(await _srv.Cmd(handle, "SELECT ID FROM tbl_data"), 10);
            await _srv.Call("ClearData", ADSRDWRT_SQLDBCLEARDATA, 0, Bytes(hData), 0);
            Assert.All((await _srv.Read(hData, 0, 1, 8)).GetBytes(), b => Assert.Equal(0, b));
            await _srv.Close(handle);
        }

        [Fact]
        public async Task Command_without_data_return_runs_and_errors_are_reported()
        {
            string file = NewDbFile();
            SqliteQuery(file, "CREATE TABLE t (v INTEGER)");
            uint handle = await _srv.Open(await AddDatabase(file, 1));

            Status(await _srv.Cmd(handle, "INSERT INTO t VALUES (7)", ADSRDWRT_SQLDBCMDNODATARETURN), AdsStatusReqResponse.E_Status.Done);
            var bad = Status(await _srv.Cmd(handle, "SELEKT * FROM t"), AdsStatusReqResponse.E_Status.Error);
            var shortRead = await _srv.Call("ReadDataAsync", ADSRDWRT_SQLDBREADDATA, 0, Bytes(1001u, 0u, 1u, (byte)1), 8);

            Assert.Equal(7L, SqliteQuery(file, "SELECT v FROM t").Single()[0]);
            Assert.NotEqual(0, bad.ErrorID.Value);
            Assert.Equal(AdsErrorCode.InternalError, shortRead.ADSReturnCode);
            await _srv.Close(handle);
        }

        #endregion

        #region tables and databases

        [Fact]
        public async Task Table_is_created_from_the_column_list_of_the_controller()
        {
            string file = NewDbFile();
            uint dbId = await AddDatabase(file, 1);
            byte[] columns = Bytes(Column("ID", 0, 0, "IDENTITY"), Column("Name", 12, 20), Column("Value", 6), Column("Stamp", 8));

            Status(await _srv.CreateTable(dbId, "tbl_new", columns), AdsStatusReqResponse.E_Status.Done);

            var created = SqliteQuery(file, "PRAGMA table_info(tbl_new)");
            Assert.Equal(new[] { "ID", "Name", "Value", "Stamp" }, created.Select(c => (string)c[1]));
            Assert.Equal(1L, created[0][5]);                                     // primary key
            Assert.Contains("20", (string)created[1][2]);
            // the same table again, and an unknown DBID, are refused
            Status(await _srv.CreateTable(dbId, "tbl_new", columns), AdsStatusReqResponse.E_Status.Error);
            Status(await _srv.CreateTable(999, "tbl_new", columns), AdsStatusReqResponse.E_Status.Error);
        }

        [Fact]
        public async Task Database_file_is_created_from_the_SQLite_description()
        {
            string file = Path.Combine(_fx.Dir, "new", "created.db");
            // version, then T_DBConfig_SQLite without its object type
            byte[] request = Bytes((short)0, SQLite, (file, 256), ("", 256), false);

            Status(await _srv.Call("CreateAsyncDb", ADSRDWRT_PLCDBCREATEDATABASE, 0, request), AdsStatusReqResponse.E_Status.Done);

            Assert.True(File.Exists(file));
            // an existing file and a database type without a description are refused
            Status(await _srv.Call("CreateAsyncDb", ADSRDWRT_PLCDBCREATEDATABASE, 0, request), AdsStatusReqResponse.E_Status.Error);
            Status(await _srv.Call("CreateAsyncDb", ADSRDWRT_PLCDBCREATEDATABASE, 0, Bytes((short)0, (short)10)), AdsStatusReqResponse.E_Status.Error);
        }

        #endregion

        #region query notification

        [Fact]
        public async Task Query_notification_sends_the_rows_in_samples_and_its_status_to_the_subscriber()
        {
            using var port = new AmsTestPort(_fx.Runtime);
            uint handle = U32(Status(await _srv.Call("SqlSelectNotificationConnectAsync", ADSRDWRT_SELECTNotification, 0, Bytes(1u), 14), AdsStatusReqResponse.E_Status.Running), 10);
            var (e1, hRows) = port.AddDeviceNotification(ADSNOTIFI_SELECTNotification, handle, 8, 0);
            var (e2, hStatus) = port.AddDeviceNotification(ADSNOTIFI_SELECTNotificationStatus, handle, 8, 0);
            Assert.Equal(AdsErrorCode.NoError, e1);
            Assert.Equal(AdsErrorCode.NoError, e2);

            // connection handle, rows per sample, cycle time in ms, query
            Status(await _srv.Call("SqlSelectNotificationStartAsync", ADSRDWRT_SELECTNotification, 1, Bytes(handle, 2u, 10u, "SELECT ID FROM tbl_data ORDER BY ID")), AdsStatusReqResponse.E_Status.Running);

            var samples = Enumerable.Range(0, 5).Select(_ => Next(port)).ToList();
            // rows: the header of a stored result (handle, count), read as a controller reads results
            var rows = samples.Where(s => s.Handle == hRows).ToDictionary(s => BitConverter.ToUInt32(s.Data, 4), s => BitConverter.ToUInt32(s.Data, 0));
            byte[] firstRows = (await _srv.Read(rows[2], 0, 2, 16, release: true)).GetBytes();
            Assert.Equal(new long[] { 1, 2 }, new[] { BitConverter.ToInt64(firstRows, 0), BitConverter.ToInt64(firstRows, 8) });
            Assert.Equal(3L, BitConverter.ToInt64((await _srv.Read(rows[1], 0, 1, 8, release: true)).GetBytes(), 0));
            // status: sample count, running, cancel, done, error; the last one is done without error
            var status = samples.Where(s => s.Handle == hStatus).Select(s => s.Data).ToList();
            Assert.Equal(3, status.Count);
            Assert.Contains(status, d => d.SequenceEqual(new byte[] { 3, 0, 0, 0, 0, 0, 1, 0 }));

            Status(await _srv.Call("SqlSelectNotificationStopAsync", ADSRDWRT_SELECTNotification, 2, Bytes(handle)), AdsStatusReqResponse.E_Status.Done);
            Assert.Null(_fx.Server.Server.DBConnList.GetAsyncDbConnector(handle));
            port.DeleteDeviceNotification(hRows);
            port.DeleteDeviceNotification(hStatus);
        }

        [Fact]
        public async Task Query_notification_reports_a_bad_query_and_an_unknown_connection()
        {
            using var port = new AmsTestPort(_fx.Runtime);
            uint handle = await _srv.Open(1);
            var (_, hStatus) = port.AddDeviceNotification(ADSNOTIFI_SELECTNotificationStatus, handle, 8, 0);

            Status(await _srv.Call("SqlSelectNotificationStartAsync", ADSRDWRT_SELECTNotification, 1, Bytes(handle, 2u, 10u, "SELEKT 1")), AdsStatusReqResponse.E_Status.Running);
            var sample = Next(port);
            Status(await _srv.Call("SqlSelectNotificationStartAsync", ADSRDWRT_SELECTNotification, 1, Bytes(999u, 2u, 10u, "SELECT 1")), AdsStatusReqResponse.E_Status.Error);
            Status(await _srv.Call("SqlSelectNotificationStopAsync", ADSRDWRT_SELECTNotification, 2, Bytes(999u)), AdsStatusReqResponse.E_Status.Error);

            Assert.Equal(hStatus, sample.Handle);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 1, 1 }, sample.Data);          // done with error
            await _srv.Close(handle);
            port.DeleteDeviceNotification(hStatus);
        }

        #endregion

        #region schema and structure verification

        [Fact]
        public async Task Table_schema_and_command_schema_are_read_for_a_database()
        {
            // DBID, table name only (false: the command), the command
            var command = Status(await _srv.Call("SQLGetTableSchemaAsync", ADSRDWRT_SQLGETTABLESCHEMA, 1, Bytes(1u, false, "SELECT Value, Name FROM tbl_data"), 10 + 4 * 149), AdsStatusReqResponse.E_Status.Running);

            Assert.Equal(new[] { "ID Int64 8", "Name String 21", "Value Double 8" }, await _srv.TableSchema(1, "tbl_data"));
            Assert.Equal(new[] { "Value Double 8", "Name String 21" }, SchemaRecords(command.GetBytes(), 10));
            // an unknown DBID and a bad command
            Assert.Equal(AdsErrorCode.InternalError, (await _srv.Call("SQLGetTableSchemaAsync", ADSRDWRT_SQLGETTABLESCHEMA, 0, Bytes(999u, true, "tbl_data"), 149)).ADSReturnCode);
            Status(await _srv.Call("SQLGetTableSchemaAsync", ADSRDWRT_SQLGETTABLESCHEMA, 1, Bytes(1u, false, "SELEKT 1"), 159), AdsStatusReqResponse.E_Status.Error);
        }

        // per struct member (ST_VerifyDataInfo): size, type name[81], decimal places
        private static byte[] Member(int size, string type) => Bytes(size, (type, 81), (short)0);

        [Fact]
        public async Task Controller_struct_is_verified_against_a_result_and_shapes_its_records()
        {
            uint handle = await _srv.Open(1);
            uint hData = U32(await _srv.Cmd(handle, "SELECT ID, Name, Value FROM tbl_data ORDER BY ID"), 10);
            // nId : INT; sName : STRING(10); fValue : REAL; nExtra : INT
            byte[] request = Bytes(hData).Concat(Member(2, "Int16")).Concat(Member(11, "String")).Concat(Member(4, "Single")).Concat(Member(2, "Int16")).ToArray();

            var r = Status(await _srv.Call("SqlDbVerifyStrct", ADSRDWRT_SQLDBVERIFYSTRCT, 0, request, 18), AdsStatusReqResponse.E_Status.Done_WithData);
            byte[] row = (await _srv.Read(hData, 1, 1, 17, release: true)).GetBytes();

            // E_VerifyResult: 3 type warning, 5 size warning, 2 failed
            Assert.Equal(new short[] { 3, 5, 3, 2 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt16(r.GetBytes(), 10 + 2 * i)));
            Assert.Equal(2, BitConverter.ToInt16(row, 0));
            Assert.Equal("two", PlcData.ReadString(row, 2, 11));
            Assert.Equal(2.5f, BitConverter.ToSingle(row, 13));
            // a struct that matches the columns (LINT, STRING(20), LREAL) is OK in each member
            uint hMatch = U32(await _srv.Cmd(handle, "SELECT ID, Name, Value FROM tbl_data"), 10);
            var match = Status(await _srv.Call("SqlDbVerifyStrct", ADSRDWRT_SQLDBVERIFYSTRCT, 0, Bytes(hMatch).Concat(Member(8, "Int64")).Concat(Member(21, "String")).Concat(Member(8, "Double")).ToArray(), 16), AdsStatusReqResponse.E_Status.Done_WithData);
            Assert.Equal(new short[] { 1, 1, 1 }, Enumerable.Range(0, 3).Select(i => BitConverter.ToInt16(match.GetBytes(), 10 + 2 * i)));
            await _srv.Call("ClearData", ADSRDWRT_SQLDBCLEARDATA, 0, Bytes(hMatch), 0);
            // an unknown result handle
            Status(await _srv.Call("SqlDbVerifyStrct", ADSRDWRT_SQLDBVERIFYSTRCT, 0, Bytes(hData).Concat(Member(2, "Int16")).ToArray(), 18), AdsStatusReqResponse.E_Status.Error);
            await _srv.Close(handle);
        }

        [Fact]
        public async Task Reading_a_result_as_text_needs_the_whole_request()
        {
            Status(await _srv.Call("ReadDataAsStream", ADSRDWRT_READDATAASSTRING, 0, Bytes(1001u, 0u, 1u), 100), AdsStatusReqResponse.E_Status.Error);
        }

        #endregion
    }
}
