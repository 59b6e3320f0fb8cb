// Stand-in for the query engine of the version-2 time-series database server that the InfluxDB2 plug-in
// talks to, which cannot be had on this machine. It runs the subset of the server's pipe-forward
// query scripts that the plug-in's command builder and connector produce, on the points kept by
// Store.cs, and answers in the server's annotated CSV (#datatype, #group, #default, header row,
// one row per record, a blank line between tables). What it understands:
//   import "influxdata/influxdb/schema"           (needed before any schema.* call)
//   from(bucket:) |> range(start:, stop:)         start/stop: 0 (Unix seconds), -1h, 2024-01-01T00:00:00Z
//   filter(fn: (r) => ...)                        ==, !=, <, <=, >, >=, =~, !~, and, or, not, ( )
//   limit(n:, offset:)  sort(columns:, desc:)  group(columns:)  keep(columns:|fn:)  drop(columns:|fn:)
//   schema.fieldsAsCols()
// Anything else is answered with 400 and the server's error JSON, as a script error would be.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace InfluxDB2StandIn
{
    public readonly record struct Duration(long Ns);

    public readonly record struct Time(long Ns);

    public class Column
    {
        public string Name;
        public string Type;
    }

    public class Table
    {
        public List<Column> Columns = new List<Column>();
        public List<string> GroupKey = new List<string>();
        public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();

        public Column Find(string name) => Columns.FirstOrDefault(c => c.Name == name);
    }

    public class Lambda
    {
        public List<string> Params;
        public Node Body;

        /// <summary>
        /// The argument is bound to the lambda's first parameter, whatever that parameter is
        /// called, and any further parameters stay unbound. The server instead calls functions with
        /// named arguments, so a filter predicate there must take r, and a keep or drop predicate
        /// must take column.
        /// </summary>
        public object Call(object argument) => Body.Eval(new Dictionary<string, object> { [Params[0]] = argument });
    }

    public class Call
    {
        public string Name;
        public Dictionary<string, Node> Args = new Dictionary<string, Node>();
    }

    public class Query
    {
        private static readonly Dictionary<string, string[]> Parameters = new Dictionary<string, string[]>
        {
            ["from"] = new[] { "bucket" },
            ["range"] = new[] { "start", "stop" },
            ["filter"] = new[] { "fn" },
            ["limit"] = new[] { "n", "offset" },
            ["sort"] = new[] { "columns", "desc" },
            ["group"] = new[] { "columns" },
            ["keep"] = new[] { "columns", "fn" },
            ["drop"] = new[] { "columns", "fn" },
            ["schema.fieldsAsCols"] = new string[0],
        };

        private readonly Store _store;
        /// <summary>
        /// The clock is read only once, when the Query is constructed. Every script run through one
        /// instance therefore shares the same now(), the same base for relative range bounds and
        /// the same default stop, whereas the server takes the current time for each query it
        /// executes.
        /// </summary>
        private readonly long _now = (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) * 100;

        public Query(Store store)
        {
            _store = store;
        }

        /// <summary>Runs a script and returns the annotated CSV of all its results.</summary>
        public string Run(string script)
        {
            var parser = new Parser(Lexer.Lex(script), _now);
            var imports = new HashSet<string>();
            var pipelines = parser.ParseProgram(imports);
            var csv = new StringBuilder();
            int tableIndex = 0;
            foreach (List<Call> pipeline in pipelines)
            {
                List<Table> tables = Evaluate(pipeline, imports);
                foreach (Table table in tables.Where(t => t.Rows.Count > 0))
                    WriteTable(csv, table, "_result", tableIndex++);
            }
            return csv.ToString();
        }

        private List<Table> Evaluate(List<Call> pipeline, HashSet<string> imports)
        {
            List<Table> tables = null;
            string unbounded = null;
            foreach (Call call in pipeline)
            {
                if (!Parameters.TryGetValue(call.Name, out string[] allowed))
                    throw Error($"undefined identifier {call.Name.Split('.')[0]}");
                if (call.Name.StartsWith("schema.") && !imports.Contains("influxdata/influxdb/schema"))
                    throw Error("undefined identifier schema");
                foreach (string arg in call.Args.Keys.Where(a => !allowed.Contains(a)))
                    throw Error($"error calling function \"{call.Name}\": unexpected parameter \"{arg}\"");
                var args = call.Args.ToDictionary(a => a.Key, a => a.Value.Eval(new Dictionary<string, object>()));

                if (call == pipeline[0])
                {
                    if (call.Name != "from")
                        throw Error($"error calling function \"{call.Name}\": missing argument \"tables\"");
                    unbounded = Arg<string>(call, args, "bucket");
                    continue;
                }
                if (unbounded != null)
                {
                    if (call.Name != "range")
                        throw Error($"cannot submit unbounded read to \"{unbounded}\"; try bounding 'from' with a call to 'range'");
                    tables = Range(unbounded, args);
                    unbounded = null;
                    continue;
                }
                switch (call.Name)
                {
                    case "filter":
                        {
                            var fn = Arg<Lambda>(call, args, "fn");
                            foreach (Table t in tables)
                                t.Rows = t.Rows.Where(r => fn.Call(r) is true).ToList();
                            tables = tables.Where(t => t.Rows.Count > 0).ToList();
                            break;
                        }
                    case "limit":
                        {
                            long n = Arg<long>(call, args, "n");
                            long offset = args.ContainsKey("offset") ? Arg<long>(call, args, "offset") : 0;
                            foreach (Table t in tables)
                                t.Rows = t.Rows.Skip((int)offset).Take((int)n).ToList();
                            break;
                        }
                    case "sort":
                        {
                            var columns = args.ContainsKey("columns") ? Strings(call, args, "columns") : new List<string> { "_value" };
                            bool desc = args.ContainsKey("desc") && Arg<bool>(call, args, "desc");
                            var comparer = Comparer<Dictionary<string, object>>.Create((a, b) => CompareRows(a, b, columns));
                            foreach (Table t in tables)
                                t.Rows = (desc ? t.Rows.OrderByDescending(r => r, comparer) : t.Rows.OrderBy(r => r, comparer)).ToList();
                            break;
                        }
                    case "group":
                        tables = Group(tables, args.ContainsKey("columns") ? Strings(call, args, "columns") : new List<string>());
                        break;
                    case "keep":
                    case "drop":
                        {
                            Func<string, bool> listed = args.ContainsKey("fn")
                                ? name => Arg<Lambda>(call, args, "fn").Call(name) is true
                                : name => Strings(call, args, "columns").Contains(name);
                            bool keep = call.Name == "keep";
                            foreach (Table t in tables)
                            {
                                var removed = t.Columns.Where(c => listed(c.Name) != keep).Select(c => c.Name).ToList();
                                t.Columns.RemoveAll(c => removed.Contains(c.Name));
                                t.GroupKey.RemoveAll(removed.Contains);
                                foreach (var row in t.Rows)
                                    foreach (string name in removed)
                                        row.Remove(name);
                            }
                            break;
                        }
                    case "schema.fieldsAsCols":
                        tables = Pivot(tables, new List<string> { "_time" }, new List<string> { "_field" }, "_value");
                        break;
                    default:
                        throw Error($"error calling function \"{call.Name}\": missing argument \"tables\"");
                }
            }
            if (unbounded != null)
                throw Error($"cannot submit unbounded read to \"{unbounded}\"; try bounding 'from' with a call to 'range'");
            return tables;
        }

        private List<Table> Range(string bucket, Dictionary<string, object> args)
        {
            if (!args.ContainsKey("start"))
                throw Error("error calling function \"range\": missing required argument \"start\"");
            long start = TimeArg(args["start"]);
            long stop = args.ContainsKey("stop") ? TimeArg(args["stop"]) : _now;
            var tables = new List<Table>();
            var series = _store.Read(bucket).Where(v => v.Time >= start && v.Time < stop)
                .GroupBy(v => v.Measurement + "\0" + string.Join("\0", v.Tags.Select(t => t.Key + "=" + t.Value)) + "\0\0" + v.Field)
                .OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var values in series)
            {
                StoredValue first = values.First();
                var t = new Table();
                t.Columns.Add(new Column { Name = "_start", Type = "dateTime:RFC3339" });
                t.Columns.Add(new Column { Name = "_stop", Type = "dateTime:RFC3339" });
                t.Columns.Add(new Column { Name = "_time", Type = "dateTime:RFC3339" });
                t.Columns.Add(new Column { Name = "_value", Type = DataType(first.Value) });
                t.Columns.Add(new Column { Name = "_field", Type = "string" });
                t.Columns.Add(new Column { Name = "_measurement", Type = "string" });
                foreach (string tag in first.Tags.Keys)
                    t.Columns.Add(new Column { Name = tag, Type = "string" });
                t.GroupKey.AddRange(t.Columns.Where(c => c.Name != "_time" && c.Name != "_value").Select(c => c.Name));
                foreach (StoredValue v in values.OrderBy(v => v.Time))
                {
                    var row = new Dictionary<string, object>
                    {
                        ["_start"] = new Time(start), ["_stop"] = new Time(stop), ["_time"] = new Time(v.Time),
                        ["_value"] = v.Value, ["_field"] = v.Field, ["_measurement"] = v.Measurement
                    };
                    foreach (var tag in v.Tags)
                        row[tag.Key] = tag.Value;
                    t.Rows.Add(row);
                }
                tables.Add(t);
            }
            return tables;
        }

        private static List<Table> Group(List<Table> tables, List<string> columns)
        {
            var groups = new Dictionary<string, Table>();
            var order = new List<Table>();
            foreach (Table t in tables)
            {
                foreach (var row in t.Rows)
                {
                    string key = string.Join("\0", columns.Select(c => Format(row.GetValueOrDefault(c))));
                    if (!groups.TryGetValue(key, out Table g))
                    {
                        groups[key] = g = new Table();
                        order.Add(g);
                    }
                    Merge(g, t.Columns);
                    g.Rows.Add(row);
                }
            }
            foreach (Table g in order)
                g.GroupKey = columns.Where(c => g.Find(c) != null).ToList();
            return order;
        }

        private static List<Table> Pivot(List<Table> tables, List<string> rowKey, List<string> columnKey, string valueColumn)
        {
            var outputs = new Dictionary<string, Table>();
            var rowsByTable = new Dictionary<Table, Dictionary<string, Dictionary<string, object>>>();
            var order = new List<Table>();
            foreach (Table t in tables)
            {
                var groupKey = t.GroupKey.Where(k => !columnKey.Contains(k)).ToList();
                foreach (string name in rowKey.Concat(columnKey).Append(valueColumn).Where(n => t.Find(n) == null))
                    throw Error($"runtime error: pivot: specified column does not exist in table: {name}");
                if (t.Rows.Count == 0)
                    continue;
                string tableKey = string.Join("\0", groupKey.Select(k => k + "=" + Format(t.Rows[0].GetValueOrDefault(k))));
                if (!outputs.TryGetValue(tableKey, out Table o))
                {
                    outputs[tableKey] = o = new Table { GroupKey = groupKey };
                    o.Columns.AddRange(t.Columns.Where(c => groupKey.Contains(c.Name) || rowKey.Contains(c.Name)).Select(c => new Column { Name = c.Name, Type = c.Type }));
                    rowsByTable[o] = new Dictionary<string, Dictionary<string, object>>();
                    order.Add(o);
                }
                string valueType = t.Find(valueColumn).Type;
                foreach (var row in t.Rows)
                {
                    string name = string.Join("_", columnKey.Select(c => Convert.ToString(row.GetValueOrDefault(c), CultureInfo.InvariantCulture)));
                    Merge(o, new List<Column> { new Column { Name = name, Type = valueType } });
                    string key = string.Join("\0", rowKey.Select(k => Format(row.GetValueOrDefault(k))));
                    if (!rowsByTable[o].TryGetValue(key, out var outRow))
                    {
                        outRow = groupKey.Concat(rowKey).Distinct().ToDictionary(k => k, k => row.GetValueOrDefault(k));
                        rowsByTable[o][key] = outRow;
                        o.Rows.Add(outRow);
                    }
                    outRow[name] = row.GetValueOrDefault(valueColumn);
                }
            }
            foreach (Table o in order)
            {
                var kept = o.Columns.Where(c => o.GroupKey.Contains(c.Name) || rowKey.Contains(c.Name)).ToList();
                var added = o.Columns.Except(kept).OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
                o.Columns = kept.Concat(added).ToList();
                o.Rows = o.Rows.OrderBy(r => r, Comparer<Dictionary<string, object>>.Create((a, b) => CompareRows(a, b, rowKey))).ToList();
            }
            return order;
        }

        /// <summary>Adds columns to a table; one name with two types is the server's schema collision.</summary>
        private static void Merge(Table table, List<Column> columns)
        {
            foreach (Column c in columns)
            {
                Column existing = table.Find(c.Name);
                if (existing == null)
                    table.Columns.Add(new Column { Name = c.Name, Type = c.Type });
                else if (existing.Type != c.Type)
                    throw Error($"runtime error: schema collision: cannot group {c.Type} and {existing.Type} types together for column \"{c.Name}\"");
            }
        }

        private static int CompareRows(Dictionary<string, object> a, Dictionary<string, object> b, List<string> columns)
        {
            foreach (string c in columns)
            {
                object x = a.GetValueOrDefault(c), y = b.GetValueOrDefault(c);
                int r = x == null ? (y == null ? 0 : -1) : y == null ? 1 : Values.Compare(x, y, true);
                if (r != 0)
                    return r;
            }
            return 0;
        }

        private long TimeArg(object value) => value switch
        {
            Duration d => _now + d.Ns,
            Time t => t.Ns,
            long seconds => seconds * 1000_000_000,
            _ => throw Error("range: start and stop must be a time, a duration or an integer"),
        };

        private static T Arg<T>(Call call, Dictionary<string, object> args, string name)
        {
            if (!args.TryGetValue(name, out object value))
                throw Error($"error calling function \"{call.Name}\": missing required argument \"{name}\"");
            if (value is T typed)
                return typed;
            throw Error($"error calling function \"{call.Name}\": argument \"{name}\" has the wrong type");
        }

        private static List<string> Strings(Call call, Dictionary<string, object> args, string name)
        {
            var list = Arg<List<object>>(call, args, name);
            if (list.Any(v => !(v is string)))
                throw Error($"error calling function \"{call.Name}\": argument \"{name}\" must be an array of strings");
            return list.Cast<string>().ToList();
        }

        private static string DataType(object value) => value switch
        {
            double => "double", long => "long", ulong => "unsignedLong", bool => "boolean", Time => "dateTime:RFC3339", _ => "string",
        };

        private static void WriteTable(StringBuilder csv, Table table, string result, int index)
        {
            if (csv.Length > 0)
                csv.Append("\r\n");
            csv.Append("#datatype,string,long,").Append(string.Join(",", table.Columns.Select(c => c.Type))).Append("\r\n");
            csv.Append("#group,false,false,").Append(string.Join(",", table.Columns.Select(c => table.GroupKey.Contains(c.Name) ? "true" : "false"))).Append("\r\n");
            csv.Append("#default,").Append(Escape(result)).Append(",,").Append(string.Join(",", table.Columns.Select(c => ""))).Append("\r\n");
            csv.Append(",result,table,").Append(string.Join(",", table.Columns.Select(c => Escape(c.Name)))).Append("\r\n");
            foreach (var row in table.Rows)
                csv.Append(',').Append(Escape(result)).Append(',').Append(index).Append(',')
                   .Append(string.Join(",", table.Columns.Select(c => Escape(Format(row.GetValueOrDefault(c.Name)))))).Append("\r\n");
        }

        private static string Escape(string text) =>
            text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";

        /// <summary>A value as the server writes it into CSV; times in RFC 3339 with nanoseconds.</summary>
        public static string Format(object value) => value switch
        {
            null => "",
            Time t => FormatTime(t.Ns),
            double d => double.IsPositiveInfinity(d) ? "+Inf" : double.IsNegativeInfinity(d) ? "-Inf" : d.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        private static string FormatTime(long ns)
        {
            long seconds = Math.DivRem(ns, 1000_000_000L, out long fraction);
            if (fraction < 0)
            {
                seconds--;
                fraction += 1000_000_000L;
            }
            string text = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            if (fraction != 0)
                text += "." + fraction.ToString("D9").TrimEnd('0');
            return text + "Z";
        }

        public static ApiException Error(string message) => new ApiException(400, "invalid", message);
    }

    /// <summary>Comparison of script values: numbers with numbers, strings, booleans, times.</summary>
    public static class Values
    {
        public static int Compare(object a, object b, bool mixedAllowed)
        {
            if (IsNumber(a) && IsNumber(b))
                return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
            if (a is string sa && b is string sb)
                return string.CompareOrdinal(sa, sb);
            if (a is bool ba && b is bool bb)
                return ba.CompareTo(bb);
            if (a is Time ta && b is Time tb)
                return ta.Ns.CompareTo(tb.Ns);
            if (a is Duration da && b is Duration db)
                return da.Ns.CompareTo(db.Ns);
            if (mixedAllowed)
                return string.CompareOrdinal(a.GetType().Name, b.GetType().Name);
            throw Query.Error($"type error: cannot compare {Name(a)} with {Name(b)}");
        }

        public static bool IsNumber(object v) => v is long || v is double || v is ulong;

        private static string Name(object v) => v switch
        {
            long => "int", double => "float", ulong => "uint", string => "string", bool => "bool", Time => "time", Duration => "duration", _ => v.GetType().Name,
        };
    }

    public abstract class Node
    {
        public abstract object Eval(Dictionary<string, object> env);
    }

    public class Literal : Node
    {
        public object Value;
        public override object Eval(Dictionary<string, object> env) => Value;
    }

    public class Reference : Node
    {
        public string Name;
        public override object Eval(Dictionary<string, object> env) =>
            env.TryGetValue(Name, out object v) ? v : throw Query.Error($"undefined identifier {Name}");
    }

    public class Member : Node
    {
        public Node Target;
        public string Key;
        public override object Eval(Dictionary<string, object> env) =>
            Target.Eval(env) is Dictionary<string, object> record ? record.GetValueOrDefault(Key) : throw Query.Error($"type error: {Key} is not a member of a record");
    }

    public class ArrayNode : Node
    {
        public List<Node> Items;
        public override object Eval(Dictionary<string, object> env) => Items.Select(i => i.Eval(env)).ToList();
    }

    public class LambdaNode : Node
    {
        public List<string> Params;
        public Node Body;
        public override object Eval(Dictionary<string, object> env) => new Lambda { Params = Params, Body = Body };
    }

    public class NowNode : Node
    {
        public long Now;
        public override object Eval(Dictionary<string, object> env) => new Time(Now);
    }

    public class Unary : Node
    {
        public string Op;
        public Node Operand;
        public override object Eval(Dictionary<string, object> env)
        {
            object v = Operand.Eval(env);
            return (Op, v) switch
            {
                (_, null) => null,
                ("not", bool b) => !b,
                ("-", long l) => -l,
                ("-", double d) => -d,
                ("-", Duration d) => new Duration(-d.Ns),
                _ => throw Query.Error($"type error: operator {Op} cannot be applied to {v}"),
            };
        }
    }

    public class Binary : Node
    {
        public string Op;
        public Node Left, Right;
        public override object Eval(Dictionary<string, object> env)
        {
            object l = Left.Eval(env);
            if (Op == "and")
                return l is true && Right.Eval(env) is true;
            if (Op == "or")
                return l is true || Right.Eval(env) is true;
            object r = Right.Eval(env);
            if (l == null || r == null)
                return null;
            if (Op == "=~" || Op == "!~")
            {
                if (!(l is string s) || !(r is Regex re))
                    throw Query.Error($"type error: operator {Op} needs a string and a regular expression");
                return re.IsMatch(s) == (Op == "=~");
            }
            if ((Op == "==" || Op == "!=") && l.GetType() != r.GetType() && !(Values.IsNumber(l) && Values.IsNumber(r)))
                throw Query.Error($"type error: cannot compare {l.GetType().Name} with {r.GetType().Name}");
            int c = Values.Compare(l, r, false);
            return Op switch
            {
                "==" => c == 0, "!=" => c != 0, "<" => c < 0, "<=" => c <= 0, ">" => c > 0, ">=" => c >= 0,
                _ => throw Query.Error($"operator {Op} is not supported"),
            };
        }
    }

    public enum TokenKind { Ident, String, Int, Float, Duration, Time, Regex, Op, End }

    public record Token(TokenKind Kind, string Text, object Value, int Pos);

    public static class Lexer
    {
        private static readonly Regex TimePattern = new Regex(@"\G\d{4}-\d{2}-\d{2}(?:T\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]\d{2}:\d{2}))?");
        private static readonly Regex DurationPattern = new Regex(@"\G(?:\d+(?:mo|ms|us|µs|ns|y|w|d|h|m|s))+(?![A-Za-z0-9_])");
        private static readonly Regex DurationPart = new Regex(@"(\d+)(mo|ms|us|µs|ns|y|w|d|h|m|s)");
        private static readonly Regex NumberPattern = new Regex(@"\G\d+(\.\d+)?");
        private static readonly string[] Operators = { "|>", "=>", "==", "!=", "<=", ">=", "=~", "!~", "(", ")", "[", "]", "{", "}", ",", ":", ".", "=", "<", ">", "+", "-", "*" };

        public static List<Token> Lex(string s)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (true)
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/')))
                {
                    if (s[i] == '/')
                        while (i < s.Length && s[i] != '\n')
                            i++;
                    else
                        i++;
                }
                if (i >= s.Length)
                {
                    tokens.Add(new Token(TokenKind.End, "", null, i));
                    return tokens;
                }
                char c = s[i];
                int start = i;
                Match m;
                if (char.IsLetter(c) || c == '_')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                        i++;
                    tokens.Add(new Token(TokenKind.Ident, s.Substring(start, i - start), null, start));
                }
                else if (c == '"')
                {
                    // A ${...} sequence inside a string stays literal text here, while the
                    // server's string literals interpolate ${...} expressions.
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length)
                            throw Query.Error($"compilation failed: error @{start}: unterminated string");
                        char ch = s[i++];
                        if (ch == '"')
                            break;
                        if (ch == '\\' && i < s.Length)
                        {
                            ch = s[i++];
                            ch = ch switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => ch };
                        }
                        sb.Append(ch);
                    }
                    tokens.Add(new Token(TokenKind.String, s.Substring(start, i - start), sb.ToString(), start));
                }
                else if (c == '/')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < s.Length && s[i] != '/')
                    {
                        if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] == '/')
                            i++;
                        sb.Append(s[i++]);
                    }
                    if (i >= s.Length)
                        throw Query.Error($"compilation failed: error @{start}: unterminated regular expression");
                    i++;
                    // The pattern is compiled with .NET regular-expression syntax, whereas the
                    // server uses Go's RE2. Constructs such as lookarounds and backreferences are
                    // therefore accepted here but rejected by the server.
                    tokens.Add(new Token(TokenKind.Regex, s.Substring(start, i - start), new Regex(sb.ToString()), start));
                }
                else if ((m = TimePattern.Match(s, i)).Success)
                {
                    i += m.Length;
                    tokens.Add(new Token(TokenKind.Time, m.Value, new Time(Store.ParseTime(m.Value)), start));
                }
                else if ((m = DurationPattern.Match(s, i)).Success)
                {
                    i += m.Length;
                    long ns = 0;
                    foreach (Match part in DurationPart.Matches(m.Value))
                    {
                        long n = long.Parse(part.Groups[1].Value, CultureInfo.InvariantCulture);
                        // mo counts as a fixed 30 days and y as a fixed 365 days. On the server,
                        // month and year durations are calendar units, so they follow month
                        // lengths and leap years.
                        ns += n * part.Groups[2].Value switch
                        {
                            "ns" => 1L, "us" or "µs" => 1000L, "ms" => 1000_000L, "s" => 1000_000_000L, "m" => 60_000_000_000L,
                            "h" => 3600_000_000_000L, "d" => 86400_000_000_000L, "w" => 7 * 86400_000_000_000L,
                            "mo" => 30 * 86400_000_000_000L, _ => 365 * 86400_000_000_000L,
                        };
                    }
                    tokens.Add(new Token(TokenKind.Duration, m.Value, new Duration(ns), start));
                }
                else if ((m = NumberPattern.Match(s, i)).Success)
                {
                    i += m.Length;
                    if (m.Groups[1].Success)
                        tokens.Add(new Token(TokenKind.Float, m.Value, double.Parse(m.Value, CultureInfo.InvariantCulture), start));
                    else
                        tokens.Add(new Token(TokenKind.Int, m.Value, long.Parse(m.Value, CultureInfo.InvariantCulture), start));
                }
                else
                {
                    string op = Operators.FirstOrDefault(o => string.CompareOrdinal(s, i, o, 0, o.Length) == 0);
                    if (op == null)
                        throw Query.Error($"compilation failed: error @{start}: invalid character '{c}'");
                    i += op.Length;
                    tokens.Add(new Token(TokenKind.Op, op, null, start));
                }
            }
        }
    }

    /// <summary>Recursive descent over the tokens: imports, then one pipeline per statement.</summary>
    public class Parser
    {
        private readonly List<Token> _tokens;
        private readonly long _now;
        private int _pos;

        public Parser(List<Token> tokens, long now)
        {
            _tokens = tokens;
            _now = now;
        }

        private Token Peek(int ahead = 0) => _tokens[Math.Min(_pos + ahead, _tokens.Count - 1)];

        private bool IsOp(string op, int ahead = 0) => Peek(ahead).Kind == TokenKind.Op && Peek(ahead).Text == op;

        private bool IsWord(string word) => Peek().Kind == TokenKind.Ident && Peek().Text == word;

        private Token Next() => _tokens[_pos++];

        private Exception Unexpected() =>
            Query.Error($"compilation failed: error @{Peek().Pos}: unexpected token {(Peek().Kind == TokenKind.End ? "EOF" : "\"" + Peek().Text + "\"")}");

        private void Expect(string op)
        {
            if (!IsOp(op))
                throw Unexpected();
            _pos++;
        }

        private string ExpectIdent()
        {
            if (Peek().Kind != TokenKind.Ident)
                throw Unexpected();
            return Next().Text;
        }

        public List<List<Call>> ParseProgram(HashSet<string> imports)
        {
            while (IsWord("import"))
            {
                _pos++;
                // An import alias is skipped and not recorded, so schema functions must still be
                // called as schema.*, whereas on the server an aliased package is reachable only
                // through its alias.
                if (Peek().Kind == TokenKind.Ident)
                    _pos++;
                if (Peek().Kind != TokenKind.String)
                    throw Unexpected();
                imports.Add((string)Next().Value);
            }
            var pipelines = new List<List<Call>>();
            while (Peek().Kind != TokenKind.End)
            {
                var pipeline = new List<Call> { ParseCall() };
                while (IsOp("|>"))
                {
                    _pos++;
                    pipeline.Add(ParseCall());
                }
                pipelines.Add(pipeline);
            }
            if (pipelines.Count == 0)
                throw Query.Error("compilation failed: no query given");
            return pipelines;
        }

        private Call ParseCall()
        {
            var call = new Call { Name = ExpectIdent() };
            while (IsOp("."))
            {
                _pos++;
                call.Name += "." + ExpectIdent();
            }
            Expect("(");
            while (!IsOp(")"))
            {
                string name = ExpectIdent();
                Expect(":");
                call.Args[name] = ParseExpression();
                if (!IsOp(","))
                    break;
                _pos++;
            }
            Expect(")");
            return call;
        }

        private Node ParseExpression() => ParseOr();

        private Node ParseOr()
        {
            Node left = ParseAnd();
            while (IsWord("or"))
            {
                _pos++;
                left = new Binary { Op = "or", Left = left, Right = ParseAnd() };
            }
            return left;
        }

        private Node ParseAnd()
        {
            Node left = ParseNot();
            while (IsWord("and"))
            {
                _pos++;
                left = new Binary { Op = "and", Left = left, Right = ParseNot() };
            }
            return left;
        }

        private Node ParseNot()
        {
            if (IsWord("not"))
            {
                _pos++;
                return new Unary { Op = "not", Operand = ParseNot() };
            }
            Node left = ParsePrefix();
            foreach (string op in new[] { "==", "!=", "<=", ">=", "<", ">", "=~", "!~" })
            {
                if (IsOp(op))
                {
                    _pos++;
                    return new Binary { Op = op, Left = left, Right = ParsePrefix() };
                }
            }
            return left;
        }

        private Node ParsePrefix()
        {
            if (IsOp("-"))
            {
                _pos++;
                return new Unary { Op = "-", Operand = ParsePrimary() };
            }
            return ParsePrimary();
        }

        private Node ParsePrimary()
        {
            Token t = Peek();
            switch (t.Kind)
            {
                case TokenKind.String:
                case TokenKind.Int:
                case TokenKind.Float:
                case TokenKind.Duration:
                case TokenKind.Time:
                case TokenKind.Regex:
                    _pos++;
                    return new Literal { Value = t.Value };
                case TokenKind.Ident:
                    {
                        _pos++;
                        if (t.Text == "true" || t.Text == "false")
                            return new Literal { Value = t.Text == "true" };
                        if (t.Text == "now" && IsOp("(") && IsOp(")", 1))
                        {
                            _pos += 2;
                            return new NowNode { Now = _now };
                        }
                        Node node = new Reference { Name = t.Text };
                        while (true)
                        {
                            if (IsOp("."))
                            {
                                _pos++;
                                node = new Member { Target = node, Key = ExpectIdent() };
                            }
                            else if (IsOp("[") && Peek(1).Kind == TokenKind.String && IsOp("]", 2))
                            {
                                node = new Member { Target = node, Key = (string)Peek(1).Value };
                                _pos += 3;
                            }
                            else
                                return node;
                        }
                    }
                case TokenKind.Op when t.Text == "[":
                    {
                        _pos++;
                        var items = new List<Node>();
                        while (!IsOp("]"))
                        {
                            items.Add(ParseExpression());
                            if (!IsOp(","))
                                break;
                            _pos++;
                        }
                        Expect("]");
                        return new ArrayNode { Items = items };
                    }
                case TokenKind.Op when t.Text == "(":
                    {
                        // (r) => body   or   (a, b) => body   or a parenthesised expression
                        int save = _pos;
                        _pos++;
                        var parameters = new List<string>();
                        while (Peek().Kind == TokenKind.Ident)
                        {
                            parameters.Add(Next().Text);
                            if (!IsOp(","))
                                break;
                            _pos++;
                        }
                        if (parameters.Count > 0 && IsOp(")") && IsOp("=>", 1))
                        {
                            _pos += 2;
                            return new LambdaNode { Params = parameters, Body = ParseExpression() };
                        }
                        _pos = save + 1;
                        Node inner = ParseExpression();
                        Expect(")");
                        return inner;
                    }
                default:
                    throw Unexpected();
            }
        }
    }
}
