// Stand-in for the InfluxDB 1.x client library "InfluxData.Net" (common part: enums, errors,
// responses, time conversion), which no registry here serves. Only the members the InfluxDB
// plug-in calls are here.
using System.Net;

namespace InfluxData.Net.Common.Enums
{
    /// <summary>Server API version; this client speaks the 1.x HTTP API only.</summary>
    public enum InfluxDbVersion
    {
        Latest
    }

    /// <summary>Where the query text goes: the URL (GET for reads) or a form body (POST).</summary>
    public enum QueryLocation
    {
        Uri,
        FormData
    }
}

namespace InfluxData.Net.Common.Infrastructure
{
    public interface IInfluxDataApiResponse
    {
        HttpStatusCode StatusCode { get; }
        string Body { get; }
        bool Success { get; }
    }

    public class InfluxDataApiResponse : IInfluxDataApiResponse
    {
        public InfluxDataApiResponse(HttpStatusCode statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public HttpStatusCode StatusCode { get; }
        public string Body { get; }
        public bool Success => (int)StatusCode >= 200 && (int)StatusCode < 300;
    }

    /// <summary>Any failure of the client (transport, response format ...).</summary>
    public class InfluxDataException : Exception
    {
        public InfluxDataException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    /// <summary>The server answered with an error status, or a statement of a query failed.</summary>
    public class InfluxDataApiException : InfluxDataException
    {
        public InfluxDataApiException(HttpStatusCode statusCode, string responseBody)
            : base(String.Format("InfluxDB API error {0}: {1}", (int)statusCode, responseBody))
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        public HttpStatusCode StatusCode { get; }
        public string ResponseBody { get; }
    }

    /// <summary>A query result carried a warning message (only raised when asked for).</summary>
    public class InfluxDataWarningException : InfluxDataException
    {
        public InfluxDataWarningException(string warningMessage) : base(warningMessage)
        {
            WarningMessage = warningMessage;
        }

        public string WarningMessage { get; }
    }
}

namespace InfluxData.Net.Common.Helpers
{
    public static class ObjectExtensions
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Number of 100 ns ticks of one unit of an epoch precision (h, m, s, ms, u, ns).</summary>
        private static double TicksPerUnit(string precision)
        {
            switch (precision)
            {
                case "h": return TimeSpan.TicksPerHour;
                case "m": return TimeSpan.TicksPerMinute;
                case "s": return TimeSpan.TicksPerSecond;
                case "ms": return TimeSpan.TicksPerMillisecond;
                case "u": return 10;
                case "ns": return 0.01;
                default: throw new ArgumentException("Unknown time precision: " + precision, nameof(precision));
            }
        }

        /// <summary>Turns a Unix time in the given precision into a UTC DateTime.</summary>
        public static DateTime FromUnixTime(this long unixTime, string precision = "ms")
        {
            if (precision == "ns")
                return UnixEpoch.AddTicks(unixTime / 100);
            return UnixEpoch.AddTicks((long)(unixTime * TicksPerUnit(precision)));
        }

        /// <summary>Turns a DateTime (local times are converted to UTC) into a Unix time in the given precision.</summary>
        internal static long ToUnixTime(this DateTime time, string precision = "ms")
        {
            if (time.Kind == DateTimeKind.Local)
                time = time.ToUniversalTime();
            long ticks = time.Ticks - UnixEpoch.Ticks;
            if (precision == "ns")
                return ticks * 100;
            return (long)(ticks / TicksPerUnit(precision));
        }
    }
}
