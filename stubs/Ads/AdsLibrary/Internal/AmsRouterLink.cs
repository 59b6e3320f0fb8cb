// Stand-in for the ADS library's connection to the local AMS router: one AMS/TCP connection that
// registers an AMS port (port connect 0x1000), receives frames and unregisters (0x0001).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using TwinCAT.Ams;

namespace TwinCAT.Ads.Internal
{
    internal sealed class AmsRouterLink : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private int _closed;

        private static readonly object s_localLock = new object();
        private static string s_localEndPoint;
        private static AmsNetId s_localNetId;

        private AmsRouterLink(TcpClient tcp, AmsNetId localNetId, int localPort)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
            LocalNetId = localNetId;
            LocalPort = localPort;
        }

        public AmsNetId LocalNetId { get; }

        public int LocalPort { get; }

        public bool IsOpen => Volatile.Read(ref _closed) == 0;

        /// <summary>Called for every AMS frame received (on the receive task).</summary>
        public Action<AmsFrame> FrameReceived;

        /// <summary>Called once when the link ends; true if it was closed by <see cref="Close"/>.</summary>
        public Action<bool> Closed;

        /// <summary>Connects to <see cref="AmsConfiguration.RouterEndPoint"/> and registers <paramref name="requestedPort"/> (0: any free port).</summary>
        public static AmsRouterLink Open(ushort requestedPort, int timeoutMs)
        {
            IPEndPoint endPoint = AmsConfiguration.RouterEndPoint;
            var tcp = new TcpClient(endPoint.AddressFamily) { NoDelay = true };
            try
            {
                if (!tcp.ConnectAsync(endPoint.Address, endPoint.Port).Wait(timeoutMs))
                    throw new AdsErrorException($"AMS router {endPoint} not reachable", AdsErrorCode.ClientPortNotOpen);
                var stream = tcp.GetStream();
                var request = new byte[2];
                BinaryPrimitives.WriteUInt16LittleEndian(request, requestedPort);
                stream.Write(AmsFrame.TcpPacket(AmsTcpCommand.PortConnect, request));

                using var cts = new CancellationTokenSource(timeoutMs);
                var reply = AmsFrame.ReadTcpPacketAsync(stream, cts.Token).GetAwaiter().GetResult();
                if (reply == null || reply.Value.Command != AmsTcpCommand.PortConnect || reply.Value.Payload.Length < 8)
                    throw new AdsErrorException($"AMS port {requestedPort} could not be registered", AdsErrorCode.RouterPortAlreadyInUse);
                var netId = new AmsNetId(reply.Value.Payload.AsSpan(0, 6).ToArray());
                ushort port = BinaryPrimitives.ReadUInt16LittleEndian(reply.Value.Payload.AsSpan(6));
                if (port == 0 || (requestedPort != 0 && port != requestedPort))
                    throw new AdsErrorException($"AMS port {requestedPort} could not be registered", AdsErrorCode.RouterPortAlreadyInUse);
                lock (s_localLock)
                {
                    s_localEndPoint = endPoint.ToString();
                    s_localNetId = netId;
                }
                return new AmsRouterLink(tcp, netId, port);
            }
            catch (Exception ex) when (ex is AggregateException or SocketException or IOException or OperationCanceledException)
            {
                tcp.Dispose();
                throw new AdsErrorException($"AMS router {endPoint} not reachable: {ex.GetBaseException().Message}", AdsErrorCode.ClientPortNotOpen);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
        }

        /// <summary>The NetId of the router at the current end point (learned at the last port connect, else asked now).</summary>
        public static AmsNetId QueryLocalNetId()
        {
            string endPoint = AmsConfiguration.RouterEndPoint.ToString();
            lock (s_localLock)
            {
                if (s_localNetId != null && s_localEndPoint == endPoint)
                    return s_localNetId;
            }
            try
            {
                using var link = Open(0, 1000);
                return link.LocalNetId;
            }
            catch (AdsErrorException)
            {
                return null;
            }
        }

        /// <summary>Starts receiving; call after the handlers are set.</summary>
        public void Start() => _ = Task.Run(ReceiveLoopAsync);

        private async Task ReceiveLoopAsync()
        {
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    var packet = await AmsFrame.ReadTcpPacketAsync(_stream, _cts.Token).ConfigureAwait(false);
                    if (packet == null)
                        break;
                    if (packet.Value.Command == AmsTcpCommand.AmsCommand)
                        FrameReceived?.Invoke(AmsFrame.Parse(packet.Value.Payload));
                }
            }
            catch (Exception)
            {
                // connection lost
            }
            Shutdown(false);
        }

        public async Task SendAsync(AmsFrame frame, CancellationToken cancel)
        {
            if (!IsOpen)
                throw new AdsErrorException("AMS port not open", AdsErrorCode.ClientPortNotOpen);
            frame.SourceNetId = LocalNetId.GetBytes();
            frame.SourcePort = (ushort)LocalPort;
            byte[] packet = frame.ToTcpPacket();
            await _sendLock.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                await _stream.WriteAsync(packet, cancel).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                Shutdown(false);
                throw new AdsErrorException("AMS router connection lost", AdsErrorCode.ClientPortNotOpen);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>Unregisters the port (0x0001) and closes the connection.</summary>
        public void Close()
        {
            if (!IsOpen)
                return;
            try
            {
                var payload = new byte[2];
                BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)LocalPort);
                if (_sendLock.Wait(1000))
                {
                    try { _stream.Write(AmsFrame.TcpPacket(AmsTcpCommand.PortClose, payload)); }
                    finally { _sendLock.Release(); }
                }
            }
            catch (Exception)
            {
                // already gone
            }
            Shutdown(true);
        }

        private void Shutdown(bool byClose)
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;
            _cts.Cancel();
            try { _tcp.Dispose(); } catch (Exception) { }
            Closed?.Invoke(byClose);
        }

        public void Dispose() => Close();
    }
}
