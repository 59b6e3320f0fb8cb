using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TwinCAT.Ams;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// Starts the runtime stand-in (bin/AdsRuntime.dll) once per test run on a free loopback port
    /// and points the ADS library at it.
    /// </summary>
    internal static class SharedStandIn
    {
        private static readonly Lazy<IPEndPoint> endPoint = new Lazy<IPEndPoint>(Start);

        public static IPEndPoint EndPoint => endPoint.Value;

        public static void Ensure() => _ = endPoint.Value;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static IPEndPoint Start()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, FreePort());
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "AdsRuntime.dll")}\" --listen={ep} --route=PLC1=5.1.2.3.1.1")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(); } catch { } };
            process.StandardOutput.ReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using var probe = new TcpClient();
                    probe.Connect(ep);
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            AmsConfiguration.RouterEndPoint = ep;
            return ep;
        }
    }
}
