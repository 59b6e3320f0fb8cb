using TwinCAT.Ams;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// One runtime stand-in for the tests outside the "Server" collection, started on first use and
    /// set as the router end point of the ADS library.
    /// </summary>
    internal static class SharedStandIn
    {
        private static readonly Lazy<StandInRuntime> runtime = new Lazy<StandInRuntime>(() =>
        {
            StandInRuntime started = StandInRuntime.Start(0, "--route=PLC1=5.1.2.3.1.1");
            AppDomain.CurrentDomain.ProcessExit += (_, _) => started.Dispose();
            return started;
        });

        public static void Ensure()
        {
            AmsConfiguration.RouterEndPoint = runtime.Value.EndPoint;
        }
    }
}
