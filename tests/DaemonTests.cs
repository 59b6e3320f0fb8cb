/*
 * Runs the server daemon as a child process against a StandInRuntime and checks it only from
 * outside. The checks use its ADS state as read by a controller client, the lines it prints and
 * the files it writes. The tests cover start and Ctrl+C, reconfiguring after the runtime restarts,
 * shutdown by an ADS control request, a daemon started before its runtime, and a plug-in switched
 * off in the supported types file. Several tests reset the shared server files first, and the
 * Server collection keeps them from running in parallel with other tests in that collection.
 */
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using TwinCAT.Ads;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// The daemon process as the README starts it, on the stand-in runtime.
    /// </summary>
    [Collection("Server")]
    public class DaemonTests
    {
        [Fact]
        public void Daemon_starts_against_the_runtime_and_stops_on_ctrl_c()
        {
            // Resetting the server files first means the file checks below prove this run created
            // them.
            ServerPaths.ResetServerFiles();
            using var runtime = StandInRuntime.Start();
            using var daemon = DaemonProcess.Start(runtime);

            // registered on 21372, running, licence refused by the runtime
            using (var controller = new ControllerClient(runtime))
            {
                var state = controller.Client.ReadStateAsync(CancellationToken.None).GetAwaiter().GetResult();
                Assert.Equal(AdsErrorCode.NoError, state.ErrorCode);
                Assert.Equal(AdsState.Run, state.State.AdsState);
                Assert.Equal(3, state.State.DeviceState);
            }
            // A single start must produce exactly one licence check result line.
            Assert.Equal(1, daemon.CountLines("LicenseCheck Result: Licence_invalid"));
            // plug-ins loaded and listed, configuration and error log created
            var supported = XDocument.Load(ServerPaths.SupportedDBTypesFile).Root.Elements("DBType").Select(e => (string)e.Attribute("DllName")).ToList();
            Assert.Contains("TF6420DBSrv.DBTypeExtension.SQLite.dll", supported);
            Assert.DoesNotContain(supported, n => n.StartsWith("Microsoft.") || n.StartsWith("System."));
            Assert.True(File.Exists(ServerPaths.ConfigFile));
            Assert.True(File.Exists(ServerPaths.ErrorLogFile));
            // The information log is a SQLite file written by the daemon's logger in the
            // background, so it is polled instead of read once.
            Assert.True(InformationLogHolds("LicenseCheck Result"));

            daemon.SendCtrlC();
            // Waits up to 20 s for the process to exit with code 0, then expects exactly one stop
            // message.
            Assert.True(daemon.WaitForExit(20000));
            Assert.Equal(0, daemon.ExitCode);
            Assert.Equal(1, daemon.CountLines("BackgroundService stopped."));
        }

        [Fact]
        public void Daemon_restarts_its_configuration_when_the_router_comes_back()
        {
            using var runtime = StandInRuntime.Start();
            using var daemon = DaemonProcess.Start(runtime);

            // Restarting the runtime makes the daemon stop its configuration and start it again,
            // which shows up as a second ConfigurationStart line and a second licence line.
            runtime.Restart();
            daemon.WaitForLine("### ConfigurationStart", count: 2);
            daemon.WaitForLine("Configuration Stopped.");
            daemon.WaitForLine("LicenseCheck Result: Licence_invalid", count: 2);

            // the server port is registered again by the library within about a second
            using var controller = new ControllerClient(runtime);
            var state = controller.Client.ReadStateAsync(CancellationToken.None).GetAwaiter().GetResult();
            // Polls up to 50 times at 200 ms intervals, about 10 s, because the port can be
            // registered again later than the log lines appear.
            for (int i = 0; i < 50 && state.ErrorCode != AdsErrorCode.NoError; i++)
            {
                Thread.Sleep(200);
                state = controller.Client.ReadStateAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            Assert.Equal(AdsErrorCode.NoError, state.ErrorCode);
            Assert.Equal(AdsState.Run, state.State.AdsState);
            Assert.Equal(3, state.State.DeviceState);
        }

        [Fact]
        public void Daemon_stops_when_a_controller_requests_shutdown()
        {
            using var runtime = StandInRuntime.Start();
            using var daemon = DaemonProcess.Start(runtime);
            using var port = new AmsTestPort(runtime);

            // An ADS write control with the Shutdown state is all it takes; success means the
            // process exits within 20 s and prints one shutdown line.
            Assert.Equal(AdsErrorCode.NoError, port.WriteControl(AdsState.Shutdown, 0));

            Assert.True(daemon.WaitForExit(20000));
            Assert.Equal(1, daemon.CountLines("Shutting down..."));
        }

        [Fact]
        public void Daemon_connects_once_the_runtime_is_started_after_it()
        {
            // Nothing listens on the free port yet, so the daemon first logs a connection failure.
            // Starting the runtime on that same port afterwards lets a later attempt succeed.
            int routerPort = ServerPaths.FreeTcpPort();
            using var daemon = new LateDaemon(routerPort);
            daemon.WaitForLine("Failed to connect to server");

            using var runtime = StandInRuntime.Start(routerPort);
            daemon.WaitForLine(DaemonProcess.Started);
            using var controller = new ControllerClient(runtime);
            Assert.Equal(AdsState.Run, controller.Client.ReadStateAsync(CancellationToken.None).GetAwaiter().GetResult().State.AdsState);
        }

        [Fact]
        public void Plugin_disabled_in_the_supported_types_is_not_loaded()
        {
            ServerPaths.ResetServerFiles();
            // Marking the SQLite plug-in as unsupported before start must keep its id out of the
            // list read over ADS; the finally block restores the files for the other tests.
            File.WriteAllText(ServerPaths.SupportedDBTypesFile,
                "<DBTypeExtensionList><DBType DllName=\"TF6420DBSrv.DBTypeExtension.SQLite.dll\" Supported=\"false\" /></DBTypeExtensionList>");
            try
            {
                using var runtime = StandInRuntime.Start();
                using var daemon = DaemonProcess.Start(runtime);
                using var controller = new ControllerClient(runtime);

                // Reads up to 20 entries of 341 bytes each; the Int32 at the start of every entry
                // is the type id.
                var (error, data) = controller.Read(ADSREAD_DBTYPEEXTENSIONS, 0, 20 * 341);

                Assert.Equal(AdsErrorCode.NoError, error);
                var ids = Enumerable.Range(0, data.Length / 341).Select(i => BitConverter.ToInt32(data, i * 341)).ToList();
                Assert.DoesNotContain(18, ids);
                Assert.Contains(22, ids);
            }
            finally
            {
                ServerPaths.ResetServerFiles();
            }
        }

        /// <summary>
        /// Whether the information log holds a message with the text, once the daemon's logger
        /// has written it.
        /// </summary>
        private static bool InformationLogHolds(string text)
        {
            // Tries for about 10 s (50 × 200 ms). A missing file, or a query that fails because
            // the table does not exist yet, just moves on to the next try.
            for (int i = 0; i < 50; i++)
            {
                Thread.Sleep(200);
                if (!File.Exists(ServerPaths.InformationLogFile))
                    continue;
                // The connection is read-only, and the text is bound as a parameter and wrapped in
                // % for a substring match.
                using var log = new SqliteConnection($"Data Source={ServerPaths.InformationLogFile};Mode=ReadOnly");
                log.Open();
                using var cmd = new SqliteCommand("SELECT COUNT(*) FROM LogEntries WHERE Message LIKE '%' || $text || '%'", log);
                cmd.Parameters.AddWithValue("$text", text);
                try
                {
                    if ((long)cmd.ExecuteScalar() > 0)
                        return true;
                }
                catch (SqliteException)
                {
                    // the table is not created yet
                }
            }
            return false;
        }

        /// <summary>
        /// A daemon started before its runtime.
        /// </summary>
        private sealed class LateDaemon : ChildProcess
        {
            public LateDaemon(int routerPort)
            {
                // The router address is given on the command line directly, so this process can
                // start while nothing listens on that port.
                StartProcess(ServerPaths.DaemonDll, "--console", $"--umRuntime=127.0.0.1:{routerPort}");
            }
        }
    }
}
