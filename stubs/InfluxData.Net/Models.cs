// Stand-in for the InfluxDB 1.x client library "InfluxData.Net" (models: a point to write, the
// series of a query result and the rows of the SHOW commands), which no registry here serves.
// Only the members the InfluxDB plug-in calls are here.
using System.Globalization;
using System.Text;
using InfluxData.Net.Common.Helpers;

namespace InfluxData.Net.InfluxDb.Models
{
    /// <summary>One point of a measurement, written in the line protocol.</summary>
    public class Point
    {
        public Point()
        {
            Tags = new Dictionary<string, object>();
            Fields = new Dictionary<string, object>();
        }

        public string Name { get; set; }
        public IDictionary<string, object> Tags { get; set; }
        public IDictionary<string, object> Fields { get; set; }
        /// <summary>Point time; none lets the server stamp the point on arrival.</summary>
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// measurement[,tag=value...] field=value[,field=value...] [time in the given precision].
        /// Tags without a value are left out (the line protocol cannot carry them), as are fields
        /// without a value. Integer fields get the "i" suffix; a DateTime field is written as an
        /// integer of milliseconds since 1970-01-01 UTC.
        /// </summary>
        internal string ToLineProtocol(string precision)
        {
            var sb = new StringBuilder(Escape(Name, ", "));
            foreach (var tag in Tags)
            {
                string value = Convert.ToString(tag.Value, CultureInfo.InvariantCulture);
                if (!String.IsNullOrEmpty(value))
                    sb.Append(',').Append(Escape(tag.Key, ",= ")).Append('=').Append(Escape(value, ",= "));
            }
            char separator = ' ';
            foreach (var field in Fields)
            {
                if (field.Value == null)
                    continue;
                sb.Append(separator).Append(Escape(field.Key, ",= ")).Append('=').Append(FieldValue(field.Value));
                separator = ',';
            }
            if (Timestamp.HasValue)
                sb.Append(' ').Append(Timestamp.Value.ToUnixTime(precision ?? "ns").ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static string FieldValue(object value)
        {
            switch (value)
            {
                case bool b:
                    return b ? "true" : "false";
                case sbyte:
                case byte:
                case short:
                case ushort:
                case int:
                case uint:
                case long:
                case ulong:
                    return Convert.ToString(value, CultureInfo.InvariantCulture) + "i";
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case decimal m:
                    return m.ToString(CultureInfo.InvariantCulture);
                case DateTime t:
                    return t.ToUnixTime("ms").ToString(CultureInfo.InvariantCulture) + "i";
                default:
                    string s = Convert.ToString(value, CultureInfo.InvariantCulture);
                    return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
        }

        private static string Escape(string text, string special)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                if (special.IndexOf(c) >= 0)
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

namespace InfluxData.Net.InfluxDb.Models.Responses
{
    /// <summary>One series of a query result: its measurement name, column names and rows.</summary>
    public class Serie
    {
        public string Name { get; set; }
        public IList<string> Columns { get; set; }
        public IList<IList<object>> Values { get; set; }
    }

    public class Measurement
    {
        public string Name { get; set; }
    }

    public class FieldKey
    {
        public string Name { get; set; }
        /// <summary>float, integer, string or boolean.</summary>
        public string Type { get; set; }
    }

    public class Pong
    {
        public bool Success { get; set; }
    }
}
