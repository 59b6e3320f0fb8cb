// Stand-in for the storage of the version-2 time-series database server that the InfluxDB2 plug-in talks
// to, which cannot be had on this machine: keeps the points written in line protocol per bucket
// in memory, one entry per field value, and deletes them by time range and predicate.
//
// Line protocol, one point a line:  measurement[,tag=value...] field=value[,field=value...] [time]
//   escapes: "\," "\ " "\=" in names and tag values; string field values in double quotes with
//   "\"" and "\\"; 12i = integer, 12u = unsigned, 1.5 / 12 = float, t/true/f/false = boolean.
//   A missing time is the server's clock. A field whose type differs from the one already stored
//   for that measurement and field is refused (422), as the server does.
// Delete predicate:  key="value" [AND key="value"]...   keys: _measurement, _field or a tag key;
//   an empty predicate deletes every point in the range (start and stop both inclusive).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace InfluxDB2StandIn
{
    /// <summary>One field value of one point.</summary>
    public class StoredValue
    {
        public string Measurement;
        public SortedDictionary<string, string> Tags;
        public string Field;
        public object Value;
        public long Time;
    }

    public class Store
    {
        private readonly Dictionary<string, Dictionary<string, StoredValue>> _buckets = new Dictionary<string, Dictionary<string, StoredValue>>();
        private readonly Dictionary<string, Type> _fieldTypes = new Dictionary<string, Type>();
        private readonly object _lock = new object();

        /// <summary>A snapshot of the values of a bucket.</summary>
        public List<StoredValue> Read(string bucket)
        {
            lock (_lock)
            {
                return _buckets.TryGetValue(bucket, out var values) ? values.Values.ToList() : new List<StoredValue>();
            }
        }

        public void Write(string bucket, string body, string precision)
        {
            // Only the precisions "ns" and "ms" are accepted, and any other value is refused with
            // 400; the real server also accepts "us" and "s".
            long factor = precision switch
            {
                "ns" => 1L, "ms" => 1000_000L,
                _ => throw new ApiException(400, "invalid", "invalid precision " + precision)
            };
            long now = (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) * 100 / factor * factor;
            var parsed = new List<StoredValue>();
            foreach (string rawLine in body.Split('\n'))
            {
                string line = rawLine.TrimEnd('\r').Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                try
                {
                    parsed.AddRange(ParseLine(line, now, factor));
                }
                catch (FormatException e)
                {
                    throw new ApiException(400, "invalid", $"unable to parse '{line}': {e.Message}");
                }
            }

            lock (_lock)
            {
                var types = new Dictionary<string, Type>();
                foreach (StoredValue v in parsed)
                {
                    string typeKey = bucket + "\0" + v.Measurement + "\0" + v.Field;
                    if ((_fieldTypes.TryGetValue(typeKey, out Type t) || types.TryGetValue(typeKey, out t)) && t != v.Value.GetType())
                        throw new ApiException(422, "unprocessable entity",
                            $"failure writing points to database: partial write: field type conflict: input field \"{v.Field}\" on measurement \"{v.Measurement}\" is type {TypeName(v.Value)}, already exists as type {TypeName(t)}");
                    types[typeKey] = v.Value.GetType();
                }
                if (!_buckets.TryGetValue(bucket, out var values))
                    _buckets[bucket] = values = new Dictionary<string, StoredValue>();
                foreach (StoredValue v in parsed)
                {
                    values[Key(v)] = v;
                    _fieldTypes[bucket + "\0" + v.Measurement + "\0" + v.Field] = v.Value.GetType();
                }
            }
        }

        public void Delete(string bucket, long start, long stop, string predicate)
        {
            var conditions = ParsePredicate(predicate ?? "");
            lock (_lock)
            {
                if (!_buckets.TryGetValue(bucket, out var values))
                    return;
                foreach (var entry in values.Where(e => e.Value.Time >= start && e.Value.Time <= stop && conditions.All(c => Matches(e.Value, c.Key, c.Value))).ToList())
                    values.Remove(entry.Key);
            }
        }

        /// <summary>RFC 3339 time to nanoseconds since the Unix epoch.</summary>
        public static long ParseTime(string text)
        {
            Match m = Regex.Match(text.Trim(), @"^(\d{4}-\d{2}-\d{2}(?:T\d{2}:\d{2}:\d{2})?)(?:\.(\d{1,9}))?(Z|[+-]\d{2}:\d{2})?$");
            if (!m.Success)
                throw new FormatException("invalid time " + text);
            var dto = DateTimeOffset.Parse(m.Groups[1].Value + (m.Groups[3].Success ? m.Groups[3].Value : "Z"), CultureInfo.InvariantCulture);
            long fraction = m.Groups[2].Success ? long.Parse(m.Groups[2].Value.PadRight(9, '0')) : 0;
            return (dto.UtcTicks - DateTime.UnixEpoch.Ticks) * 100 + fraction;
        }

        public static string TypeName(object value) => TypeName(value.GetType());

        public static string TypeName(Type t) =>
            t == typeof(double) ? "float" : t == typeof(long) ? "integer" : t == typeof(ulong) ? "unsigned" : t == typeof(bool) ? "boolean" : "string";

        private static string Key(StoredValue v) =>
            v.Measurement + "\0" + string.Join("\0", v.Tags.Select(t => t.Key + "=" + t.Value)) + "\0\0" + v.Field + "\0" + v.Time;

        private static bool Matches(StoredValue v, string key, string value) => key switch
        {
            "_measurement" => v.Measurement == value,
            "_field" => v.Field == value,
            _ => v.Tags.TryGetValue(key, out string tag) && tag == value,
        };

        private static List<KeyValuePair<string, string>> ParsePredicate(string predicate)
        {
            var conditions = new List<KeyValuePair<string, string>>();
            if (predicate.Trim().Length == 0)
                return conditions;
            foreach (string part in Regex.Split(predicate, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match m = Regex.Match(part, @"^\s*""?([^""=\s]+)""?\s*=\s*""((?:[^""\\]|\\.)*)""\s*$");
                if (!m.Success)
                    throw new ApiException(400, "invalid", "invalid request; error parsing predicate: " + part.Trim());
                conditions.Add(new KeyValuePair<string, string>(m.Groups[1].Value, Regex.Unescape(m.Groups[2].Value)));
            }
            return conditions;
        }

        private static List<StoredValue> ParseLine(string line, long now, long factor)
        {
            int pos = 0;
            string measurement = ReadName(line, ref pos, new[] { ',', ' ' });
            if (measurement.Length == 0)
                throw new FormatException("missing measurement");
            var tags = new SortedDictionary<string, string>(StringComparer.Ordinal);
            while (pos < line.Length && line[pos] == ',')
            {
                pos++;
                string key = ReadName(line, ref pos, new[] { '=' });
                Expect(line, ref pos, '=');
                tags[key] = ReadName(line, ref pos, new[] { ',', ' ' });
            }
            Expect(line, ref pos, ' ');
            while (pos < line.Length && line[pos] == ' ')
                pos++;

            var fields = new List<KeyValuePair<string, object>>();
            while (true)
            {
                string key = ReadName(line, ref pos, new[] { '=' });
                Expect(line, ref pos, '=');
                fields.Add(new KeyValuePair<string, object>(key, ReadFieldValue(line, ref pos)));
                if (pos < line.Length && line[pos] == ',')
                {
                    pos++;
                    continue;
                }
                break;
            }

            long time = now;
            string rest = line.Substring(pos).Trim();
            if (rest.Length > 0)
            {
                if (!long.TryParse(rest, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long t))
                    throw new FormatException("bad timestamp");
                time = checked(t * factor);
            }
            return fields.Select(f => new StoredValue { Measurement = measurement, Tags = tags, Field = f.Key, Value = f.Value, Time = time }).ToList();
        }

        private static void Expect(string line, ref int pos, char c)
        {
            if (pos >= line.Length || line[pos] != c)
                throw new FormatException($"expected '{c}' at position {pos}");
            pos++;
        }

        private static string ReadName(string line, ref int pos, char[] stops)
        {
            var sb = new StringBuilder();
            while (pos < line.Length && Array.IndexOf(stops, line[pos]) < 0)
            {
                if (line[pos] == '\\' && pos + 1 < line.Length && ",= \\".IndexOf(line[pos + 1]) >= 0)
                    pos++;
                sb.Append(line[pos++]);
            }
            if (sb.Length == 0)
                throw new FormatException($"missing name at position {pos}");
            return sb.ToString();
        }

        private static object ReadFieldValue(string line, ref int pos)
        {
            if (pos < line.Length && line[pos] == '"')
            {
                var sb = new StringBuilder();
                pos++;
                while (true)
                {
                    if (pos >= line.Length)
                        throw new FormatException("unterminated string");
                    char c = line[pos++];
                    if (c == '"')
                        return sb.ToString();
                    if (c == '\\' && pos < line.Length && (line[pos] == '"' || line[pos] == '\\'))
                        c = line[pos++];
                    sb.Append(c);
                }
            }
            int start = pos;
            while (pos < line.Length && line[pos] != ',' && line[pos] != ' ')
                pos++;
            string text = line.Substring(start, pos - start);
            switch (text)
            {
                case "t": case "T": case "true": case "True": case "TRUE": return true;
                case "f": case "F": case "false": case "False": case "FALSE": return false;
            }
            if (text.EndsWith("i") && long.TryParse(text[..^1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
                return l;
            if (text.EndsWith("u") && ulong.TryParse(text[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out ulong u))
                return u;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            throw new FormatException("invalid field value " + text);
        }
    }
}
