// Stand-in for the ADS library's AMS/TCP framing: the 6-byte AMS/TCP header, the 32-byte AMS
// header and the ADS command payloads, written from the public AMS/ADS protocol description.
using System.Buffers.Binary;

namespace TwinCAT.Ads.Internal
{
    /// <summary>ADS command ids (AMS header field "command id").</summary>
    internal static class AdsCommand
    {
        public const ushort ReadDeviceInfo = 1;
        public const ushort Read = 2;
        public const ushort Write = 3;
        public const ushort ReadState = 4;
        public const ushort WriteControl = 5;
        public const ushort AddDeviceNotification = 6;
        public const ushort DeleteDeviceNotification = 7;
        public const ushort DeviceNotification = 8;
        public const ushort ReadWrite = 9;
    }

    /// <summary>AMS/TCP header commands (first two bytes of the AMS/TCP header).</summary>
    internal static class AmsTcpCommand
    {
        public const ushort AmsCommand = 0x0000;
        public const ushort PortClose = 0x0001;
        public const ushort PortConnect = 0x1000;
    }

    /// <summary>One AMS packet: the 32-byte AMS header and its ADS data.</summary>
    internal sealed class AmsFrame
    {
        public const int TcpHeaderSize = 6;
        public const int HeaderSize = 32;
        public const ushort FlagResponse = 0x0001;
        public const ushort FlagAdsCommand = 0x0004;

        public byte[] TargetNetId = new byte[6];
        public ushort TargetPort;
        public byte[] SourceNetId = new byte[6];
        public ushort SourcePort;
        public ushort CommandId;
        public ushort StateFlags;
        public uint ErrorCode;
        public uint InvokeId;
        public byte[] Data = Array.Empty<byte>();

        public bool IsResponse => (StateFlags & FlagResponse) != 0;

        /// <summary>AMS/TCP packet: 6-byte AMS/TCP header followed by the AMS header and data.</summary>
        public byte[] ToTcpPacket()
        {
            var packet = new byte[TcpHeaderSize + HeaderSize + Data.Length];
            var s = packet.AsSpan();
            BinaryPrimitives.WriteUInt16LittleEndian(s, AmsTcpCommand.AmsCommand);
            BinaryPrimitives.WriteUInt32LittleEndian(s.Slice(2), (uint)(HeaderSize + Data.Length));
            var h = s.Slice(TcpHeaderSize);
            TargetNetId.CopyTo(h);
            BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(6), TargetPort);
            SourceNetId.CopyTo(h.Slice(8));
            BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(14), SourcePort);
            BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(16), CommandId);
            BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(18), StateFlags);
            BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(20), (uint)Data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(24), ErrorCode);
            BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(28), InvokeId);
            Data.CopyTo(h.Slice(HeaderSize));
            return packet;
        }

        /// <summary>Parses the AMS part of an AMS/TCP packet (header and data, without the AMS/TCP header).</summary>
        public static AmsFrame Parse(ReadOnlySpan<byte> ams)
        {
            if (ams.Length < HeaderSize)
                throw new InvalidDataException("AMS packet shorter than its header.");
            var f = new AmsFrame
            {
                TargetNetId = ams.Slice(0, 6).ToArray(),
                TargetPort = BinaryPrimitives.ReadUInt16LittleEndian(ams.Slice(6)),
                SourceNetId = ams.Slice(8, 6).ToArray(),
                SourcePort = BinaryPrimitives.ReadUInt16LittleEndian(ams.Slice(14)),
                CommandId = BinaryPrimitives.ReadUInt16LittleEndian(ams.Slice(16)),
                StateFlags = BinaryPrimitives.ReadUInt16LittleEndian(ams.Slice(18)),
                ErrorCode = BinaryPrimitives.ReadUInt32LittleEndian(ams.Slice(24)),
                InvokeId = BinaryPrimitives.ReadUInt32LittleEndian(ams.Slice(28)),
            };
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(ams.Slice(20));
            int available = ams.Length - HeaderSize;
            f.Data = ams.Slice(HeaderSize, (int)Math.Min(length, (uint)available)).ToArray();
            return f;
        }

        /// <summary>A response frame to this request: addresses swapped, same command and invoke id.</summary>
        public AmsFrame CreateResponse(byte[] data, uint amsError = 0) => new AmsFrame
        {
            TargetNetId = SourceNetId,
            TargetPort = SourcePort,
            SourceNetId = TargetNetId,
            SourcePort = TargetPort,
            CommandId = CommandId,
            StateFlags = FlagResponse | FlagAdsCommand,
            ErrorCode = amsError,
            InvokeId = InvokeId,
            Data = data ?? Array.Empty<byte>(),
        };

        /// <summary>Reads one AMS/TCP packet from a stream: returns the AMS/TCP command and its payload, or null at end of stream.</summary>
        public static async Task<(ushort Command, byte[] Payload)?> ReadTcpPacketAsync(Stream stream, CancellationToken cancel)
        {
            var header = new byte[TcpHeaderSize];
            if (!await ReadExactAsync(stream, header, cancel).ConfigureAwait(false))
                return null;
            ushort command = BinaryPrimitives.ReadUInt16LittleEndian(header);
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(2));
            if (length > 64 * 1024 * 1024)
                throw new InvalidDataException("AMS/TCP packet too long.");
            var payload = new byte[length];
            if (!await ReadExactAsync(stream, payload, cancel).ConfigureAwait(false))
                return null;
            return (command, payload);
        }

        public static byte[] TcpPacket(ushort command, ReadOnlySpan<byte> payload)
        {
            var packet = new byte[TcpHeaderSize + payload.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(packet, command);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(2), (uint)payload.Length);
            payload.CopyTo(packet.AsSpan(TcpHeaderSize));
            return packet;
        }

        private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken cancel)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read), cancel).ConfigureAwait(false);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }
    }

    /// <summary>Little-endian payload builder for ADS requests and responses.</summary>
    internal sealed class PayloadWriter
    {
        private readonly MemoryStream _ms = new MemoryStream();

        public PayloadWriter U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); _ms.Write(b); return this; }

        public PayloadWriter U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _ms.Write(b); return this; }

        public PayloadWriter U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); _ms.Write(b); return this; }

        public PayloadWriter Bytes(ReadOnlySpan<byte> v) { _ms.Write(v); return this; }

        public PayloadWriter U8(byte v) { _ms.WriteByte(v); return this; }

        public byte[] ToArray() => _ms.ToArray();
    }
}
