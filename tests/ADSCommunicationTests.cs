using TF6420DBSrv.ADSCommunication;
using TwinCAT.Ads;
using Xunit;

namespace TF6420DBSrv.Tests
{
    public class ADSCommunicationTests
    {
        private const string NetId = "127.0.0.1.1.1";

        public ADSCommunicationTests()
        {
            SharedStandIn.Ensure();
        }

        private static TargetRouteInfo Local => new TargetRouteInfo("<Local>", NetId, 0);

        [Fact]
        public async Task TargetRoutes_ReadFromRouter()
        {
            var routes = new TargetRoutes();
            await routes.ReadTargetRoutes(NetId, CancellationToken.None);

            Assert.Equal(NetId, routes.TargetNetID);
            Assert.Equal(new[] { "<Local>", "PLC1" }, routes.TargetRoutesList.Select(r => r.PcName));
            Assert.Equal("PLC1", routes.GetTargetRouteByNetID("5.1.2.3.1.1").PcName);
        }

        [Fact]
        public async Task DatabaseServerPort_NotRegisteredWhileNoServerRuns()
        {
            TargetDeviceInfo target = TF6420Target.CheckTcDBSrvRoute(Local);
            Assert.True(target.Available);
            Assert.False(target.TcDBSrvAvailable);
            Assert.Equal("4026", target.TCTargetVersion.Build);

            Assert.False((await TF6420Target.CheckTcDBSrvRouteAsync(Local, CancellationToken.None)).TcDBSrvAvailable);
        }

        [Fact]
        public async Task ServerStateDeviceInfoAndVersion_NotRunning()
        {
            var target = new TargetDeviceInfo("<Local>", NetId, string.Empty, true, false);

            TF6420Target.CheckTcDBSrvState(ref target, out string version, out string state, out TF6420Target.TcDBSrvState eState);
            Assert.Equal((string.Empty, string.Empty, TF6420Target.TcDBSrvState.none), (version, state, eState));
            Assert.Null(target.TargetSystemDevInfo);

            TF6420Target.ResultCheckTcDbSrvState result = await TF6420Target.CheckTcDBSrvStateAsync(target, CancellationToken.None);
            Assert.False(result.Succeded);
            Assert.Equal(TF6420Target.TcDBSrvState.none, result.eState);

            Assert.Null(await TF6420Target.GetTcDbSrvVersionAsync(target, CancellationToken.None));
            var ex = Assert.Throws<AdsErrorException>(() => TF6420Target.GetTcDBSrvVersion(target, out System.Version _));
            Assert.Equal(AdsErrorCode.TargetPortNotFound, ex.ErrorCode);
        }
    }
}
