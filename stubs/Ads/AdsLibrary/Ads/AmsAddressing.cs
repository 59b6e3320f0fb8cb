// Stand-in for the ADS library's AMS addressing types (AmsNetId, AmsAddress, AmsPort) and the
// router end point setting. Own code following the public AMS addressing rules.
using System.Net;
using TwinCAT.Ads.Internal;

namespace TwinCAT.Ams
{
    /// <summary>Where the local AMS router listens (AMS/TCP). Read at every new connection.</summary>
    public static class AmsConfiguration
    {
        public static IPEndPoint RouterEndPoint { get; set; } = new IPEndPoint(IPAddress.Loopback, 48898);
    }
}

namespace TwinCAT.Ads
{
    /// <summary>Well-known AMS ports that the callers name.</summary>
    public enum AmsPort
    {
        SystemService = 10000,
    }

    /// <summary>A 6-byte AMS network id, written "a.b.c.d.e.f".</summary>
    public sealed class AmsNetId : IEquatable<AmsNetId>
    {
        private readonly byte[] _bytes;

        public AmsNetId(string netId)
        {
            if (!TryParseBytes(netId, out _bytes))
                throw new FormatException($"Invalid AmsNetId '{netId}'.");
        }

        public AmsNetId(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 6)
                throw new ArgumentException("An AmsNetId has 6 bytes.", nameof(bytes));
            _bytes = (byte[])bytes.Clone();
        }

        public AmsNetId(AmsNetId netId) : this(netId._bytes) { }

        /// <summary>The NetId of the local router (asked from the router; 127.0.0.1.1.1 while it cannot be reached).</summary>
        public static AmsNetId Local => AmsRouterLink.QueryLocalNetId() ?? new AmsNetId("127.0.0.1.1.1");

        public static bool TryParse(string netId, out AmsNetId result)
        {
            result = TryParseBytes(netId, out var bytes) ? new AmsNetId(bytes) : null;
            return result != null;
        }

        private static bool TryParseBytes(string text, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var parts = text.Trim().Split('.');
            if (parts.Length != 6)
                return false;
            var b = new byte[6];
            for (int i = 0; i < 6; i++)
                if (!byte.TryParse(parts[i], out b[i]))
                    return false;
            bytes = b;
            return true;
        }

        internal byte[] GetBytes() => (byte[])_bytes.Clone();

        public override string ToString() => string.Join(".", _bytes);

        public bool Equals(AmsNetId other) => other is not null && _bytes.AsSpan().SequenceEqual(other._bytes);

        public override bool Equals(object obj) => obj is AmsNetId other && Equals(other);

        public override int GetHashCode() => BitConverter.ToInt32(_bytes, 0) ^ (_bytes[4] << 8 | _bytes[5]);

        public static bool operator ==(AmsNetId a, AmsNetId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(AmsNetId a, AmsNetId b) => !(a == b);
    }

    /// <summary>An AMS address: NetId and port.</summary>
    public sealed class AmsAddress : IEquatable<AmsAddress>
    {
        public AmsAddress(AmsNetId netId, int port)
        {
            NetId = netId ?? throw new ArgumentNullException(nameof(netId));
            Port = port;
        }

        public AmsAddress(AmsNetId netId, AmsPort port) : this(netId, (int)port) { }

        public AmsAddress(AmsPort port) : this(AmsNetId.Local, (int)port) { }

        public AmsAddress(int port) : this(AmsNetId.Local, port) { }

        public AmsAddress(string netId, int port) : this(new AmsNetId(netId), port) { }

        public AmsNetId NetId { get; }

        public int Port { get; }

        public override string ToString() => $"{NetId}:{Port}";

        public bool Equals(AmsAddress other) => other is not null && NetId == other.NetId && Port == other.Port;

        public override bool Equals(object obj) => obj is AmsAddress other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(NetId, Port);
    }
}
