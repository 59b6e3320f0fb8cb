// Stand-in for the AMS router of the controller runtime: AMS/TCP server that registers AMS ports
// (0x1000 port connect, 0x0001 close), routes AMS frames by target port to its TCP clients or to
// the local services, and answers the router's own port 1.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TwinCAT.Ads;
using TwinCAT.Ads.Internal;

namespace AdsRuntime
{
    /// <summary>Handles one ADS request to a local service; returns the ADS response data (starting with the ADS return code).</summary>
    internal delegate byte[] LocalHandler(AmsFrame request);

    internal sealed class Router
    {
        private const int FirstDynamicPort = 32768;

        private sealed class Client
        {
            public required TcpClient Tcp;
            public required NetworkStream Stream;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
            public readonly HashSet<ushort> Ports = new();
            public string Name = string.Empty;
        }

        private readonly IPEndPoint _endPoint;
        private readonly byte[] _netId;
        private readonly List<(string Name, byte[] NetId)> _routes;
        private readonly object _lock = new object();
        private readonly Dictionary<ushort, Client> _clientPorts = new();
        private readonly Dictionary<ushort, (string Name, LocalHandler Handler)> _localPorts = new();

        public Router(IPEndPoint endPoint, byte[] netId, List<(string Name, byte[] NetId)> routes)
        {
            _endPoint = endPoint;
            _netId = netId;
            _routes = routes;
            // Listening starts here, so the ready line printed after construction means that
            // clients can connect.
            _listener = new TcpListener(_endPoint);
            _listener.Start();
        }

        private readonly TcpListener _listener;

        public static byte[] ParseNetId(string text)
        {
            var parts = text.Split('.');
            if (parts.Length != 6)
                throw new FormatException($"Invalid AMS NetId '{text}'.");
            return parts.Select(byte.Parse).ToArray();
        }

        public void AddLocalPort(ushort port, string name, LocalHandler handler) => _localPorts[port] = (name, handler);

        public async Task RunAsync(CancellationToken stop)
        {
            var listener = _listener;
            using var reg = stop.Register(listener.Stop);
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var tcp = await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false);
                    tcp.NoDelay = true;
                    _ = Task.Run(() => ServeAsync(tcp, stop));
                }
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
            }
        }

        private async Task ServeAsync(TcpClient tcp, CancellationToken stop)
        {
            var client = new Client { Tcp = tcp, Stream = tcp.GetStream(), Name = tcp.Client.RemoteEndPoint?.ToString() ?? "?" };
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var packet = await AmsFrame.ReadTcpPacketAsync(client.Stream, stop).ConfigureAwait(false);
                    if (packet == null)
                        break;
                    var (command, payload) = packet.Value;
                    switch (command)
                    {
                        case AmsTcpCommand.PortConnect:
                            await PortConnectAsync(client, payload.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(payload) : (ushort)0).ConfigureAwait(false);
                            break;
                        case AmsTcpCommand.PortClose:
                            if (payload.Length >= 2)
                                Unregister(client, BinaryPrimitives.ReadUInt16LittleEndian(payload));
                            break;
                        case AmsTcpCommand.AmsCommand:
                            await RouteAsync(client, AmsFrame.Parse(payload)).ConfigureAwait(false);
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or InvalidDataException)
            {
            }
            finally
            {
                lock (_lock)
                {
                    foreach (ushort port in client.Ports)
                        _clientPorts.Remove(port);
                    client.Ports.Clear();
                }
                tcp.Dispose();
            }
        }

        /// <summary>Registers the requested port (0: next free dynamic port); the reply carries the NetId and the port, port 0 if refused.</summary>
        private async Task PortConnectAsync(Client client, ushort requested)
        {
            ushort port = 0;
            lock (_lock)
            {
                if (requested == 0)
                {
                    for (int p = FirstDynamicPort; p <= ushort.MaxValue; p++)
                        if (!IsUsed((ushort)p)) { port = (ushort)p; break; }
                }
                else if (!IsUsed(requested))
                {
                    port = requested;
                }
                if (port != 0)
                {
                    _clientPorts[port] = client;
                    client.Ports.Add(port);
                }
            }
            if (port == 0)
                Console.WriteLine($"Port {requested} refused for {client.Name} (in use).");
            else if (requested != 0)
                Console.WriteLine($"Port {port} registered for {client.Name}.");
            var reply = new byte[8];
            _netId.CopyTo(reply, 0);
            BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(6), port);
            await SendAsync(client, AmsFrame.TcpPacket(AmsTcpCommand.PortConnect, reply)).ConfigureAwait(false);
        }

        private bool IsUsed(ushort port) => _clientPorts.ContainsKey(port) || _localPorts.ContainsKey(port);

        private void Unregister(Client client, ushort port)
        {
            lock (_lock)
            {
                if (_clientPorts.TryGetValue(port, out var owner) && owner == client)
                {
                    _clientPorts.Remove(port);
                    client.Ports.Remove(port);
                }
            }
        }

        private async Task RouteAsync(Client from, AmsFrame frame)
        {
            // Frames for any other NetId are refused, even when that NetId is in the route table.
            // A TwinCAT AMS router forwards such frames over the matching route.
            if (!frame.TargetNetId.AsSpan().SequenceEqual(_netId))
            {
                await ReplyErrorAsync(from, frame, (uint)AdsErrorCode.TargetMachineNotFound).ConfigureAwait(false);
                return;
            }
            Client target;
            (string Name, LocalHandler Handler) local;
            lock (_lock)
            {
                _clientPorts.TryGetValue(frame.TargetPort, out target);
                _localPorts.TryGetValue(frame.TargetPort, out local);
            }
            if (local.Handler != null)
            {
                if (frame.IsResponse)
                    return;
                byte[] data;
                try
                {
                    data = local.Handler(frame);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Port {frame.TargetPort}: request {frame.CommandId} failed: {ex.Message}");
                    data = Ads.Error(frame.CommandId, (uint)AdsErrorCode.DeviceError);
                }
                await SendAsync(from, frame.CreateResponse(data).ToTcpPacket()).ConfigureAwait(false);
            }
            else if (target != null)
            {
                await SendAsync(target, frame.ToTcpPacket()).ConfigureAwait(false);
            }
            else
            {
                await ReplyErrorAsync(from, frame, (uint)AdsErrorCode.TargetPortNotFound).ConfigureAwait(false);
            }
        }

        private async Task ReplyErrorAsync(Client to, AmsFrame request, uint amsError)
        {
            if (request.IsResponse || request.CommandId == AdsCommand.DeviceNotification)
                return;
            await SendAsync(to, request.CreateResponse(Array.Empty<byte>(), amsError).ToTcpPacket()).ConfigureAwait(false);
        }

        private static async Task SendAsync(Client client, byte[] packet)
        {
            await client.SendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await client.Stream.WriteAsync(packet).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // the client has gone; its ports are removed by its receive task
            }
            finally
            {
                client.SendLock.Release();
            }
        }

        #region router port 1

        /// <summary>Router status (IG 1/IO 1), port table (IG 2/IO 1), route table (IG 3/IO 1).</summary>
        public byte[] HandleRouterRequest(AmsFrame request)
        {
            // Only Read is answered for the router's own port; every other command gives
            // DeviceServiceNotSupported.
            if (request.CommandId != AdsCommand.Read || request.Data.Length < 12)
                return Ads.Error(request.CommandId, (uint)AdsErrorCode.DeviceServiceNotSupported);
            uint group = BitConverter.ToUInt32(request.Data, 0), offset = BitConverter.ToUInt32(request.Data, 4);
            int length = BitConverter.ToInt32(request.Data, 8);
            List<(ushort Port, string Name, bool Fixed)> ports;
            lock (_lock)
            {
                ports = _localPorts.Select(kv => (kv.Key, kv.Value.Name, true))
                    .Concat(_clientPorts.Select(kv => (kv.Key, $"Port_{kv.Key}", kv.Key < FirstDynamicPort)))
                    .OrderBy(p => p.Item1).ToList();
            }
            var w = new PayloadWriter();
            switch ((group, offset))
            {
                case (1, 1):
                    // Apart from the port count, these status fields are fixed numbers here and
                    // are not taken from router state.
                    w.U32(32 * 1024 * 1024).U32(32 * 1024 * 1024).U32((uint)ports.Count).U32(0).U32(1)
                     .U8(0).U8(0).U8(0).U8(0).U32(1000).U32(0);
                    break;
                case (2, 1):
                    foreach (var p in ports)
                    {
                        // bool fixed + 3 pad, port, queue size, port type (R3 port), attributes, name[32]
                        w.U8((byte)(p.Fixed ? 1 : 0)).U8(0).U8(0).U8(0).U16(p.Port).U16(0).U32(1).U32(0).Bytes(Ads.Fixed(p.Name, 32));
                    }
                    break;
                case (3, 1):
                    foreach (var r in _routes)
                    {
                        // reserved, port, queue size, port type (TP port 5), reserved, attributes (2), reserved, name[32], reserved, NetId
                        w.U32(0).U16(0).U16(0).U16(5).U16(0).U16(2).U16(0).Bytes(Ads.Fixed(r.Name, 32)).U32(0).Bytes(r.NetId);
                    }
                    break;
                default:
                    return Ads.Error(request.CommandId, (uint)AdsErrorCode.DeviceInvalidGroup);
            }
            return Ads.ReadData(w.ToArray(), length);
        }

        #endregion
    }

    /// <summary>ADS response payloads.</summary>
    internal static class Ads
    {
        /// <summary>Response with an error code, shaped for the command.</summary>
        public static byte[] Error(ushort command, uint code)
        {
            var w = new PayloadWriter().U32(code);
            switch (command)
            {
                case AdsCommand.ReadDeviceInfo: w.Bytes(new byte[20]); break;
                case AdsCommand.Read:
                case AdsCommand.ReadWrite:
                case AdsCommand.ReadState:
                case AdsCommand.AddDeviceNotification: w.U32(0); break;
            }
            return w.ToArray();
        }

        /// <summary>Read/ReadWrite response: at most <paramref name="maxLength"/> bytes of data.</summary>
        public static byte[] ReadData(ReadOnlySpan<byte> data, int maxLength)
        {
            var d = data.Slice(0, Math.Min(data.Length, Math.Max(0, maxLength)));
            return new PayloadWriter().U32(0).U32((uint)d.Length).Bytes(d).ToArray();
        }

        public static byte[] State(AdsState state, ushort deviceState) => new PayloadWriter().U32(0).U16((ushort)state).U16(deviceState).ToArray();

        public static byte[] DeviceInfo(string name, byte major, byte minor, ushort build)
            => new PayloadWriter().U32(0).U8(major).U8(minor).U16(build).Bytes(Fixed(name, 16)).ToArray();

        /// <summary>A zero-terminated ASCII text in a field of <paramref name="size"/> bytes.</summary>
        public static byte[] Fixed(string text, int size)
        {
            var b = new byte[size];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, size - 1), b, 0);
            return b;
        }

        public static byte[] Ok() => new PayloadWriter().U32(0).ToArray();
    }
}
