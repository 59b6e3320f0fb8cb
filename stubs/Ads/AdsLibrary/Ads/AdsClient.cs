// Stand-in for the ADS library's client: connects to an AMS address through the local AMS
// router and sends the ADS commands the callers use (ReadDeviceInfo, Read, Write, ReadState,
// ReadWrite for symbol info by name).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using TwinCAT.Ads.Internal;
using TwinCAT.Ads.TypeSystem;

namespace TwinCAT.Ads
{
    /// <summary>Client settings; only the defaults are used.</summary>
    public class AdsClientSettings
    {
        public AdsClientSettings(int timeout)
        {
            Timeout = timeout;
        }

        public static AdsClientSettings Default => new AdsClientSettings(5000);

        /// <summary>Request timeout in milliseconds.</summary>
        public int Timeout { get; }
    }

    /// <summary>A symbol as described by the target (symbol info by name).</summary>
    public interface IAdsSymbol
    {
        string TypeName { get; }

        AdsDataTypeId DataTypeId { get; }

        int Size { get; }

        uint IndexGroup { get; }

        uint IndexOffset { get; }
    }

    public class AdsClient : IDisposable
    {
        private readonly object _linkLock = new object();
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<AmsFrame>> _pending = new();
        private AmsRouterLink _link;
        private AmsAddress _target;
        private int _invokeId;

        public AdsClient() : this(AdsClientSettings.Default) { }

        public AdsClient(AdsClientSettings settings)
        {
            Timeout = settings?.Timeout ?? 5000;
        }

        /// <summary>Request timeout in milliseconds.</summary>
        public int Timeout { get; set; }

        public bool IsConnected => _link != null && _link.IsOpen && _target != null;

        /// <summary>Raised when the router link ends without <see cref="Disconnect"/>.</summary>
        internal event Action ConnectionLost;

        public void Connect(AmsAddress address)
        {
            EnsureLink();
            _target = address;
        }

        public void Connect(AmsNetId netId, int port) => Connect(new AmsAddress(netId, port));

        public Task ConnectAsync(AmsAddress address, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            return Task.Run(() => Connect(address), cancel);
        }

        public void Disconnect()
        {
            AmsRouterLink link;
            lock (_linkLock)
            {
                link = _link;
                _link = null;
                _target = null;
            }
            link?.Close();
        }

        public void Dispose() => Disconnect();

        private void EnsureLink()
        {
            lock (_linkLock)
            {
                if (_link != null && _link.IsOpen)
                    return;
                var link = AmsRouterLink.Open(0, Math.Max(Timeout, 1000));
                link.FrameReceived = OnFrame;
                link.Closed = byClose =>
                {
                    foreach (var key in _pending.Keys)
                        if (_pending.TryRemove(key, out var tcs))
                            tcs.TrySetException(new AdsErrorException("AMS router connection lost", AdsErrorCode.ClientPortNotOpen));
                    if (!byClose)
                        ConnectionLost?.Invoke();
                };
                _link = link;
                link.Start();
            }
        }

        private void OnFrame(AmsFrame frame)
        {
            if (frame.IsResponse && _pending.TryRemove(frame.InvokeId, out var tcs))
                tcs.TrySetResult(frame);
        }

        /// <summary>Sends one ADS request to the connected target; returns the ADS return code and the response data after the return code.</summary>
        internal async Task<(AdsErrorCode Error, byte[] Data, uint InvokeId)> RequestAsync(ushort command, byte[] payload, CancellationToken cancel)
        {
            var target = _target;
            if (target == null)
                return (AdsErrorCode.ClientPortNotOpen, Array.Empty<byte>(), 0);
            if (_link == null || !_link.IsOpen)
            {
                // the router connection was lost: open it again for this request
                try { EnsureLink(); }
                catch (AdsErrorException ex) { return (ex.ErrorCode, Array.Empty<byte>(), 0); }
            }
            var link = _link;
            if (link == null)
                return (AdsErrorCode.ClientPortNotOpen, Array.Empty<byte>(), 0);
            uint invokeId = unchecked((uint)Interlocked.Increment(ref _invokeId));
            var tcs = new TaskCompletionSource<AmsFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[invokeId] = tcs;
            var frame = new AmsFrame
            {
                TargetNetId = target.NetId.GetBytes(),
                TargetPort = (ushort)target.Port,
                CommandId = command,
                StateFlags = AmsFrame.FlagAdsCommand,
                InvokeId = invokeId,
                Data = payload,
            };
            try
            {
                await link.SendAsync(frame, cancel).ConfigureAwait(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeout.CancelAfter(Timeout > 0 ? Timeout : System.Threading.Timeout.Infinite);
                AmsFrame response;
                try
                {
                    response = await tcs.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    return (AdsErrorCode.ClientSyncTimeOut, Array.Empty<byte>(), invokeId);
                }
                if (response.ErrorCode != 0)
                    return ((AdsErrorCode)response.ErrorCode, Array.Empty<byte>(), invokeId);
                if (response.Data.Length < 4)
                    return (AdsErrorCode.DeviceInvalidData, Array.Empty<byte>(), invokeId);
                var error = (AdsErrorCode)BinaryPrimitives.ReadUInt32LittleEndian(response.Data);
                return (error, response.Data.AsSpan(4).ToArray(), invokeId);
            }
            catch (AdsErrorException ex)
            {
                return (ex.ErrorCode, Array.Empty<byte>(), invokeId);
            }
            finally
            {
                _pending.TryRemove(invokeId, out _);
            }
        }

        private static T Sync<T>(Task<T> task) => task.GetAwaiter().GetResult();

        #region Read / Write / ReadWrite

        public async Task<ResultRead> ReadAsync(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, CancellationToken cancel)
        {
            var payload = new PayloadWriter().U32(indexGroup).U32(indexOffset).U32((uint)readBuffer.Length).ToArray();
            var (error, data, invokeId) = await RequestAsync(AdsCommand.Read, payload, cancel).ConfigureAwait(false);
            return new ResultRead(error, error == AdsErrorCode.NoError ? CopyLengthPrefixed(data, readBuffer.Span) : 0, invokeId);
        }

        public int Read(uint indexGroup, uint indexOffset, Memory<byte> readBuffer)
        {
            var result = Sync(ReadAsync(indexGroup, indexOffset, readBuffer, CancellationToken.None));
            if (!result.Succeeded)
                throw new AdsErrorException($"Read 0x{indexGroup:X}/0x{indexOffset:X} failed", result.ErrorCode);
            return result.ReadBytes;
        }

        public async Task<ResultWrite> WriteAsync(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel)
        {
            var payload = new PayloadWriter().U32(indexGroup).U32(indexOffset).U32((uint)writeBuffer.Length).Bytes(writeBuffer.Span).ToArray();
            var (error, _, invokeId) = await RequestAsync(AdsCommand.Write, payload, cancel).ConfigureAwait(false);
            return new ResultWrite(error, invokeId);
        }

        public async Task<ResultRead> ReadWriteAsync(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel)
        {
            var payload = new PayloadWriter().U32(indexGroup).U32(indexOffset).U32((uint)readBuffer.Length).U32((uint)writeBuffer.Length).Bytes(writeBuffer.Span).ToArray();
            var (error, data, invokeId) = await RequestAsync(AdsCommand.ReadWrite, payload, cancel).ConfigureAwait(false);
            return new ResultRead(error, error == AdsErrorCode.NoError ? CopyLengthPrefixed(data, readBuffer.Span) : 0, invokeId);
        }

        /// <summary>Copies the data of a Read/ReadWrite response (length, then bytes) into the buffer; returns the copied length.</summary>
        private static int CopyLengthPrefixed(byte[] data, Span<byte> target)
        {
            if (data.Length < 4)
                return 0;
            int length = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data), (uint)(data.Length - 4));
            length = Math.Min(length, target.Length);
            data.AsSpan(4, length).CopyTo(target);
            return length;
        }

        #endregion

        #region Device info / state

        public async Task<ResultDeviceInfo> ReadDeviceInfoAsync(CancellationToken cancel)
        {
            var (error, data, invokeId) = await RequestAsync(AdsCommand.ReadDeviceInfo, Array.Empty<byte>(), cancel).ConfigureAwait(false);
            if (error != AdsErrorCode.NoError)
                return new ResultDeviceInfo(error, null, invokeId);
            if (data.Length < 4)
                return new ResultDeviceInfo(AdsErrorCode.DeviceInvalidData, null, invokeId);
            var version = new AdsVersion(data[0], data[1], BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)));
            var nameBytes = data.AsSpan(4, Math.Min(16, data.Length - 4));
            int zero = nameBytes.IndexOf((byte)0);
            string name = Encoding.Latin1.GetString(zero >= 0 ? nameBytes.Slice(0, zero) : nameBytes);
            return new ResultDeviceInfo(AdsErrorCode.NoError, new DeviceInfo(name, version), invokeId);
        }

        public DeviceInfo ReadDeviceInfo()
        {
            var result = Sync(ReadDeviceInfoAsync(CancellationToken.None));
            result.ThrowOnError();
            return result.DeviceInfo;
        }

        public async Task<ResultReadDeviceState> ReadStateAsync(CancellationToken cancel)
        {
            var (error, data, invokeId) = await RequestAsync(AdsCommand.ReadState, Array.Empty<byte>(), cancel).ConfigureAwait(false);
            if (error != AdsErrorCode.NoError)
                return new ResultReadDeviceState(error, null, invokeId);
            if (data.Length < 4)
                return new ResultReadDeviceState(AdsErrorCode.DeviceInvalidData, null, invokeId);
            var state = new StateInfo((AdsState)BinaryPrimitives.ReadInt16LittleEndian(data), BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(2)));
            return new ResultReadDeviceState(AdsErrorCode.NoError, state, invokeId);
        }

        public StateInfo ReadState()
        {
            var result = Sync(ReadStateAsync(CancellationToken.None));
            result.ThrowOnError();
            return result.State;
        }

        #endregion

        #region Symbols

        /// <summary>Asks the target for the symbol info of one symbol by name (ReadWrite 0xF009).</summary>
        public async Task<ResultValue<IAdsSymbol>> ReadSymbolAsync(string name, CancellationToken cancel)
        {
            byte[] nameBytes = SymbolUpload.Encoding.GetBytes(name + "\0");
            var buffer = new byte[0xFFFF];
            var result = await ReadWriteAsync(SymbolUpload.SymbolInfoByNameEx, 0, buffer, nameBytes, cancel).ConfigureAwait(false);
            if (!result.Succeeded)
                return new ResultValue<IAdsSymbol>(result.ErrorCode, null, result.InvokeId);
            var entries = SymbolUpload.ParseSymbolEntries(buffer.AsSpan(0, result.ReadBytes), 1);
            if (entries.Count == 0)
                return new ResultValue<IAdsSymbol>(AdsErrorCode.DeviceInvalidData, null, result.InvokeId);
            return new ResultValue<IAdsSymbol>(AdsErrorCode.NoError, entries[0], result.InvokeId);
        }

        public IAdsSymbol ReadSymbol(string name)
        {
            var result = Sync(ReadSymbolAsync(name, CancellationToken.None));
            if (!result.Succeeded)
                throw new AdsErrorException($"Symbol '{name}' not read", result.ErrorCode);
            return result.Value;
        }

        /// <summary>Reads the value of a symbol by index group/offset and converts it by its data type id (primitives, strings; other types as bytes).</summary>
        public async Task<ResultAnyValue> ReadValueAsync(IAdsSymbol symbol, CancellationToken cancel)
        {
            var buffer = new byte[symbol.Size];
            var result = await ReadAsync(symbol.IndexGroup, symbol.IndexOffset, buffer, cancel).ConfigureAwait(false);
            if (!result.Succeeded)
                return new ResultAnyValue(result.ErrorCode, null, result.InvokeId);
            return new ResultAnyValue(AdsErrorCode.NoError, SymbolUpload.ConvertValue(symbol.DataTypeId, buffer.AsSpan(0, result.ReadBytes)), result.InvokeId);
        }

        #endregion
    }
}
