// Stand-in for the controller maker's IoT payload/stream library (symbol descriptions and
// binary sample streams), which cannot be had. Only the members the plug-ins call are here.
//
// Byte layout (all integers little-endian, all texts UTF-8 without terminator):
//
// Symbol description (TcIoTStream_Symbols): symbol records one after another up to the end of
// the buffer; the first one is the root (a structure or an ARRAY of structures). One record:
//     UInt16  name length, name bytes           -> ShortName (e.g. "fValue")
//     UInt16  type length, type bytes           -> DataType  (e.g. "LREAL", "STRING(80)",
//                                                   "ARRAY [0..9] OF ST_Data", "ST_Data")
//     UInt32  offset of the value inside a sample image (absolute, the root has 0)
//     UInt32  size of the value in bytes (a STRING(80) has 81)
//     UInt16  attribute count, then per attribute:
//             UInt16 name length, name bytes, UInt16 value length, value bytes
//     UInt16  sub-symbol count, then that many records (struct members or array elements,
//             each with its own absolute offset)
//
// Sample stream (TcIoTBinaryStream): samples one after another up to the end of the buffer:
//     Int64   timestamp, FILETIME (100 ns since 1601-01-01 UTC)
//     UInt32  length of the sample image in bytes
//     bytes   sample image: the memory image of the root symbol
//
// TcIoTStreamSample.GetValue<T>(symbol) reads symbol.Size bytes at symbol.Offset of the sample
// image, decodes them by the symbol's elementary type and converts the value to T:
//     BOOL 1 byte (non-zero = true); SINT/USINT/BYTE 1; INT/UINT/WORD 2; DINT/UDINT/DWORD 4;
//     LINT/ULINT/LWORD 8; REAL 4 (IEEE single); LREAL 8 (IEEE double);
//     STRING(n)/T_MAXSTRING: the whole fixed buffer as text (the NUL and what follows stay in);
//     WSTRING(n): the whole buffer as UTF-16LE.
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication.PayLoad
{
    public class TcIoTSymbolAttribute
    {
        public TcIoTSymbolAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class TcIoTSymbolCollection : ReadOnlyCollection<TcIoTSymbol>
    {
        public TcIoTSymbolCollection(IList<TcIoTSymbol> symbols) : base(symbols) { }
    }

    public class TcIoTSymbol
    {
        public TcIoTSymbol(string shortName, string dataType, int offset, int size, IList<TcIoTSymbolAttribute> attributes, IList<TcIoTSymbol> subSymbols)
        {
            ShortName = shortName;
            DataType = dataType;
            Offset = offset;
            Size = size;
            Attributes = new ReadOnlyCollection<TcIoTSymbolAttribute>(attributes);
            SubSymbols = new TcIoTSymbolCollection(subSymbols);
        }

        public string ShortName { get; }
        public string DataType { get; }
        public int Offset { get; }
        public int Size { get; }
        public IReadOnlyList<TcIoTSymbolAttribute> Attributes { get; }
        public TcIoTSymbolCollection SubSymbols { get; }
        public bool HasSubSymbols => SubSymbols.Count > 0;
    }
}

namespace TwinCAT.IoT.Communication.Stream
{
    public class TcIoTStream_Symbols : IDisposable
    {
        private int _pos;

        public TcIoTStream_Symbols(byte[] symbolDescription)
        {
            var symbols = new List<TcIoTSymbol>();
            while (_pos < symbolDescription.Length)
                symbols.Add(ReadSymbol(symbolDescription));
            Symbols = new TcIoTSymbolCollection(symbols);
        }

        /// <summary>
        /// The description carries every symbol's offset and size, so no base types have to be
        /// resolved from the type file; the path is accepted and not read.
        /// </summary>
        public TcIoTStream_Symbols(byte[] symbolDescription, string tmcFilePath) : this(symbolDescription) { }

        public TcIoTSymbolCollection Symbols { get; private set; }

        public void Dispose()
        {
            Symbols = new TcIoTSymbolCollection(new List<TcIoTSymbol>());
        }

        private TcIoTSymbol ReadSymbol(byte[] b)
        {
            string name = ReadText(b);
            string type = ReadText(b);
            int offset = checked((int)ReadUInt32(b));
            int size = checked((int)ReadUInt32(b));
            var attributes = new List<TcIoTSymbolAttribute>();
            for (int n = ReadUInt16(b); n > 0; n--)
                attributes.Add(new TcIoTSymbolAttribute(ReadText(b), ReadText(b)));
            var subSymbols = new List<TcIoTSymbol>();
            for (int n = ReadUInt16(b); n > 0; n--)
                subSymbols.Add(ReadSymbol(b));
            return new TcIoTSymbol(name, type, offset, size, attributes, subSymbols);
        }

        private ushort ReadUInt16(byte[] b)
        {
            ushort v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(_pos, 2));
            _pos += 2;
            return v;
        }

        private uint ReadUInt32(byte[] b)
        {
            uint v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(_pos, 4));
            _pos += 4;
            return v;
        }

        private string ReadText(byte[] b)
        {
            int len = ReadUInt16(b);
            string s = Encoding.UTF8.GetString(b, _pos, len);
            _pos += len;
            return s;
        }
    }

    public class TcIoTBinaryStream
    {
        private readonly byte[] _data;

        public TcIoTBinaryStream(byte[] data, bool makeCopy)
        {
            _data = makeCopy ? (byte[])data.Clone() : data;
        }

        public IEnumerable<TcIoTStreamSample> StreamSamples
        {
            get
            {
                int pos = 0;
                while (pos < _data.Length)
                {
                    long timestamp = BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(pos, 8));
                    int length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(pos + 8, 4)));
                    pos += 12;
                    var image = new ReadOnlyMemory<byte>(_data, pos, length);
                    pos += length;
                    yield return new TcIoTStreamSample(timestamp, image);
                }
            }
        }
    }

    public class TcIoTStreamSample
    {
        private readonly ReadOnlyMemory<byte> _image;

        public TcIoTStreamSample(long timestamp, ReadOnlyMemory<byte> image)
        {
            Timestamp = timestamp;
            _image = image;
        }

        /// <summary>FILETIME (UTC) of the sample.</summary>
        public long Timestamp { get; }

        public T GetValue<T>(TcIoTSymbol symbol)
        {
            ReadOnlySpan<byte> v = _image.Span.Slice(symbol.Offset, symbol.Size);
            string type = symbol.DataType.ToUpperInvariant();
            object value;
            if (type.StartsWith("WSTRING"))
                value = Encoding.Unicode.GetString(v);
            else if (type.StartsWith("STRING") || type.EndsWith("T_MAXSTRING"))
                value = Encoding.UTF8.GetString(v);
            else
            {
                switch (type)
                {
                    case "BOOL": value = v[0] != 0; break;
                    case "SINT": value = (sbyte)v[0]; break;
                    case "USINT":
                    case "BYTE": value = v[0]; break;
                    case "INT": value = BinaryPrimitives.ReadInt16LittleEndian(v); break;
                    case "UINT":
                    case "WORD": value = BinaryPrimitives.ReadUInt16LittleEndian(v); break;
                    case "DINT": value = BinaryPrimitives.ReadInt32LittleEndian(v); break;
                    case "UDINT":
                    case "DWORD": value = BinaryPrimitives.ReadUInt32LittleEndian(v); break;
                    case "LINT": value = BinaryPrimitives.ReadInt64LittleEndian(v); break;
                    case "ULINT":
                    case "LWORD": value = BinaryPrimitives.ReadUInt64LittleEndian(v); break;
                    case "REAL": value = BinaryPrimitives.ReadSingleLittleEndian(v); break;
                    case "LREAL": value = BinaryPrimitives.ReadDoubleLittleEndian(v); break;
                    default: throw new NotSupportedException("Data type " + symbol.DataType + " cannot be read as a value");
                }
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
