// Stand-in for the ADS library's symbol/data type upload codec: the public byte layouts of the
// ADS symbol entry and data type entry, the upload index groups, and value conversion by ADS
// data type id.
using System.Buffers.Binary;
using System.Text;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>One symbol entry as uploaded by the target (0xF00B, 0xF009).</summary>
    internal sealed class SymbolEntry : IAdsSymbol
    {
        public string Name { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public uint IndexGroup { get; set; }
        public uint IndexOffset { get; set; }
        public int Size { get; set; }
        public AdsDataTypeId DataTypeId { get; set; }
        public uint Flags { get; set; }
        public List<KeyValuePair<string, string>> Attributes { get; } = new();
    }

    /// <summary>One data type entry as uploaded by the target (0xF00E); sub items use the same layout.</summary>
    internal sealed class DataTypeEntry
    {
        public string Name { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public uint Size { get; set; }
        public uint Offset { get; set; }
        public AdsDataTypeId DataTypeId { get; set; }
        public uint Flags { get; set; }
        public List<(int LowerBound, uint Elements)> ArrayDims { get; } = new();
        public List<DataTypeEntry> SubItems { get; } = new();
        public List<KeyValuePair<string, string>> Attributes { get; } = new();
        public List<KeyValuePair<string, byte[]>> EnumValues { get; } = new();
    }

    internal static class SymbolUpload
    {
        public const uint SymbolInfoByNameEx = 0xF009;
        public const uint SymbolUploadGroup = 0xF00B;
        public const uint DataTypeUploadGroup = 0xF00E;
        public const uint UploadInfo2 = 0xF00F;

        public const uint SymbolFlagReadOnly = 0x0020;
        public const uint SymbolFlagAttributes = 0x1000;

        public const uint TypeFlagDataType = 0x0001;
        public const uint TypeFlagDataItem = 0x0002;
        public const uint TypeFlagAttributes = 0x1000;
        public const uint TypeFlagEnumInfos = 0x2000;

        /// <summary>Single-byte code page used for names and STRING values (Windows-1252).</summary>
        public static readonly Encoding Encoding = CreateEncoding();

        private static Encoding CreateEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }

        #region reading

        private ref struct Reader
        {
            private readonly ReadOnlySpan<byte> _data;
            public int Pos;

            public Reader(ReadOnlySpan<byte> data) { _data = data; Pos = 0; }

            public int Remaining => _data.Length - Pos;
            public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(_data.Slice(Pos)); Pos += 4; return v; }
            public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(_data.Slice(Pos)); Pos += 4; return v; }
            public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_data.Slice(Pos)); Pos += 2; return v; }
            public byte U8() => _data[Pos++];
            public ReadOnlySpan<byte> Bytes(int n) { var s = _data.Slice(Pos, n); Pos += n; return s; }
            public string Text(int length) { var s = Encoding.GetString(_data.Slice(Pos, length)); Pos += length + 1; return s; }
        }

        /// <summary>Parses consecutive symbol entries (at most <paramref name="count"/>).</summary>
        public static List<SymbolEntry> ParseSymbolEntries(ReadOnlySpan<byte> data, int count)
        {
            var list = new List<SymbolEntry>();
            int pos = 0;
            while (list.Count < count && data.Length - pos >= 30)
            {
                uint entryLength = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(pos));
                if (entryLength < 30 || pos + entryLength > data.Length)
                    break;
                var r = new Reader(data.Slice(pos, (int)entryLength));
                r.U32();
                var e = new SymbolEntry
                {
                    IndexGroup = r.U32(),
                    IndexOffset = r.U32(),
                    Size = (int)r.U32(),
                    DataTypeId = (AdsDataTypeId)r.U32(),
                    Flags = r.U32(),
                };
                ushort nameLen = r.U16(), typeLen = r.U16(), commentLen = r.U16();
                e.Name = r.Text(nameLen);
                e.TypeName = r.Text(typeLen);
                e.Comment = r.Text(commentLen);
                // In the ADS symbol entry layout, a 16-byte type GUID sits between the comment and
                // the attributes when its flag is set. This stub does not skip it and reads the
                // attribute block straight after the comment.
                if ((e.Flags & SymbolFlagAttributes) != 0 && r.Remaining >= 2)
                    ReadAttributes(ref r, e.Attributes);
                list.Add(e);
                pos += (int)entryLength;
            }
            return list;
        }

        private static void ReadAttributes(ref Reader r, List<KeyValuePair<string, string>> target)
        {
            ushort count = r.U16();
            for (int i = 0; i < count && r.Remaining >= 2; i++)
            {
                byte nameLen = r.U8(), valueLen = r.U8();
                string name = r.Text(nameLen);
                string value = r.Text(valueLen);
                target.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        /// <summary>Parses consecutive data type entries (at most <paramref name="count"/>).</summary>
        public static List<DataTypeEntry> ParseDataTypeEntries(ReadOnlySpan<byte> data, int count)
        {
            var list = new List<DataTypeEntry>();
            int pos = 0;
            while (list.Count < count && data.Length - pos >= 42)
            {
                uint entryLength = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(pos));
                if (entryLength < 42 || pos + entryLength > data.Length)
                    break;
                list.Add(ParseDataTypeEntry(data.Slice(pos, (int)entryLength)));
                pos += (int)entryLength;
            }
            return list;
        }

        private static DataTypeEntry ParseDataTypeEntry(ReadOnlySpan<byte> entry)
        {
            var r = new Reader(entry);
            r.U32();            // entry length
            r.U32();            // version
            r.U32();            // hash value
            r.U32();            // type hash value
            var e = new DataTypeEntry { Size = r.U32(), Offset = r.U32(), DataTypeId = (AdsDataTypeId)r.U32(), Flags = r.U32() };
            ushort nameLen = r.U16(), typeLen = r.U16(), commentLen = r.U16(), arrayDim = r.U16(), subItems = r.U16();
            e.Name = r.Text(nameLen);
            e.TypeName = r.Text(typeLen);
            e.Comment = r.Text(commentLen);
            for (int i = 0; i < arrayDim; i++)
                e.ArrayDims.Add((r.I32(), r.U32()));
            for (int i = 0; i < subItems && r.Remaining >= 4; i++)
            {
                uint subLength = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(r.Pos));
                if (subLength < 42 || subLength > r.Remaining)
                    break;
                e.SubItems.Add(ParseDataTypeEntry(r.Bytes((int)subLength)));
            }
            // In the ADS data type entry layout, a type GUID, a copy mask and method infos can sit
            // between the sub items and the attributes when their flags are set. This stub skips
            // none of them and reads the attribute block straight after the sub items.
            if ((e.Flags & TypeFlagAttributes) != 0 && r.Remaining >= 2)
                ReadAttributes(ref r, e.Attributes);
            return e;   // the enum values after the attributes are not used (the flag marks an enum)
        }

        #endregion

        #region writing (used by the runtime stand-in)

        public static byte[] WriteSymbolEntry(SymbolEntry e)
        {
            var w = new Internal.PayloadWriter();
            uint flags = e.Flags | (e.Attributes.Count > 0 ? SymbolFlagAttributes : 0);
            byte[] name = Encoding.GetBytes(e.Name), type = Encoding.GetBytes(e.TypeName), comment = Encoding.GetBytes(e.Comment);
            w.U32(e.IndexGroup).U32(e.IndexOffset).U32((uint)e.Size).U32((uint)e.DataTypeId).U32(flags)
             .U16((ushort)name.Length).U16((ushort)type.Length).U16((ushort)comment.Length)
             .Bytes(name).U8(0).Bytes(type).U8(0).Bytes(comment).U8(0);
            if (e.Attributes.Count > 0)
                WriteAttributes(w, e.Attributes);
            return WithLength(w);
        }

        public static byte[] WriteDataTypeEntry(DataTypeEntry e)
        {
            var w = new Internal.PayloadWriter();
            uint flags = e.Flags | (e.Attributes.Count > 0 ? TypeFlagAttributes : 0) | (e.EnumValues.Count > 0 ? TypeFlagEnumInfos : 0);
            byte[] name = Encoding.GetBytes(e.Name), type = Encoding.GetBytes(e.TypeName), comment = Encoding.GetBytes(e.Comment);
            w.U32(1).U32(0).U32(0).U32(e.Size).U32(e.Offset).U32((uint)e.DataTypeId).U32(flags)
             .U16((ushort)name.Length).U16((ushort)type.Length).U16((ushort)comment.Length)
             .U16((ushort)e.ArrayDims.Count).U16((ushort)e.SubItems.Count)
             .Bytes(name).U8(0).Bytes(type).U8(0).Bytes(comment).U8(0);
            foreach (var (lower, elements) in e.ArrayDims)
                w.U32((uint)lower).U32(elements);
            foreach (var sub in e.SubItems)
                w.Bytes(WriteDataTypeEntry(sub));
            if (e.Attributes.Count > 0)
                WriteAttributes(w, e.Attributes);
            if (e.EnumValues.Count > 0)
            {
                w.U16((ushort)e.EnumValues.Count);
                foreach (var kv in e.EnumValues)
                {
                    byte[] n = Encoding.GetBytes(kv.Key);
                    w.U8((byte)n.Length).Bytes(n).U8(0).Bytes(kv.Value);
                }
            }
            return WithLength(w);
        }

        private static void WriteAttributes(Internal.PayloadWriter w, List<KeyValuePair<string, string>> attributes)
        {
            w.U16((ushort)attributes.Count);
            foreach (var kv in attributes)
            {
                byte[] n = Encoding.GetBytes(kv.Key), v = Encoding.GetBytes(kv.Value);
                w.U8((byte)n.Length).U8((byte)v.Length).Bytes(n).U8(0).Bytes(v).U8(0);
            }
        }

        private static byte[] WithLength(Internal.PayloadWriter body)
        {
            byte[] b = body.ToArray();
            int length = (4 + b.Length + 3) & ~3;   // entries are padded to 4 bytes
            var entry = new byte[length];
            BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)length);
            b.CopyTo(entry, 4);
            return entry;
        }

        #endregion

        /// <summary>Converts raw bytes of a value to a .NET value by ADS data type id; other types stay bytes.</summary>
        public static object ConvertValue(AdsDataTypeId id, ReadOnlySpan<byte> data)
        {
            try
            {
                return ConvertChecked(id, data);
            }
            catch (ArgumentOutOfRangeException)
            {
                return data.ToArray();   // fewer bytes than the type has
            }
            catch (IndexOutOfRangeException)
            {
                return data.ToArray();
            }
        }

        private static object ConvertChecked(AdsDataTypeId id, ReadOnlySpan<byte> data)
        {
            switch (id)
            {
                case AdsDataTypeId.ADST_BIT: return data.Length >= 1 && data[0] != 0;
                case AdsDataTypeId.ADST_INT8: return (sbyte)data[0];
                case AdsDataTypeId.ADST_UINT8: return data[0];
                case AdsDataTypeId.ADST_INT16: return BinaryPrimitives.ReadInt16LittleEndian(data);
                case AdsDataTypeId.ADST_UINT16: return BinaryPrimitives.ReadUInt16LittleEndian(data);
                case AdsDataTypeId.ADST_INT32: return BinaryPrimitives.ReadInt32LittleEndian(data);
                case AdsDataTypeId.ADST_UINT32: return BinaryPrimitives.ReadUInt32LittleEndian(data);
                case AdsDataTypeId.ADST_INT64: return BinaryPrimitives.ReadInt64LittleEndian(data);
                case AdsDataTypeId.ADST_UINT64: return BinaryPrimitives.ReadUInt64LittleEndian(data);
                case AdsDataTypeId.ADST_REAL32: return BinaryPrimitives.ReadSingleLittleEndian(data);
                case AdsDataTypeId.ADST_REAL64: return BinaryPrimitives.ReadDoubleLittleEndian(data);
                case AdsDataTypeId.ADST_STRING:
                    {
                        int zero = data.IndexOf((byte)0);
                        return Encoding.GetString(zero >= 0 ? data.Slice(0, zero) : data);
                    }
                case AdsDataTypeId.ADST_WSTRING:
                    {
                        int chars = data.Length / 2;
                        for (int i = 0; i < chars; i++)
                            if (data[2 * i] == 0 && data[2 * i + 1] == 0) { chars = i; break; }
                        return System.Text.Encoding.Unicode.GetString(data.Slice(0, chars * 2));
                    }
                default:
                    return data.ToArray();
            }
        }
    }
}
