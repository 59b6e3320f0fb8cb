/*
 * Checks the route and database-server queries of the ADS communication layer against the router
 * environment that SharedStandIn.Ensure prepares. The first class runs with no database server:
 * the device answers, but the state, version and server version come back empty, failed or null.
 * The second class is in the "Server" collection. It starts a StandInRuntime and an
 * InProcessServer, then reads the state and versions through both the synchronous and asynchronous
 * calls. It also checks that the state notification comes from one polling loop, which stops once
 * the notification is removed.
 */
using TF6420DBSrv.ADSCommunication;
using Xunit;

namespace TF6420DBSrv.Tests
{
    public class ADSCommunicationTests
    {
        /// <summary>
        /// The local NetId serves both as the router asked for routes and as the target of the
        /// local route.
        /// </summary>
        private const string NetId = "127.0.0.1.1.1";

        public ADSCommunicationTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test of the
            // class.
            SharedStandIn.Ensure();
        }

        /// <summary>
        /// Builds a new route object on each read, so no test sees changes another test made to it.
        /// </summary>
        private static TargetRouteInfo Local => new TargetRouteInfo("<Local>", NetId, 0);

        [Fact]
        public async Task TargetRoutes_ReadFromRouter()
        {
            var routes = new TargetRoutes();
            // Fills TargetRoutesList from the router at NetId; the expected list is the local
            // entry plus one remote route, PLC1.
            await routes.ReadTargetRoutes(NetId, CancellationToken.None);

            Assert.Equal(NetId, routes.TargetNetID);
            Assert.Equal(new[] { "<Local>", "PLC1" }, routes.TargetRoutesList.Select(r => r.PcName));
            // Lookup by NetId returns the matching entry of the list just read.
            Assert.Equal("PLC1", routes.GetTargetRouteByNetID("5.1.2.3.1.1").PcName);
        }

        [Fact]
        public async Task DatabaseServer_NotRegisteredAndNotRunningWhileNoServerRuns()
        {
            // With no server running, the device is reachable (Available) but the database server
            // is not found; the controller build read back is "4026".
            TargetDeviceInfo target = TF6420Target.CheckTcDBSrvRoute(Local);
            Assert.True(target.Available);
            Assert.False(target.TcDBSrvAvailable);
            Assert.Equal("4026", target.TCTargetVersion.Build);
            TargetDeviceInfo asyncTarget = await TF6420Target.CheckTcDBSrvRouteAsync(Local, CancellationToken.None);
            Assert.Equal((true, false), (asyncTarget.Available, asyncTarget.TcDBSrvAvailable));

            // Without a server, the state query leaves version and state empty and the enum at
            // none.
            TF6420Target.CheckTcDBSrvState(ref target, out string version, out string state, out TF6420Target.TcDBSrvState eState);
            Assert.Equal((string.Empty, string.Empty, TF6420Target.TcDBSrvState.none), (version, state, eState));
            Assert.False((await TF6420Target.CheckTcDBSrvStateAsync(target, CancellationToken.None)).Succeded);
            Assert.Null(await TF6420Target.GetTcDbSrvVersionAsync(target, CancellationToken.None));
        }
    }

    [Collection("Server")]
    public class ADSCommunicationServerTests
    {
        [Fact]
        public async Task RunningServer_StateDeviceInfoAndVersionRead()
        {
            using StandInRuntime runtime = StandInRuntime.Start();
            using InProcessServer server = await InProcessServer.StartAsync(runtime);
            // The same local route as the Local property of the class above, built inline because
            // this class has no such property.
            var local = new TargetRouteInfo("<Local>", "127.0.0.1.1.1", 0);
            TargetDeviceInfo target = TF6420Target.CheckTcDBSrvRoute(local);
            Assert.True(target.TcDBSrvAvailable);
            TF6420Target.CheckTcDBSrvState(ref target, out string version, out string state, out TF6420Target.TcDBSrvState eState);
            // The in-process server runs unlicensed, so both the text and the enum report no
            // licence; the version string ends in the server assembly version.
            Assert.Equal(("No License", TF6420Target.TcDBSrvState.noLicense), (state, eState));
            System.Version serverVersion = typeof(TF6420DBSrv.Core.Server.TcDbServer).Assembly.GetName().Version;
            Assert.EndsWith($": V{serverVersion}", version);

            // The asynchronous check must agree with the synchronous one on the version string,
            // and the version read must equal the assembly version.
            TF6420Target.ResultCheckTcDbSrvState result = await TF6420Target.CheckTcDBSrvStateAsync(target, CancellationToken.None);
            Assert.True(result.Succeded);
            Assert.Equal(version, result.strVersion);
            Assert.Equal(serverVersion, await TF6420Target.GetTcDbSrvVersionAsync(target, CancellationToken.None));

            // the state is polled by one loop, also when the notification is added twice, and
            // none arrives once it is removed
            var watcher = new TF6420Target();
            // The handler may run on another thread, so the count is raised with Interlocked and
            // read with Volatile.
            int states = 0;
            watcher.TcDBSeverStateChanged += (s, e) => Interlocked.Increment(ref states);
            watcher.AddTcDBSrvStateNotification(local.netID);
            watcher.AddTcDBSrvStateNotification(local.netID);
            // Waits at most 50 × 100 ms = 5 s for the first event.
            for (int i = 0; i < 50 && Volatile.Read(ref states) == 0; i++)
                await Task.Delay(100);
            watcher.RemoveTcDBSrvStateNotification();
            // The 1 s pause lets a poll already under way finish; the count taken then must stay
            // unchanged over the next 2 s.
            await Task.Delay(1000);
            int removed = Volatile.Read(ref states);
            await Task.Delay(2000);
            Assert.True(removed > 0);
            Assert.Equal(removed, Volatile.Read(ref states));
        }
    }
}
