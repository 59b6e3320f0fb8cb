// Stand-in for the controller runtime of this machine: an AMS router (AMS/TCP on
// 127.0.0.1:48898) that registers AMS ports for its TCP clients and routes AMS frames between
// them by AMS port, plus these local services on its AMS NetId 127.0.0.1.1.1:
//   port 1      router: status (IG 1/IO 1), port table (IG 2/IO 1), route table (IG 3/IO 1)
//   port 10000  system service: ReadState (Run), ReadDeviceInfo, target description (IG 700/IO 1)
//   port 30     licence service: refuses EVERY request with ADS error 0x724
//               (DeviceLicenseNotFound); it never grants a licence
//   port 851    controller (PLC) whose symbols come from plc-symbols.txt (see that file)
//
// Command line (all optional):
//   AdsRuntime [--listen=IP:PORT] [--route=NAME=NETID]...
//     --listen   AMS/TCP end point to listen on (default 127.0.0.1:48898)
//     --route    adds an entry NAME/NETID to the route table (repeatable; none by default)
using System.Net;
using AdsRuntime;
using TwinCAT.Ads;

var listen = new IPEndPoint(IPAddress.Loopback, 48898);
string netId = "127.0.0.1.1.1";
string symbolFile = Path.Combine(AppContext.BaseDirectory, "plc-symbols.txt");
var routes = new List<(string Name, byte[] NetId)>();

foreach (string arg in args)
{
    string value = arg.Contains('=') ? arg.Substring(arg.IndexOf('=') + 1) : string.Empty;
    if (arg.StartsWith("--listen=", StringComparison.OrdinalIgnoreCase))
        listen = IPEndPoint.Parse(value);
    else if (arg.StartsWith("--route=", StringComparison.OrdinalIgnoreCase) && value.Contains('='))
        routes.Add((value.Substring(0, value.IndexOf('=')), Router.ParseNetId(value.Substring(value.IndexOf('=') + 1))));
    else
    {
        Console.Error.WriteLine($"Unknown argument '{arg}'.");
        Console.Error.WriteLine("Usage: AdsRuntime [--listen=IP:PORT] [--route=NAME=NETID]...");
        return 2;
    }
}

var plc = PlcModel.Load(symbolFile);
var router = new Router(listen, Router.ParseNetId(netId), routes);
router.AddLocalPort(1, "Router", router.HandleRouterRequest);
router.AddLocalPort((ushort)AmsPort.SystemService, "SystemService", new SystemService().Handle);
router.AddLocalPort(30, "LicenseService", LicenseService.Handle);
router.AddLocalPort(851, "PlcRuntime", new PlcRuntime(plc).Handle);

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();

Console.WriteLine($"AMS router stand-in on {listen}, NetId {netId}, {plc.Symbols.Count} controller symbols from {symbolFile}.");
await router.RunAsync(stop.Token);
return 0;
