// Stand-in for the ADS library's symbol type system: symbols, data types and the symbol loader
// that reads a target's symbol and data type tables (public ADS upload services 0xF00F, 0xF00B,
// 0xF00E) and offers them as a tree of symbols by instance path.
using System.Collections;
using System.Text.RegularExpressions;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.ValueAccess;

namespace TwinCAT.ValueAccess
{
    /// <summary>How the symbol values would be accessed (the loader itself reads no values).</summary>
    public enum ValueAccessMode
    {
        SymbolicByHandle,
    }
}

namespace TwinCAT.TypeSystem
{
    public enum DataTypeCategory
    {
        Unknown = 0,
        Primitive = 1,
        Alias = 2,
        Enum = 3,
        Array = 4,
        Struct = 5,
        String = 6,
    }

    /// <summary>How the loaded symbols are arranged.</summary>
    public enum SymbolsLoadMode
    {
        /// <summary>Symbols grouped by the dotted parts of their names (e.g. MAIN, then its variables).</summary>
        VirtualTree,
    }

    public class SymbolLoaderSettings
    {
        /// <summary>The loader always builds the virtual tree and reads no values, so the settings are not kept.</summary>
        public SymbolLoaderSettings(SymbolsLoadMode loadMode, ValueAccessMode valueAccessMode)
        {
        }
    }

    public interface IDataType
    {
        DataTypeCategory Category { get; }

        /// <summary>The ADS data type id of the type.</summary>
        int Id { get; }

        string Name { get; }
    }

    public interface ISymbol
    {
        string InstanceName { get; }

        IDataType DataType { get; }

        int Size { get; }

        bool IsReadOnly { get; }

        SymbolCollection SubSymbols { get; }

        SymbolAttributeCollection Attributes { get; }
    }

    public interface ISymbolLoader
    {
        SymbolCollection Symbols { get; }
    }

    /// <summary>The attributes ({attribute 'name' := 'value'}) of a symbol or struct member.</summary>
    public class SymbolAttributeCollection
    {
        private readonly List<KeyValuePair<string, string>> _items;

        internal SymbolAttributeCollection(IEnumerable<KeyValuePair<string, string>> items)
        {
            _items = items?.ToList() ?? new List<KeyValuePair<string, string>>();
        }

        /// <summary>The values of the attribute with this name (case-insensitive).</summary>
        public bool TryGetValue(string name, out string[] values)
        {
            values = _items.Where(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).ToArray();
            if (values.Length > 0)
                return true;
            values = null;
            return false;
        }
    }

    /// <summary>A list of symbols; <see cref="TryGetInstance"/> finds a symbol by its instance path below this list.</summary>
    public class SymbolCollection : IEnumerable<ISymbol>
    {
        private readonly Func<IReadOnlyList<ISymbol>> _factory;
        private IReadOnlyList<ISymbol> _items;

        internal SymbolCollection(Func<IReadOnlyList<ISymbol>> factory)
        {
            _factory = factory;
        }

        private IReadOnlyList<ISymbol> Items => _items ??= _factory();

        /// <summary>Finds a symbol by path, e.g. "MAIN.stRecord.nId" or "MAIN.aValues[3]" (case-insensitive).</summary>
        public bool TryGetInstance(string instancePath, out ISymbol symbol)
        {
            symbol = null;
            if (string.IsNullOrEmpty(instancePath))
                return false;
            IEnumerable<ISymbol> level = Items;
            foreach (string part in SplitPath(instancePath))
            {
                symbol = level.FirstOrDefault(s => string.Equals(s.InstanceName, part, StringComparison.OrdinalIgnoreCase));
                if (symbol == null)
                    return false;
                level = symbol.SubSymbols;
            }
            return symbol != null;
        }

        /// <summary>Splits at dots and before array brackets that follow a name: "a.b[1].c" → a, b, b[1], c.</summary>
        private static IEnumerable<string> SplitPath(string path)
        {
            foreach (string part in path.Split('.'))
            {
                int bracket = part.IndexOf('[');
                if (bracket > 0)
                {
                    yield return part.Substring(0, bracket);
                    yield return part;
                }
                else
                {
                    yield return part;
                }
            }
        }

        public IEnumerator<ISymbol> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Decodes fixed-length strings (up to the first zero byte) in the given encoding.</summary>
    public class PrimitiveTypeMarshaler
    {
        private readonly System.Text.Encoding _encoding;

        public PrimitiveTypeMarshaler(System.Text.Encoding encoding)
        {
            _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        }

        /// <summary>Reads a value from the span; returns the number of bytes used. Only strings are supported.</summary>
        public int Unmarshal<T>(ReadOnlySpan<byte> source, out T value)
        {
            // This stub throws for any T other than string, whereas the library's marshaler also
            // reads the other primitive types, such as integers and floating-point numbers.
            if (typeof(T) != typeof(string))
                throw new NotSupportedException($"Unmarshal of {typeof(T).Name} is not supported.");
            int zero = source.IndexOf((byte)0);
            var text = _encoding.GetString(zero >= 0 ? source.Slice(0, zero) : source);
            value = (T)(object)text;
            return zero >= 0 ? zero + 1 : source.Length;
        }
    }
}

namespace TwinCAT.Ads.TypeSystem
{
    using TwinCAT.TypeSystem;

    /// <summary>A data type; primitive, string and struct types are of this class itself.</summary>
    public class DataType : IDataType
    {
        internal DataType(string name, int id, DataTypeCategory category)
        {
            Name = name;
            Id = id;
            Category = category;
        }

        public DataTypeCategory Category { get; }
        public int Id { get; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    /// <summary>A type that is another name for a base type.</summary>
    public class AliasType : DataType
    {
        private readonly Func<IDataType> _baseType;

        internal AliasType(string name, int id, Func<IDataType> baseType) : base(name, id, DataTypeCategory.Alias)
        {
            _baseType = baseType;
        }

        public IDataType BaseType => _baseType();
    }

    /// <summary>An enumeration whose values have the base type <typeparamref name="T"/>.</summary>
    public class EnumType<T> : DataType where T : struct
    {
        private readonly Func<IDataType> _baseType;

        internal EnumType(string name, int id, Func<IDataType> baseType) : base(name, id, DataTypeCategory.Enum)
        {
            _baseType = baseType;
        }

        public IDataType BaseType => _baseType();
    }

    /// <summary>An array type.</summary>
    public class ArrayType : DataType
    {
        private readonly Func<IDataType> _elementType;

        internal ArrayType(string name, int id, Func<IDataType> elementType) : base(name, id, DataTypeCategory.Array)
        {
            _elementType = elementType;
        }

        public IDataType ElementType => _elementType();
    }

    public static class SymbolLoaderFactory
    {
        /// <summary>A loader that reads the symbols and data types of the client's target on first use of <see cref="ISymbolLoader.Symbols"/>.</summary>
        public static ISymbolLoader Create(AdsClient client, SymbolLoaderSettings settings) => new SymbolLoader(client, settings);
    }

    internal sealed class SymbolLoader : ISymbolLoader
    {
        // Primitive and string type names; the runtime stand-in reads its symbol file with them too.
        internal static readonly Regex s_string = new Regex(@"^\s*(?<w>W?)STRING\s*(\(\s*(?<len>\d+)\s*\))?\s*$", RegexOptions.IgnoreCase);

        internal static readonly Dictionary<string, (AdsDataTypeId Id, int Size)> s_primitives = new(StringComparer.OrdinalIgnoreCase)
        {
            ["BOOL"] = (AdsDataTypeId.ADST_BIT, 1),
            ["BIT"] = (AdsDataTypeId.ADST_BIT, 1),
            ["SINT"] = (AdsDataTypeId.ADST_INT8, 1),
            ["USINT"] = (AdsDataTypeId.ADST_UINT8, 1),
            ["BYTE"] = (AdsDataTypeId.ADST_UINT8, 1),
            ["INT"] = (AdsDataTypeId.ADST_INT16, 2),
            ["UINT"] = (AdsDataTypeId.ADST_UINT16, 2),
            ["WORD"] = (AdsDataTypeId.ADST_UINT16, 2),
            ["DINT"] = (AdsDataTypeId.ADST_INT32, 4),
            ["UDINT"] = (AdsDataTypeId.ADST_UINT32, 4),
            ["DWORD"] = (AdsDataTypeId.ADST_UINT32, 4),
            ["TIME"] = (AdsDataTypeId.ADST_UINT32, 4),
            ["TOD"] = (AdsDataTypeId.ADST_UINT32, 4),
            ["TIME_OF_DAY"] = (AdsDataTypeId.ADST_UINT32, 4),
            ["DATE"] = (AdsDataTypeId.ADST_UINT32, 4),
            ["DT"] = (AdsDataTypeId.ADST_UINT32, 4),
            ["DATE_AND_TIME"] = (AdsDataTypeId.ADST_UINT32, 4),
            ["LINT"] = (AdsDataTypeId.ADST_INT64, 8),
            ["ULINT"] = (AdsDataTypeId.ADST_UINT64, 8),
            ["LWORD"] = (AdsDataTypeId.ADST_UINT64, 8),
            ["LTIME"] = (AdsDataTypeId.ADST_UINT64, 8),
            ["REAL"] = (AdsDataTypeId.ADST_REAL32, 4),
            ["LREAL"] = (AdsDataTypeId.ADST_REAL64, 8),
        };

        private readonly AdsClient _client;
        private readonly Dictionary<string, DataTypeEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IDataType> _types = new(StringComparer.OrdinalIgnoreCase);
        private SymbolCollection _symbols;

        public SymbolLoader(AdsClient client, SymbolLoaderSettings settings)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public SymbolCollection Symbols => _symbols ??= new SymbolCollection(Load);

        private IReadOnlyList<ISymbol> Load()
        {
            var info = new byte[24];
            Read(SymbolUpload.UploadInfo2, info);
            int symbolCount = BitConverter.ToInt32(info, 0), symbolBytes = BitConverter.ToInt32(info, 4);
            int typeCount = BitConverter.ToInt32(info, 8), typeBytes = BitConverter.ToInt32(info, 12);

            var typeData = new byte[typeBytes];
            if (typeBytes > 0)
                Read(SymbolUpload.DataTypeUploadGroup, typeData);
            foreach (var e in SymbolUpload.ParseDataTypeEntries(typeData, typeCount))
                _entries[e.Name] = e;

            var symbolData = new byte[symbolBytes];
            if (symbolBytes > 0)
                Read(SymbolUpload.SymbolUploadGroup, symbolData);
            var entries = SymbolUpload.ParseSymbolEntries(symbolData, symbolCount);

            // virtual tree: one node per dotted name part
            var roots = new List<ISymbol>();
            var virtualNodes = new Dictionary<string, List<ISymbol>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries)
            {
                string[] parts = e.Name.Split('.');
                var level = roots;
                string path = string.Empty;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    path = i == 0 ? parts[0] : path + "." + parts[i];
                    if (!virtualNodes.TryGetValue(path, out var children))
                    {
                        children = new List<ISymbol>();
                        virtualNodes[path] = children;
                        var list = children;
                        level.Add(new SymbolNode(parts[i], new DataType(string.Empty, 0, DataTypeCategory.Unknown), 0, false, null, () => list));
                    }
                    level = children;
                }
                var type = ResolveType(e.TypeName, e.DataTypeId);
                level.Add(CreateSymbol(parts[^1], type, e.Size, (e.Flags & SymbolUpload.SymbolFlagReadOnly) != 0, e.Attributes));
            }
            return roots;
        }

        private void Read(uint indexGroup, byte[] buffer)
        {
            var result = _client.ReadAsync(indexGroup, 0, buffer, CancellationToken.None).GetAwaiter().GetResult();
            if (!result.Succeeded)
                throw new AdsErrorException($"Symbol upload 0x{indexGroup:X} failed", result.ErrorCode);
        }

        private ISymbol CreateSymbol(string name, IDataType type, int size, bool readOnly, IEnumerable<KeyValuePair<string, string>> attributes)
            => new SymbolNode(name, type, size, readOnly, attributes, () => CreateSubSymbols(name, type, size, readOnly));

        /// <summary>Struct members (from the type's sub items) and array elements; an alias has those of its base type.</summary>
        private IReadOnlyList<ISymbol> CreateSubSymbols(string name, IDataType type, int size, bool readOnly)
        {
            var list = new List<ISymbol>();
            while (type is AliasType alias)
                type = alias.BaseType;
            if (type == null)
                return list;
            if (type.Category == DataTypeCategory.Struct && _entries.TryGetValue(type.Name, out var entry))
            {
                foreach (var sub in entry.SubItems)
                    list.Add(CreateSymbol(sub.Name, ResolveType(sub.TypeName, sub.DataTypeId), (int)sub.Size, readOnly, sub.Attributes));
            }
            else if (type is ArrayType array)
            {
                var dims = _entries[array.Name].ArrayDims;
                long count = dims.Aggregate(1L, (n, d) => n * d.Elements);
                if (count <= 0)
                    return list;
                int elementSize = (int)(size / count);
                var index = new int[dims.Count];
                for (long k = 0; k < count; k++)
                {
                    long rest = k;
                    for (int d = dims.Count - 1; d >= 0; d--)
                    {
                        index[d] = dims[d].LowerBound + (int)(rest % dims[d].Elements);
                        rest /= dims[d].Elements;
                    }
                    list.Add(CreateSymbol($"{name}[{string.Join(",", index)}]", array.ElementType, elementSize, readOnly, null));
                }
            }
            return list;
        }

        /// <summary>The type of a name: from the uploaded data types, else from the name itself (primitive, STRING(n)).</summary>
        private IDataType ResolveType(string name, AdsDataTypeId id)
        {
            name = name?.Trim() ?? string.Empty;
            if (_types.TryGetValue(name, out var known))
                return known;
            IDataType type;
            if (_entries.TryGetValue(name, out var e))
            {
                string baseName = e.TypeName;
                if (e.SubItems.Count > 0)
                    type = new DataType(e.Name, (int)e.DataTypeId, DataTypeCategory.Struct);
                else if (e.ArrayDims.Count > 0)
                    type = new ArrayType(e.Name, (int)e.DataTypeId, () => ResolveType(baseName, AdsDataTypeId.ADST_VOID));
                else if ((e.Flags & SymbolUpload.TypeFlagEnumInfos) != 0)
                    type = CreateEnum(e.Name, (int)e.DataTypeId, (int)e.Size, () => ResolveType(baseName, e.DataTypeId));
                else if (!string.IsNullOrEmpty(baseName) && !string.Equals(baseName, e.Name, StringComparison.OrdinalIgnoreCase))
                    type = new AliasType(e.Name, (int)e.DataTypeId, () => ResolveType(baseName, e.DataTypeId));
                else
                    type = ByName(e.Name, e.DataTypeId);
            }
            else
            {
                type = ByName(name, id);
            }
            _types[name] = type;
            return type;
        }

        private static IDataType ByName(string name, AdsDataTypeId id)
        {
            var s = s_string.Match(name);
            if (s.Success)
                return new DataType(name, (int)(s.Groups["w"].Length > 0 ? AdsDataTypeId.ADST_WSTRING : AdsDataTypeId.ADST_STRING), DataTypeCategory.String);
            if (s_primitives.TryGetValue(name, out var p))
                return new DataType(name, (int)p.Id, DataTypeCategory.Primitive);
            if (id == AdsDataTypeId.ADST_BIGTYPE)
                return new DataType(name, (int)id, DataTypeCategory.Struct);
            return new DataType(name, (int)id, id == AdsDataTypeId.ADST_VOID ? DataTypeCategory.Unknown : DataTypeCategory.Primitive);
        }

        private static IDataType CreateEnum(string name, int id, int size, Func<IDataType> baseType) => size switch
        {
            1 => new EnumType<byte>(name, id, baseType),
            2 => new EnumType<short>(name, id, baseType),
            8 => new EnumType<long>(name, id, baseType),
            _ => new EnumType<int>(name, id, baseType),
        };
    }

    /// <summary>A symbol of the loaded tree (a variable, a member, an element or a virtual name part).</summary>
    internal sealed class SymbolNode : ISymbol
    {
        public SymbolNode(string instanceName, IDataType type, int size, bool readOnly, IEnumerable<KeyValuePair<string, string>> attributes, Func<IReadOnlyList<ISymbol>> subSymbols)
        {
            InstanceName = instanceName;
            DataType = type;
            Size = size;
            IsReadOnly = readOnly;
            Attributes = new SymbolAttributeCollection(attributes);
            SubSymbols = new SymbolCollection(subSymbols);
        }

        public string InstanceName { get; }
        public IDataType DataType { get; }
        public int Size { get; }
        public bool IsReadOnly { get; }
        public SymbolCollection SubSymbols { get; }
        public SymbolAttributeCollection Attributes { get; }
        public override string ToString() => InstanceName;
    }
}
