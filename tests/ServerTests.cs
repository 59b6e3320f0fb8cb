/*
 * Checks the database server over ADS, with a client acting as the controller and reading the byte
 * layouts the server returns. ServerTests shares one daemon process through DaemonFixture and
 * sends reads, writes and read-writes through a ControllerClient. InProcessServerTests starts a
 * server inside this process for each test, so command texts the server stores can be read back by
 * calling its handler directly. PluginLoaderTests loads one built plug-in without any server. Both
 * server classes belong to the "Server" collection, so xUnit runs them one after the other. Tests
 * that change the configuration or the supported-types file put it back in finally blocks.
 */
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads;
using TwinCAT.TF6420DBSrv.Core.Logging;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// One stand-in runtime and one daemon for the server tests; the daemon starts with the
    /// default configuration it creates.
    /// </summary>
    public sealed class DaemonFixture : IDisposable
    {
        public StandInRuntime Runtime { get; }
        public DaemonProcess Daemon { get; }

        public DaemonFixture()
        {
            // Resetting the files first makes the daemon start from the default configuration it
            // creates. The runtime is started before the daemon because the daemon is given that
            // runtime.
            ServerPaths.ResetServerFiles();
            Runtime = StandInRuntime.Start();
            Daemon = DaemonProcess.Start(Runtime);
        }

        public void Dispose()
        {
            // Teardown runs in reverse order of startup. The files are reset again so later
            // fixtures also start from the defaults.
            Daemon.Dispose();
            Runtime.Dispose();
            ServerPaths.ResetServerFiles();
        }
    }

    /// <summary>
    /// The jobs the server does from the start, asked over ADS by a client playing the controller.
    /// </summary>
    [Collection("Server")]
    public class ServerTests : IClassFixture<DaemonFixture>, IDisposable
    {
        /// <summary>
        /// These ids go in the index offset of requests to choose a database type plug-in: 18 is
        /// the type whose name reads back as "SQLite", and 9 is the Firebird ODBC type.
        /// </summary>
        private const uint SQLiteTypeId = 18, FirebirdOdbcTypeId = 9;

        private readonly DaemonFixture _fixture;
        private readonly ControllerClient _controller;

        /// <summary>
        /// xUnit builds a new ServerTests for every test, so each test gets its own
        /// ControllerClient while the daemon and runtime stay shared.
        /// </summary>
        public ServerTests(DaemonFixture fixture)
        {
            _fixture = fixture;
            _controller = new ControllerClient(fixture.Runtime);
        }

        public void Dispose() => _controller.Dispose();

        [Fact]
        public void Device_state_and_info_show_the_running_server_without_licence()
        {
            // The asynchronous ADS calls are waited on synchronously, because this test method is
            // not async.
            var state = _controller.Client.ReadStateAsync(CancellationToken.None).GetAwaiter().GetResult();
            var info = _controller.Client.ReadDeviceInfoAsync(CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal(AdsState.Run, state.State.AdsState);
            Assert.Equal(3, state.State.DeviceState);
            Assert.Equal(AdsErrorCode.NoError, info.ErrorCode);
            // Only the major part of the server assembly version is compared with the version
            // field of the device info.
            Assert.Equal(typeof(TF6420DBSrv.Core.Server.TcDbServer).Assembly.GetName().Version.Major, info.DeviceInfo.Version.Version);
        }

        [Fact]
        public void Version_is_the_server_assembly_version()
        {
            // The 16-byte reply holds four Int32 values at offsets 0, 4, 8 and 12, compared in the
            // order Major, Minor, Build, Revision.
            var (error, data) = _controller.Read(ADSREAD_VERSION, 0, 16);

            Version expected = typeof(TF6420DBSrv.Core.Server.TcDbServer).Assembly.GetName().Version;
            Assert.Equal(AdsErrorCode.NoError, error);
            Assert.Equal(new[] { expected.Major, expected.Minor, expected.Build, expected.Revision },
                Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(data, i * 4)));
        }

        [Fact]
        public void Global_configuration_items_come_from_the_configuration()
        {
            // The index offset picks the configuration item. The timeout comes back as a 4-byte
            // integer and the encoding flag as a single byte, which is read as a bool.
            var timeout = _controller.Read(ADSREAD_GLOBALCONFIG, 6, 4);      // DBCommandTimeout
            var encoding = _controller.Read(ADSREAD_GLOBALCONFIG, 11, 1);    // AdsStringEncoding is UTF-8

            Assert.Equal(30, BitConverter.ToInt32(timeout.Data));
            Assert.True(BitConverter.ToBoolean(encoding.Data));
        }

        [Fact]
        public void Configuration_is_downloaded_and_an_uploaded_one_is_activated()
        {
            // The text is downloaded before the try block, so the finally block can upload exactly
            // what was there before.
            string original = Download();
            try
            {
                Assert.Contains("<GCfg Name=\"DBCommandTimeout\">30</GCfg>", original);
                // Replace only has an effect if this exact element text exists, which the Contains
                // check above makes sure of. Otherwise changed would equal original and the upload
                // would prove nothing.
                string changed = original.Replace("<GCfg Name=\"DBCommandTimeout\">30</GCfg>", "<GCfg Name=\"DBCommandTimeout\">45</GCfg>");

                Upload(changed);

                Assert.Equal(45, BitConverter.ToInt32(_controller.Read(ADSREAD_GLOBALCONFIG, 6, 4).Data));
                // The configuration downloaded after activation must equal the uploaded text
                // character for character.
                Assert.Equal(changed, Download());
            }
            finally
            {
                Upload(original);
            }
        }

        [Fact]
        public void Error_log_is_uploaded_in_blocks_and_cleared()
        {
            // Offset 0 returns the log length in bytes 4–7. Offset 1 returns a 4-byte status
            // followed by a block of log text, so a 64-byte read carries 60 bytes of text.
            uint length = ErrorLogLength();
            var block = _controller.ReadWrite(ADSRDWRT_ERRLOGDOWNLOAD, 1, Array.Empty<byte>(), 64);
            var cleared = _controller.ReadWrite(ADSRDWRT_ERRLOGCLEAR, 0, Array.Empty<byte>(), 4);

            // A log longer than the 64-byte read makes sure the block is full of text rather than
            // trailing zeros.
            Assert.True(length > 64);
            Assert.Equal(0u, BitConverter.ToUInt32(block.Data));
            Assert.Contains(block.Data.Skip(4), b => b != 0);
            Assert.Equal(0u, BitConverter.ToUInt32(cleared.Data));
            // The test only requires the log to be shorter after clearing, not empty.
            Assert.True(ErrorLogLength() < length);
        }

        [Fact]
        public void Support_infos_list_assemblies_plugins_scripts_and_drivers()
        {
            // A 104-byte buffer holds the Int32 count plus the first entry. That entry's name is
            // read from offset 4 with at most 80 bytes.
            var assemblies = _controller.ReadWrite(ADSRDWRT_READEXECUTASSEMBLY, 0, Array.Empty<byte>(), 4 + 100);
            // Each extension record is 341 bytes: an Int32 type id, then the name from offset 4
            // with at most 81 bytes. The buffer has room for 20 records.
            var extensions = _controller.Read(ADSREAD_DBTYPEEXTENSIONS, 0, 20 * 341);
            var script = _controller.Read(ADSREAD_CONNSTRINGSCRIPT, SQLiteTypeId, 8192);
            var odbc = _controller.ReadWrite(ADSRDWRT_READODBCDRIVER, 0, Array.Empty<byte>(), 84);
            var oledb = _controller.ReadWrite(ADSRDWRT_READOLEDBPROVIDER, 0, Array.Empty<byte>(), 84);

            Assert.True(BitConverter.ToInt32(assemblies.Data) > 1);
            Assert.Equal("TF6420DBSrv.Core.Server", PlcData.ReadString(assemblies.Data, 4, 80));
            // The record count comes from the reply length. For example, a 682-byte reply gives
            // two ids, read at offsets 0 and 341.
            var ids = Enumerable.Range(0, extensions.Data.Length / 341).Select(i => BitConverter.ToInt32(extensions.Data, i * 341)).ToList();
            Assert.Contains((int)SQLiteTypeId, ids);
            Assert.Equal("SQLite", PlcData.ReadString(extensions.Data, ids.IndexOf((int)SQLiteTypeId) * 341 + 4, 81));
            Assert.Equal(AdsErrorCode.NoError, script.Error);
            // The script is read with BinaryReader.ReadString, which expects a 7-bit encoded
            // length prefix followed by UTF-8 text.
            Assert.True(new BinaryReader(new MemoryStream(script.Data)).ReadString().Length > 0);
            // the Firebird ODBC form asks for the user name as text
            var firebird = XDocument.Parse(new BinaryReader(new MemoryStream(_controller.Read(ADSREAD_CONNSTRINGSCRIPT, FirebirdOdbcTypeId, 8192).Data)).ReadString());
            // Single throws if there is no Entry with Setting "Uid", or more than one, so this
            // also checks that the entry is unique.
            Assert.Equal("Standard", firebird.Descendants("Entry").Single(e => (string)e.Attribute("Setting") == "Uid").Attribute("Type").Value);
            // For the ODBC driver and OLE DB provider lists only the leading status is checked;
            // the entries after it are not read.
            Assert.Equal(0u, BitConverter.ToUInt32(odbc.Data));
            Assert.Equal(0u, BitConverter.ToUInt32(oledb.Data));
        }

        [Fact]
        public void Connection_string_script_of_an_unknown_type_is_an_internal_error()
        {
            // An index offset that matches no plug-in type gives InternalError rather than an
            // empty script.
            Assert.Equal(AdsErrorCode.InternalError, _controller.Read(ADSREAD_CONNSTRINGSCRIPT, 999, 8192).Error);
        }

        [Fact]
        public void Plugin_list_that_does_not_fit_is_refused_whole()
        {
            // A 341-byte buffer holds exactly one extension record. The server answers
            // DeviceInvalidSize instead of returning a shortened list.
            Assert.Equal(AdsErrorCode.DeviceInvalidSize, _controller.Read(ADSREAD_DBTYPEEXTENSIONS, 0, 341).Error);
        }

        [Fact]
        public void Supported_database_types_are_read_and_written()
        {
            // The raw file text is kept so the finally block can restore it, whatever the write
            // below does to it.
            string file = File.ReadAllText(ServerPaths.SupportedDBTypesFile);
            try
            {
                // Support records are 82 bytes each, and the buffer has room for 40. The count
                // comes from the length of the reply.
                var read = _controller.Read(ADSREAD_DBTYPESUPPORTINFO, 0, 82 * 40);
                int count = read.Data.Length / 82;
                Assert.True(count > 1);

                // The record is an 81-byte name plus one zero byte, 82 bytes in total, the same
                // size as the records read above. The zero byte is stored as Supported="false".
                byte[] record = PlcData.String("TF6420DBSrv.DBTypeExtension.SQLite.dll", 81).Concat(new byte[] { 0 }).ToArray();
                Assert.Equal(AdsErrorCode.NoError, _controller.Write(ADSWRITE_DBTYPESUPPORTINFO, 0, record));

                // After the write, the file holds only the written record, so the earlier entries
                // are gone.
                var entries = XDocument.Load(ServerPaths.SupportedDBTypesFile).Root.Elements("DBType").ToList();
                Assert.Single(entries);
                Assert.Equal("false", (string)entries[0].Attribute("Supported"));
            }
            finally
            {
                File.WriteAllText(ServerPaths.SupportedDBTypesFile, file);
            }
        }

        [Fact]
        public void Statistics_are_reset_and_sent_as_notifications()
        {
            // The notifications go to a separate AMS port, which collects incoming samples in
            // Samples.
            using var port = new AmsTestPort(_fixture.Runtime);
            // A write to this index group resets the statistics, so the counter checked below
            // starts again from zero.
            Assert.Equal(AdsErrorCode.NoError, _controller.Write(ADSREAD_RESETSTATISTIC, 0, Array.Empty<byte>()));

            var (error, handle) = port.AddDeviceNotification(ADSREAD_RESETSTATISTIC, 0, 44, 2_000_000);
            Assert.Equal(AdsErrorCode.NoError, error);
            // TryTake waits up to 10000 ms for the first sample before the test fails.
            Assert.True(port.Samples.TryTake(out var sample, 10000));

            Assert.Equal(handle, sample.Handle);
            Assert.Equal(44, sample.Data.Length);
            // The 44-byte sample holds the request count as a UInt64 at byte 16. The range 1–10
            // allows the few requests made since the reset.
            Assert.InRange(BitConverter.ToUInt64(sample.Data, 16), 1ul, 10ul);   // requests since the reset
            Assert.Equal(AdsErrorCode.NoError, port.DeleteDeviceNotification(handle));
        }

        [Fact]
        public void Connection_count_is_sent_as_notification()
        {
            using var port = new AmsTestPort(_fixture.Runtime);

            var (error, handle) = port.AddDeviceNotification(ADSRDWRT_SQLDBCONOPEN, 1, 4, 2_000_000);
            Assert.Equal(AdsErrorCode.NoError, error);
            Assert.True(port.Samples.TryTake(out var sample, 10000));

            Assert.Equal(handle, sample.Handle);
            // A fresh daemon has no open database connections, so the 4-byte count is 0.
            Assert.Equal(0, BitConverter.ToInt32(sample.Data));
            port.DeleteDeviceNotification(handle);
        }

        [Fact]
        public void Notification_on_an_unknown_group_is_refused()
        {
            using var port = new AmsTestPort(_fixture.Runtime);

            // This index group is unknown to the server, so adding the notification fails with
            // ClientInvalidParameter and no handle is returned.
            Assert.Equal(AdsErrorCode.ClientInvalidParameter, port.AddDeviceNotification(0x10009999, 0, 4, 2_000_000).Error);
        }

        [Fact]
        public void Licensed_request_is_refused_while_the_licence_is_refused()
        {
            var (error, _) = _controller.ReadWrite(ADSRDWRT_CONFIGREAD, 4, Array.Empty<byte>(), 256);

            Assert.Equal(AdsErrorCode.DeviceLicenseInvalid, error);
        }

        [Fact]
        public void Information_log_writes_entries_into_its_sqlite_file()
        {
            string dbFile = Path.Combine(TestPaths.NewTempDir(), "info.db");
            // The factory is disposed before the file is read. The loop below then polls up to 100
            // times at 100 ms intervals, about 10 seconds, until an entry shows up.
            using (var factory = LoggerFactory.Create(b => b.AddDatabaseLogger(c => c.dbPath = dbFile)))
            {
                factory.CreateLogger("test").LogWarning("database logger entry");
                // This Debug message is below the logger's level, so Assert.Single proves it was
                // not stored.
                factory.CreateLogger("test").LogDebug("below the level");
            }

            List<DatabaseLogEntry> entries = null;
            for (int i = 0; i < 100 && (entries == null || entries.Count == 0); i++)
            {
                Thread.Sleep(100);
                using var context = new DatabaseLoggingContext("Data Source=" + dbFile);
                entries = context.LogEntries.ToList();
            }
            var entry = Assert.Single(entries);
            Assert.Equal("database logger entry", entry.Message);
            Assert.Equal(LogLevel.Warning, entry.LogLevel);
        }

        /// <summary>
        /// Offset 0 opens the download and returns the total length in bytes 4–7. Offset 1 returns
        /// a 4-byte status followed by up to 1024 bytes of text. Offset 2 closes the download.
        /// </summary>
        private string Download()
        {
            var open = _controller.ReadWrite(ADSRDWRT_CONFIGDOWNLOAD, 0, Array.Empty<byte>(), 8);
            int length = (int)BitConverter.ToUInt32(open.Data, 4);
            var content = new MemoryStream();
            while (content.Length < length)
            {
                var chunk = _controller.ReadWrite(ADSRDWRT_CONFIGDOWNLOAD, 1, Array.Empty<byte>(), 4 + 1024);
                // Math.Min keeps padding past the end out of the result. For example, a length of
                // 2500 is copied as 1024, 1024 and then 452 bytes.
                content.Write(chunk.Data, 4, (int)Math.Min(1024, length - content.Length));
            }
            _controller.ReadWrite(ADSRDWRT_CONFIGDOWNLOAD, 2, Array.Empty<byte>(), 4);
            return Encoding.UTF8.GetString(content.ToArray());
        }

        /// <summary>
        /// The UTF-8 bytes are sent at offset 0 in pieces of 1000 bytes, so 2500 bytes go as 1000,
        /// 1000 and 500. Offsets 1 and 2 then finish the upload. Every step must return status 0.
        /// </summary>
        private void Upload(string xml)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            for (int i = 0; i < bytes.Length; i += 1000)
                Assert.Equal(0u, BitConverter.ToUInt32(_controller.ReadWrite(ADSRDWRT_CONFIGACTIVATE, 0, bytes.Skip(i).Take(1000).ToArray(), 4).Data));
            Assert.Equal(0u, BitConverter.ToUInt32(_controller.ReadWrite(ADSRDWRT_CONFIGACTIVATE, 1, Array.Empty<byte>(), 4).Data));
            Assert.Equal(0u, BitConverter.ToUInt32(_controller.ReadWrite(ADSRDWRT_CONFIGACTIVATE, 2, Array.Empty<byte>(), 4).Data));
        }

        /// <summary>
        /// The log length is the UInt32 at bytes 4–7 of the 8-byte reply to offset 0.
        /// </summary>
        private uint ErrorLogLength() => BitConverter.ToUInt32(_controller.ReadWrite(ADSRDWRT_ERRLOGDOWNLOAD, 0, Array.Empty<byte>(), 8).Data, 4);
    }

    /// <summary>
    /// Jobs checked on a server started in this process, where the stored results can be read
    /// with the server's own handler.
    /// </summary>
    [Collection("Server")]
    public class InProcessServerTests : IAsyncLifetime
    {
        private const uint SQLiteTypeId = 18;

        private StandInRuntime _runtime;
        private InProcessServer _server;
        private ControllerClient _controller;

        public async Task InitializeAsync()
        {
            (_runtime, _server) = await StartAsync(() => { });
            _controller = new ControllerClient(_runtime);
        }

        public Task DisposeAsync()
        {
            // The null-conditional handles a failed InitializeAsync that never set _controller.
            // StopAsync is still called on whatever was started.
            _controller?.Dispose();
            return StopAsync(_server, _runtime);
        }

        [Fact]
        public async Task Sql_text_is_built_by_the_command_builder_of_the_plugin()
        {
            // SELECT; no line breaks, tab stops, types, where; no FROM text; two columns; schema, table, columns
            byte[] request = Bytes(0, new byte[4], 0, 2, ("", 256), ("tbl_data", 256), ("id", 51), ("value", 51));

            // In the 64-byte reply, the state is an Int16 at byte 8, the result handle a UInt32 at
            // byte 10, the row count at byte 14 and the text length at byte 18.
            var (error, data) = _controller.ReadWrite(ADSRDWRT_CREATESQLCMD, SQLiteTypeId, request, 64);

            Assert.Equal(AdsErrorCode.NoError, error);
            Assert.Equal(4, BitConverter.ToInt16(data, 8));                // Done_WithData
            uint handle = BitConverter.ToUInt32(data, 10);
            Assert.Equal(1u, BitConverter.ToUInt32(data, 14));             // one row
            int textLength = BitConverter.ToInt32(data, 18);
            // the stored text, read as the controller reads a result after the licence check
            var rows = await _server.Call("ReadDataAsync", ADSRDWRT_SQLDBREADDATA, 0, Bytes(handle, 0, 1, (byte)8, true), (uint)textLength);
            string text = PlcData.ReadString(rows.GetBytes(), 0, textLength);
            Assert.StartsWith("SELECT", text);
            Assert.Contains("tbl_data", text);
            // The stored length counts a terminating zero byte, so a 30-byte UTF-8 text reports a
            // length of 31.
            Assert.Equal(Encoding.UTF8.GetByteCount(text) + 1, textLength);
        }

        [Fact]
        public async Task Insert_text_is_built_without_column_types_and_with_a_hex_blob()
        {
            // INSERT with values and no types: the values are taken as text
            string text = await CommandText(SQLiteTypeId, Bytes(1, new byte[] { 0, 0, 0, 1 }, 0, 2, ("", 256), ("tbl_data", 256), ("id", 51), ("value", 51), ("1", 256), ("abc", 256)));
            Assert.StartsWith("INSERT", text);
            Assert.Contains("'abc'", text);
            // a BYTE[] value given as hex without dashes keeps all its bytes
            Assert.Contains("X'0A0B0C'", await CommandText(SQLiteTypeId, Bytes(1, new byte[] { 0, 0, 1, 1 }, 0, 1, ("", 256), ("tbl_data", 256), ("b", 51), ("BYTE[]", 11), ("0A0B0C", 256))));
        }

        [Fact]
        public async Task Influx_text_keeps_its_line_breaks_and_escapes_string_fields()
        {
            // SELECT with line breaks: the last column keeps its line break and loses its comma
            Assert.StartsWith("SELECT \n\"id\", \n\"value\"\n FROM ", await CommandText(23, Bytes(0, new byte[] { 1, 0, 0, 0 }, 0, 2, ("", 256), ("m", 256), ("id", 51), ("value", 51))));
            // a quote and a backslash in a string field are escaped for the line protocol
            Assert.EndsWith("s=\"a\\\"b\\\\c\" ", await CommandText(23, Bytes(1, new byte[] { 0, 0, 1, 1 }, 0, 1, ("", 256), ("m", 256), ("s", 51), ("STRING", 11), ("a\"b\\c", 256))));
        }

        /// <summary>
        /// The command text the plug-in of the type builds for the request, read as the controller
        /// reads a result.
        /// </summary>
        private async Task<string> CommandText(uint typeId, byte[] request)
        {
            // The reply layout is the same as in
            // Sql_text_is_built_by_the_command_builder_of_the_plugin: state at byte 8, handle at
            // byte 10, length at byte 18.
            var (error, data) = _controller.ReadWrite(ADSRDWRT_CREATESQLCMD, typeId, request, 64);
            Assert.Equal(AdsErrorCode.NoError, error);
            Assert.Equal(4, BitConverter.ToInt16(data, 8));            // Done_WithData
            int textLength = BitConverter.ToInt32(data, 18);
            // The text is read back through the handler with the handle from byte 10 and exactly
            // the reported length.
            var rows = await _server.Call("ReadDataAsync", ADSRDWRT_SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(data, 10), 0, 1, (byte)8, true), (uint)textLength);
            return PlcData.ReadString(rows.GetBytes(), 0, textLength);
        }
    }

    /// <summary>
    /// The plug-in loader on a built plug-in.
    /// </summary>
    public class PluginLoaderTests
    {
        [Fact]
        public void Loader_takes_the_most_derived_database_type_of_a_plugin()
        {
            string dll = Path.Combine(ServerPaths.PluginDir, "TF6420DBSrv.DBTypeExtension.PostgreSQL", "TF6420DBSrv.DBTypeExtension.PostgreSQL.dll");

            // The constructor loads the plug-in from the path of the built DLL.
            var plugin = new TF6420DBSrv.Core.Server.DBTypeExtension(dll);

            // Type id 22 and the async connector interface flag show which database type class the
            // loader took from the plug-in.
            Assert.Equal(22, plugin.DBType.DBTypeID);
            Assert.True(plugin.DBType.InterfaceType.HasFlag(TF6420DBSrv.DBTypeDefinition.DBType_Interface.ITcDBSrvConnectorAsync));
            Assert.NotNull(plugin.CreateAsyncTcDBSrvConnector());
        }
    }
}
