// Stand-in for a controller's program data: the types, symbols and memory of the stand-in PLC,
// read from the symbol file (format described at the top of plc-symbols.txt).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;

namespace AdsRuntime
{
    /// <summary>
    /// Loads the symbol file line by line. TYPE lines declare enums, aliases or structs; a struct
    /// collects member lines until END_TYPE and is then laid out with each member at its own
    /// alignment. Other lines declare symbols with an index group, an offset and an optional start
    /// value, or assign a value to a symbol path. After parsing, each index group gets one
    /// zero-filled byte area that covers every symbol in it, at least 64 KiB and rounded up to 4
    /// KiB. Declared start values are written first, then all assignments in file order. TypeOf
    /// builds and caches primitive, string and array types by name. Resolve turns a path with
    /// members and indexes into a symbol with its own address, which SetValue then writes.
    /// </summary>
    internal enum PlcKind { Primitive, String, Struct, Array, Alias, Enum }

    internal sealed class PlcMember
    {
        public required string Name;
        public required PlcType Type;
        public int Offset;
        public List<KeyValuePair<string, string>> Attributes = new();
    }

    internal sealed class PlcType
    {
        public required string Name;
        public required PlcKind Kind;
        public int Size;
        public int Alignment = 1;
        public AdsDataTypeId Id;
        public List<PlcMember> Members = new();
        public PlcType Element;
        public List<(int Lower, int Count)> Dims = new();
        public PlcType Base;
        public List<KeyValuePair<string, long>> EnumValues = new();

        /// <summary>The type with aliases and enums replaced by their base.</summary>
        public PlcType Resolved => Kind is PlcKind.Alias or PlcKind.Enum ? Base.Resolved : this;
    }

    internal sealed class PlcSymbol
    {
        public required string Name;
        public required PlcType Type;
        public uint IndexGroup;
        public uint IndexOffset;
        public List<KeyValuePair<string, string>> Attributes = new();
    }

    internal sealed class PlcModel
    {
        private static readonly Regex s_symbol = new(@"^(?<path>\S+)\s+(?<type>.+?)\s+(?<ig>(16#|0x)?[0-9A-Fa-f]+)\s+(?<io>(16#|0x)?[0-9A-Fa-f]+)\s*(:=\s*(?<value>.*?))?\s*(?<attrs>(\{[^}]*\}\s*)*)$", RegexOptions.IgnoreCase);
        private static readonly Regex s_assign = new(@"^(?<path>\S+)\s*:=\s*(?<value>.*?)\s*$");
        private static readonly Regex s_member = new(@"^(?<name>\w+)\s+(?<type>[^{]+?)\s*(?<attrs>(\{[^}]*\}\s*)*)$");
        private static readonly Regex s_attr = new(@"\{\s*(?<name>[^=}]+?)\s*=\s*(?<value>[^}]*?)\s*\}");
        private static readonly Regex s_enum = new(@"^TYPE\s+(?<name>\w+)\s*:\s*(?<base>\w+)\s*\((?<values>[^)]*:=[^)]*)\)\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex s_alias = new(@"^TYPE\s+(?<name>\w+)\s*:\s*(?<base>.+?)\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex s_struct = new(@"^TYPE\s+(?<name>\w+)\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex s_array = new(@"^\s*ARRAY\s*\[(?<dims>[^\]]*)\]\s*OF\s+(?<elem>.+?)\s*$", RegexOptions.IgnoreCase);

        public readonly Dictionary<string, PlcType> Types = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<PlcSymbol> Symbols = new();
        public readonly Dictionary<uint, byte[]> Memory = new();

        public static PlcModel Load(string file)
        {
            var model = new PlcModel();
            var assignments = new List<(string Path, string Value, int Line)>();
            var declared = new List<(PlcSymbol Symbol, string Value)>();
            PlcType openStruct = null;
            string[] lines = File.ReadAllLines(file);
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;
                try
                {
                    Match m;
                    if (openStruct != null)
                    {
                        if (line.Equals("END_TYPE", StringComparison.OrdinalIgnoreCase))
                        {
                            model.FinishStruct(openStruct);
                            openStruct = null;
                        }
                        else if ((m = s_member.Match(line)).Success)
                            openStruct.Members.Add(new PlcMember { Name = m.Groups["name"].Value, Type = model.TypeOf(m.Groups["type"].Value), Attributes = Attributes(m.Groups["attrs"].Value) });
                        else
                            throw new FormatException("member expected: <name> <type>");
                    }
                    else if ((m = s_enum.Match(line)).Success)
                    {
                        var baseType = model.TypeOf(m.Groups["base"].Value);
                        var t = new PlcType { Name = m.Groups["name"].Value, Kind = PlcKind.Enum, Base = baseType, Size = baseType.Size, Alignment = baseType.Alignment, Id = baseType.Id };
                        foreach (string item in m.Groups["values"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            var kv = item.Split(":=");
                            t.EnumValues.Add(new KeyValuePair<string, long>(kv[0].Trim(), ParseInteger(kv[1].Trim())));
                        }
                        model.Types[t.Name] = t;
                    }
                    else if ((m = s_alias.Match(line)).Success)
                    {
                        var baseType = model.TypeOf(m.Groups["base"].Value);
                        model.Types[m.Groups["name"].Value] = new PlcType { Name = m.Groups["name"].Value, Kind = PlcKind.Alias, Base = baseType, Size = baseType.Size, Alignment = baseType.Alignment, Id = baseType.Id };
                    }
                    else if ((m = s_struct.Match(line)).Success)
                    {
                        openStruct = new PlcType { Name = m.Groups["name"].Value, Kind = PlcKind.Struct, Id = AdsDataTypeId.ADST_BIGTYPE };
                    }
                    else if ((m = s_symbol.Match(line)).Success)
                    {
                        var symbol = new PlcSymbol
                        {
                            Name = m.Groups["path"].Value,
                            Type = model.TypeOf(m.Groups["type"].Value),
                            IndexGroup = (uint)ParseInteger(m.Groups["ig"].Value),
                            IndexOffset = (uint)ParseInteger(m.Groups["io"].Value),
                            Attributes = Attributes(m.Groups["attrs"].Value),
                        };
                        model.Symbols.Add(symbol);
                        declared.Add((symbol, m.Groups["value"].Success ? m.Groups["value"].Value : null));
                    }
                    else if ((m = s_assign.Match(line)).Success)
                    {
                        assignments.Add((m.Groups["path"].Value, m.Groups["value"].Value, n + 1));
                    }
                    else
                    {
                        throw new FormatException("unknown line");
                    }
                }
                catch (Exception ex) when (ex is FormatException or KeyNotFoundException or IndexOutOfRangeException or OverflowException)
                {
                    throw new FormatException($"{file}({n + 1}): {ex.Message}: {line}");
                }
            }

            foreach (var s in model.Symbols)
            {
                uint end = s.IndexOffset + (uint)s.Type.Size;
                int size = (int)Math.Max(64 * 1024, (end + 4095) & ~4095u);
                if (!model.Memory.TryGetValue(s.IndexGroup, out var area) || area.Length < size)
                {
                    var grown = new byte[size];
                    area?.CopyTo(grown, 0);
                    model.Memory[s.IndexGroup] = grown;
                }
            }
            foreach (var (symbol, value) in declared)
                if (!string.IsNullOrWhiteSpace(value))
                    model.SetValue(model.Resolve(symbol.Name), value);
            foreach (var (path, value, line) in assignments)
            {
                var target = model.Resolve(path) ?? throw new FormatException($"{file}({line}): unknown symbol '{path}'");
                model.SetValue(target, value);
            }
            return model;
        }

        private static List<KeyValuePair<string, string>> Attributes(string text)
            => s_attr.Matches(text).Select(m => new KeyValuePair<string, string>(m.Groups["name"].Value, m.Groups["value"].Value)).ToList();

        private static long ParseInteger(string text)
        {
            text = text.Trim();
            if (text.StartsWith("16#"))
                return Convert.ToInt64(text.Substring(3).Replace("_", ""), 16);
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Convert.ToInt64(text.Substring(2), 16);
            return long.Parse(text, CultureInfo.InvariantCulture);
        }

        private void FinishStruct(PlcType t)
        {
            int offset = 0, align = 1;
            foreach (var member in t.Members)
            {
                int a = member.Type.Alignment;
                offset = (offset + a - 1) / a * a;
                member.Offset = offset;
                offset += member.Type.Size;
                align = Math.Max(align, a);
            }
            t.Size = (offset + align - 1) / align * align;
            t.Alignment = align;
            Types[t.Name] = t;
        }

        /// <summary>The type of a type name: primitive, STRING(n)/WSTRING(n), ARRAY [..] OF .., or a TYPE of the file.</summary>
        public PlcType TypeOf(string name)
        {
            name = Regex.Replace(name.Trim(), @"\s+", " ");
            if (Types.TryGetValue(name, out var known))
                return known;
            PlcType t;
            Match m;
            if (SymbolLoader.s_primitives.TryGetValue(name, out var p))
                t = new PlcType { Name = name.ToUpperInvariant(), Kind = PlcKind.Primitive, Id = p.Id, Size = p.Size, Alignment = p.Size };
            else if ((m = SymbolLoader.s_string.Match(name)).Success)
            {
                bool wide = m.Groups["w"].Length > 0;
                int length = m.Groups["len"].Success ? int.Parse(m.Groups["len"].Value, CultureInfo.InvariantCulture) : 80;
                t = new PlcType
                {
                    Name = $"{(wide ? "WSTRING" : "STRING")}({length})",
                    Kind = PlcKind.String,
                    Id = wide ? AdsDataTypeId.ADST_WSTRING : AdsDataTypeId.ADST_STRING,
                    Size = (length + 1) * (wide ? 2 : 1),
                    Alignment = wide ? 2 : 1,
                };
            }
            else if ((m = s_array.Match(name)).Success)
            {
                var element = TypeOf(m.Groups["elem"].Value);
                var dims = new List<(int, int)>();
                foreach (string dim in m.Groups["dims"].Value.Split(','))
                {
                    var bounds = dim.Split("..");
                    int lo = int.Parse(bounds[0].Trim(), CultureInfo.InvariantCulture), hi = int.Parse(bounds[1].Trim(), CultureInfo.InvariantCulture);
                    dims.Add((lo, hi - lo + 1));
                }
                t = new PlcType
                {
                    Name = $"ARRAY [{string.Join(",", dims.Select(d => $"{d.Item1}..{d.Item1 + d.Item2 - 1}"))}] OF {element.Name}",
                    Kind = PlcKind.Array,
                    Element = element,
                    Dims = dims,
                    Size = element.Size * dims.Aggregate(1, (n, d) => n * d.Item2),
                    Alignment = element.Alignment,
                    Id = element.Resolved.Kind is PlcKind.Primitive or PlcKind.String ? element.Id : AdsDataTypeId.ADST_BIGTYPE,
                };
            }
            else
                throw new KeyNotFoundException($"unknown type '{name}'");
            Types[t.Name] = t;
            if (!string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                Types[name] = t;
            return t;
        }

        /// <summary>A symbol path down to members and elements, with its type and address; null if there is none.</summary>
        public PlcSymbol Resolve(string path)
        {
            path = path.Trim();
            foreach (var s in Symbols.OrderByDescending(s => s.Name.Length))
            {
                if (!path.StartsWith(s.Name, StringComparison.OrdinalIgnoreCase))
                    continue;
                string rest = path.Substring(s.Name.Length);
                if (rest.Length > 0 && rest[0] != '.' && rest[0] != '[')
                    continue;
                var type = s.Type;
                uint offset = s.IndexOffset;
                var attributes = s.Attributes;
                string name = s.Name;
                var tokens = Regex.Matches(rest, @"\.(?<m>\w+)|\[(?<i>[^\]]*)\]");
                if (tokens.Sum(t => t.Length) != rest.Length)
                    return null;
                foreach (Match token in tokens)
                {
                    var r = type.Resolved;
                    if (token.Groups["m"].Success)
                    {
                        var member = r.Kind == PlcKind.Struct ? r.Members.FirstOrDefault(x => string.Equals(x.Name, token.Groups["m"].Value, StringComparison.OrdinalIgnoreCase)) : null;
                        if (member == null)
                            return null;
                        type = member.Type;
                        offset += (uint)member.Offset;
                        attributes = member.Attributes;
                        name += "." + member.Name;
                    }
                    else
                    {
                        if (r.Kind != PlcKind.Array)
                            return null;
                        var index = token.Groups["i"].Value.Split(',').Select(x => int.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                        if (index.Length != r.Dims.Count)
                            return null;
                        int linear = 0;
                        for (int d = 0; d < index.Length; d++)
                        {
                            int i = index[d] - r.Dims[d].Lower;
                            if (i < 0 || i >= r.Dims[d].Count)
                                return null;
                            linear = linear * r.Dims[d].Count + i;
                        }
                        type = r.Element;
                        offset += (uint)(linear * r.Element.Size);
                        attributes = new();
                        name += token.Value;
                    }
                }
                return new PlcSymbol { Name = name, Type = type, IndexGroup = s.IndexGroup, IndexOffset = offset, Attributes = attributes };
            }
            return null;
        }

        private void SetValue(PlcSymbol target, string text)
        {
            var type = target.Type.Resolved;
            var memory = Memory[target.IndexGroup].AsSpan((int)target.IndexOffset, type.Size);
            if (type.Kind == PlcKind.Array)
            {
                var items = SplitValues(text);
                for (int i = 0; i < items.Count && (i + 1) * type.Element.Size <= type.Size; i++)
                    WriteScalar(type.Element.Resolved, memory.Slice(i * type.Element.Size, type.Element.Size), items[i]);
            }
            else
            {
                WriteScalar(type, memory, text);
            }
        }

        private static List<string> SplitValues(string text)
        {
            var list = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '\'')
                    quoted = !quoted;
                if (c == ',' && !quoted)
                {
                    list.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            if (current.Length > 0)
                list.Add(current.ToString().Trim());
            return list;
        }

        private static void WriteScalar(PlcType type, Span<byte> target, string text)
        {
            text = text.Trim();
            if (type.Kind == PlcKind.String)
            {
                string s = text.Length >= 2 && (text[0] == '\'' || text[0] == '"') ? text.Substring(1, text.Length - 2) : text;
                target.Clear();
                byte[] bytes = type.Id == AdsDataTypeId.ADST_WSTRING ? Encoding.Unicode.GetBytes(s) : SymbolUpload.Encoding.GetBytes(s);
                int terminator = type.Id == AdsDataTypeId.ADST_WSTRING ? 2 : 1;
                bytes.AsSpan(0, Math.Min(bytes.Length, target.Length - terminator)).CopyTo(target);
                return;
            }
            if (type.Kind != PlcKind.Primitive)
                throw new FormatException($"no start value for type {type.Name} (set its members/elements)");
            var ci = CultureInfo.InvariantCulture;
            switch (type.Id)
            {
                case AdsDataTypeId.ADST_BIT:
                    target[0] = (byte)(text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text == "1" ? 1 : 0);
                    break;
                case AdsDataTypeId.ADST_REAL32:
                    BinaryPrimitives.WriteSingleLittleEndian(target, float.Parse(text, ci));
                    break;
                case AdsDataTypeId.ADST_REAL64:
                    BinaryPrimitives.WriteDoubleLittleEndian(target, double.Parse(text, ci));
                    break;
                case AdsDataTypeId.ADST_UINT64:
                    BinaryPrimitives.WriteUInt64LittleEndian(target, text.StartsWith("16#") || text.StartsWith("0x") ? (ulong)ParseInteger(text) : ulong.Parse(text, ci));
                    break;
                default:
                    long v = ParseInteger(text);
                    for (int i = 0; i < type.Size; i++)
                        target[i] = (byte)(v >> (8 * i));
                    break;
            }
        }
    }
}
