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

    /// <summary>Where the query text goes; this client sends it in a form body (POST).</summary>
    public enum QueryLocation
    {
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

    /// <summary>A query result carried a warning message (this client does not ask for them).</summary>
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

        /// <summary>Turns a Unix time in nanoseconds ("ns") or milliseconds into a UTC DateTime.</summary>
        public static DateTime FromUnixTime(this long unixTime, string precision = "ms")
        {
            if (precision == "ns")
                return UnixEpoch.AddTicks(unixTime / 100);
            return UnixEpoch.AddTicks(unixTime * TimeSpan.TicksPerMillisecond);
        }

        /// <summary>Turns a DateTime (local times are converted to UTC) into a Unix time in nanoseconds ("ns") or milliseconds.</summary>
        internal static long ToUnixTime(this DateTime time, string precision = "ms")
        {
            if (time.Kind == DateTimeKind.Local)
                time = time.ToUniversalTime();
            long ticks = time.Ticks - UnixEpoch.Ticks;
            if (precision == "ns")
                return ticks * 100;
            return ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}
