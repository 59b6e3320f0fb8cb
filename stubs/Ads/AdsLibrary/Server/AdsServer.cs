// Stand-in for the ADS library's server base class: registers an AMS port at the local AMS
// router, hands every incoming ADS request to the matching overridable handler, sends the
// handler's result back to the sender, and sends device notifications to clients.
using System.Buffers.Binary;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TwinCAT.Ads.Internal;

namespace TwinCAT.Ads
{
    /// <summary>Settings of a device notification as requested by a client.</summary>
    public class NotificationSettings
    {
        public NotificationSettings(int cycleTime)
        {
            CycleTime = cycleTime;
        }

        /// <summary>Cycle time in 100 ns units, as sent by the client.</summary>
        public int CycleTime { get; }
    }
}

namespace TwinCAT.Ads.Server
{
    public class ServerConnectionStateChangedEventArgs : EventArgs
    {
        public ServerConnectionStateChangedEventArgs(ConnectionState state)
        {
            State = state;
        }

        public ConnectionState State { get; }
    }

    /// <summary>One sample of a device notification: the notification handle and its data.</summary>
    public class NotificationDataSample
    {
        public NotificationDataSample(uint handle, Memory<byte> data)
        {
            Handle = handle;
            Data = data;
        }

        public uint Handle { get; }

        public Memory<byte> Data { get; }

        public int SampleSize => Data.Length;
    }

    /// <summary>Samples sharing one time stamp (taken when the stamp is created).</summary>
    public class NotificationSamplesStamp
    {
        public NotificationSamplesStamp(NotificationDataSample[] samples)
        {
            Samples = samples ?? Array.Empty<NotificationDataSample>();
            TimeStamp = DateTimeOffset.UtcNow;
        }

        public DateTimeOffset TimeStamp { get; }

        public NotificationDataSample[] Samples { get; }
    }

    public class AdsServer : IDisposable
    {
        private readonly object _lock = new object();
        private readonly ushort _port;
        private readonly string _portName;
        private readonly ILogger _logger;
        private AmsRouterLink _link;
        private ConnectionState _state = ConnectionState.Disconnected;
        private bool _stopped;
        private bool _disposed;

        public AdsServer(ushort port, string portName, ILoggerFactory loggerFactory)
        {
            _port = port;
            _portName = portName ?? string.Empty;
            _logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger(typeof(AdsServer).FullName);
        }

        /// <summary>Version answered to ReadDeviceInfo (with the port name as device name).</summary>
        protected Version serverVersion { get; set; } = new Version(1, 0, 0);

        public event EventHandler<ServerConnectionStateChangedEventArgs> ServerConnectionStateChanged;

        /// <summary>Registers the server port at the local AMS router; returns the registered port.</summary>
        public int ConnectServer()
        {
            AmsRouterLink link;
            lock (_lock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().Name);
                _stopped = false;
                if (_link != null && _link.IsOpen)
                    return _link.LocalPort;
                link = AmsRouterLink.Open(_port, 5000);
                link.FrameReceived = frame => _ = HandleFrameAsync(frame);
                link.Closed = byClose => OnLinkClosed(link, byClose);
                _link = link;
                link.Start();
            }
            _logger.LogDebug("AMS port {Port} ({Name}) registered at {NetId}.", link.LocalPort, _portName, link.LocalNetId);
            SetState(ConnectionState.Connected);
            return link.LocalPort;
        }

        /// <summary>Unregisters the server port.</summary>
        public void Disconnect()
        {
            AmsRouterLink link;
            lock (_lock)
            {
                _stopped = true;
                link = _link;
                _link = null;
            }
            link?.Close();
            SetState(ConnectionState.Disconnected);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            Disconnect();
            _disposed = true;
        }

        private void SetState(ConnectionState state)
        {
            lock (_lock)
            {
                if (_state == state)
                    return;
                _state = state;
            }
            ServerConnectionStateChanged?.Invoke(this, new ServerConnectionStateChangedEventArgs(state));
        }

        /// <summary>A lost router connection is re-established (port registered again) until Disconnect.</summary>
        private void OnLinkClosed(AmsRouterLink link, bool byClose)
        {
            if (byClose)
                return;
            lock (_lock)
            {
                if (_link != link)
                    return;
                _link = null;
            }
            _logger.LogWarning("AMS router connection of port {Port} lost.", _port);
            SetState(ConnectionState.Lost);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    lock (_lock)
                    {
                        if (_stopped || _disposed || _link != null)
                            return;
                    }
                    try
                    {
                        ConnectServer();
                        return;
                    }
                    catch (Exception)
                    {
                        // router still away
                    }
                }
            });
        }

        #region request dispatch

        private async Task HandleFrameAsync(AmsFrame frame)
        {
            if (frame.IsResponse)
                return;
            await Task.Yield();
            var sender = new AmsAddress(new AmsNetId(frame.SourceNetId), frame.SourcePort);
            uint invokeId = frame.InvokeId;
            var d = frame.Data;
            var cancel = CancellationToken.None;
            try
            {
                switch (frame.CommandId)
                {
                    case AdsCommand.ReadDeviceInfo:
                        {
                            var name = new byte[16];
                            Encoding.ASCII.GetBytes(_portName, 0, Math.Min(_portName.Length, 15), name, 0);
                            var v = serverVersion ?? new Version(0, 0, 0);
                            var payload = new PayloadWriter().U32(0).U8((byte)v.Major).U8((byte)v.Minor).U16((ushort)Math.Max(0, v.Build)).Bytes(name);
                            await SendResponseAsync(frame, payload.ToArray()).ConfigureAwait(false);
                            break;
                        }
                    case AdsCommand.Read when d.Length >= 12:
                        {
                            var r = await OnReadAsync(sender, invokeId, U32(d, 0), U32(d, 4), (int)U32(d, 8), cancel).ConfigureAwait(false);
                            if (r != null)
                                await ReadResponseAsync(sender, invokeId, r.ErrorCode, r.Data, cancel).ConfigureAwait(false);
                            break;
                        }
                    case AdsCommand.Write when d.Length >= 12:
                        {
                            var data = d.AsMemory(12, (int)Math.Min(U32(d, 8), (uint)(d.Length - 12)));
                            var r = await OnWriteAsync(sender, invokeId, U32(d, 0), U32(d, 4), data, cancel).ConfigureAwait(false);
                            if (r != null)
                                await WriteResponseAsync(sender, invokeId, r.ErrorCode, cancel).ConfigureAwait(false);
                            break;
                        }
                    case AdsCommand.ReadState:
                        {
                            var r = await OnReadDeviceStateAsync(sender, invokeId, cancel).ConfigureAwait(false);
                            if (r != null)
                            {
                                var s = r.State ?? new StateInfo();
                                await SendResponseAsync(frame, new PayloadWriter().U32((uint)r.ErrorCode).U16((ushort)s.AdsState).U16(s.DeviceState).ToArray()).ConfigureAwait(false);
                            }
                            break;
                        }
                    case AdsCommand.WriteControl when d.Length >= 8:
                        {
                            var data = d.AsMemory(8, (int)Math.Min(U32(d, 4), (uint)(d.Length - 8)));
                            var r = await OnWriteControlAsync(sender, invokeId, (AdsState)BinaryPrimitives.ReadInt16LittleEndian(d), BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(2)), data, cancel).ConfigureAwait(false);
                            if (r != null)
                                await SendResponseAsync(frame, new PayloadWriter().U32((uint)r.ErrorCode).ToArray()).ConfigureAwait(false);
                            break;
                        }
#pragma warning disable CS0612, CS0618
                    case AdsCommand.AddDeviceNotification when d.Length >= 24:
                        // Only the cycle time at offset 20 is passed on. The transmission mode at
                        // offset 12 and the max delay at offset 16 of the request are dropped,
                        // while the library's NotificationSettings also carries a mode and a max
                        // delay.
                        await AddDeviceNotificationIndicationAsync(sender, invokeId, U32(d, 0), U32(d, 4), (int)U32(d, 8), new NotificationSettings((int)U32(d, 20)), cancel).ConfigureAwait(false);
                        break;
                    case AdsCommand.DeleteDeviceNotification when d.Length >= 4:
                        await DeleteDeviceNotificationIndicationAsync(sender, invokeId, U32(d, 0), cancel).ConfigureAwait(false);
                        break;
#pragma warning restore CS0612, CS0618
                    case AdsCommand.ReadWrite when d.Length >= 16:
                        {
                            var data = d.AsMemory(16, (int)Math.Min(U32(d, 12), (uint)(d.Length - 16)));
                            var r = await OnReadWriteAsync(sender, invokeId, U32(d, 0), U32(d, 4), (int)U32(d, 8), data, cancel).ConfigureAwait(false);
                            if (r != null)
                                await ReadWriteResponseAsync(sender, invokeId, r.ErrorCode, r.Data, cancel).ConfigureAwait(false);
                            break;
                        }
                    default:
                        await SendResponseAsync(frame, new PayloadWriter().U32((uint)AdsErrorCode.DeviceServiceNotSupported).ToArray()).ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ADS request {Command} from {Sender} failed.", frame.CommandId, sender);
                try { await SendResponseAsync(frame, new PayloadWriter().U32((uint)AdsErrorCode.InternalError).ToArray()).ConfigureAwait(false); }
                catch (Exception) { }
            }
        }

        private static uint U32(byte[] d, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(offset));

        private Task SendResponseAsync(AmsFrame request, byte[] payload)
            => SendAsync(new AmsAddress(new AmsNetId(request.SourceNetId), request.SourcePort), request.CommandId, AmsFrame.FlagResponse | AmsFrame.FlagAdsCommand, request.InvokeId, payload, CancellationToken.None);

        private async Task<AdsErrorCode> SendAsync(AmsAddress target, ushort command, ushort flags, uint invokeId, byte[] payload, CancellationToken cancel)
        {
            var link = _link;
            if (link == null || !link.IsOpen)
                return AdsErrorCode.ClientPortNotOpen;
            var frame = new AmsFrame
            {
                TargetNetId = target.NetId.GetBytes(),
                TargetPort = (ushort)target.Port,
                CommandId = command,
                StateFlags = flags,
                InvokeId = invokeId,
                Data = payload,
            };
            try
            {
                await link.SendAsync(frame, cancel).ConfigureAwait(false);
                return AdsErrorCode.NoError;
            }
            catch (AdsErrorException ex)
            {
                return ex.ErrorCode;
            }
        }

        #endregion

        #region handlers (override in the server)

        protected virtual Task<ResultReadBytes> OnReadAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
            => Task.FromResult(ResultReadBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultWrite> OnWriteAsync(AmsAddress target, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
            => Task.FromResult(new ResultWrite(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultReadWriteBytes> OnReadWriteAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
            => Task.FromResult(ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultReadDeviceState> OnReadDeviceStateAsync(AmsAddress sender, uint invokeId, CancellationToken cancel)
            => Task.FromResult(new ResultReadDeviceState(AdsErrorCode.DeviceServiceNotSupported, null, invokeId));

        protected virtual Task<ResultAds> OnWriteControlAsync(AmsAddress sender, uint invokeId, AdsState adsState, ushort deviceState, ReadOnlyMemory<byte> data, CancellationToken cancel)
            => Task.FromResult(new ResultAds(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        /// <summary>A client adds a device notification; the handler answers with <see cref="AddDeviceNotificationResponseAsync"/>.</summary>
        [Obsolete]
        protected virtual Task<AdsErrorCode> AddDeviceNotificationIndicationAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int dataLength, NotificationSettings settings, CancellationToken cancel)
            => AddDeviceNotificationResponseAsync(sender, invokeId, AdsErrorCode.DeviceServiceNotSupported, 0, cancel);

        /// <summary>A client deletes a device notification; the handler answers with <see cref="DeleteDeviceNotificationResponseAsync"/>.</summary>
        [Obsolete]
        protected virtual Task<AdsErrorCode> DeleteDeviceNotificationIndicationAsync(AmsAddress sender, uint invokeId, uint hNotification, CancellationToken cancel)
            => DeleteDeviceNotificationResponseAsync(sender, invokeId, AdsErrorCode.DeviceServiceNotSupported, cancel);

        #endregion

        #region responses and requests to clients

        protected Task<AdsErrorCode> ReadResponseAsync(AmsAddress sender, uint invokeId, AdsErrorCode result, ReadOnlyMemory<byte> data, CancellationToken cancel)
            => SendAsync(sender, AdsCommand.Read, AmsFrame.FlagResponse | AmsFrame.FlagAdsCommand, invokeId, LengthPrefixed(result, data), cancel);

        protected Task<AdsErrorCode> ReadWriteResponseAsync(AmsAddress sender, uint invokeId, AdsErrorCode result, ReadOnlyMemory<byte> data, CancellationToken cancel)
            => SendAsync(sender, AdsCommand.ReadWrite, AmsFrame.FlagResponse | AmsFrame.FlagAdsCommand, invokeId, LengthPrefixed(result, data), cancel);

        protected Task<AdsErrorCode> WriteResponseAsync(AmsAddress sender, uint invokeId, AdsErrorCode result, CancellationToken cancel)
            => SendAsync(sender, AdsCommand.Write, AmsFrame.FlagResponse | AmsFrame.FlagAdsCommand, invokeId, new PayloadWriter().U32((uint)result).ToArray(), cancel);

        protected Task<AdsErrorCode> AddDeviceNotificationResponseAsync(AmsAddress sender, uint invokeId, AdsErrorCode result, uint hNotification, CancellationToken cancel)
            => SendAsync(sender, AdsCommand.AddDeviceNotification, AmsFrame.FlagResponse | AmsFrame.FlagAdsCommand, invokeId, new PayloadWriter().U32((uint)result).U32(hNotification).ToArray(), cancel);

        protected Task<AdsErrorCode> DeleteDeviceNotificationResponseAsync(AmsAddress sender, uint invokeId, AdsErrorCode result, CancellationToken cancel)
            => SendAsync(sender, AdsCommand.DeleteDeviceNotification, AmsFrame.FlagResponse | AmsFrame.FlagAdsCommand, invokeId, new PayloadWriter().U32((uint)result).ToArray(), cancel);

        /// <summary>Sends a device notification (stamps of samples) to a client.</summary>
        protected Task<AdsErrorCode> DeviceNotificationRequestAsync(AmsAddress target, uint invokeId, uint stampCount, NotificationSamplesStamp[] stamps, CancellationToken cancel)
        {
            var body = new PayloadWriter();
            int count = (int)Math.Min(stampCount, (uint)stamps.Length);
            body.U32((uint)count);
            for (int i = 0; i < count; i++)
            {
                body.U64((ulong)stamps[i].TimeStamp.UtcDateTime.ToFileTimeUtc()).U32((uint)stamps[i].Samples.Length);
                foreach (var sample in stamps[i].Samples)
                    body.U32(sample.Handle).U32((uint)sample.Data.Length).Bytes(sample.Data.Span);
            }
            byte[] b = body.ToArray();
            var payload = new PayloadWriter().U32((uint)b.Length).Bytes(b).ToArray();
            return SendAsync(target, AdsCommand.DeviceNotification, AmsFrame.FlagAdsCommand, invokeId, payload, cancel);
        }

        private static byte[] LengthPrefixed(AdsErrorCode result, ReadOnlyMemory<byte> data)
        {
            var span = result == AdsErrorCode.NoError ? data.Span : ReadOnlySpan<byte>.Empty;
            return new PayloadWriter().U32((uint)result).U32((uint)span.Length).Bytes(span).ToArray();
        }

        #endregion
    }
}
