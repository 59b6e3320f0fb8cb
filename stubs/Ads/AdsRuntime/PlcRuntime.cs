// Stand-in for a controller (PLC) on AMS port 851: read/write of its memory by index
// group/offset, symbol info by name (0xF009), and the symbol and data type upload
// (0xF00F, 0xF00B, 0xF00E) in the public ADS layouts.
using TwinCAT.Ads;
using TwinCAT.Ads.Internal;
using TwinCAT.Ads.TypeSystem;

namespace AdsRuntime
{
    /// <summary>
    /// Builds the symbol upload and data type upload blobs once, in the constructor, from the
    /// loaded model. Handle dispatches Read, Write and ReadWrite requests. Read serves the upload
    /// info and the two blobs from fixed groups, and otherwise serves the model's memory areas, as
    /// Write does. A single lock serializes every memory copy.
    /// </summary>
    internal sealed class PlcRuntime
    {
        private readonly PlcModel _model;
        private readonly object _memoryLock = new object();
        private readonly byte[] _symbolUpload;
        private readonly byte[] _typeUpload;
        private readonly int _typeCount;

        public PlcRuntime(PlcModel model)
        {
            _model = model;
            var symbols = new List<byte>();
            foreach (var s in model.Symbols)
                symbols.AddRange(SymbolUpload.WriteSymbolEntry(ToEntry(s)));
            _symbolUpload = symbols.ToArray();

            // every type used by a symbol or a member, once, by name
            var types = new Dictionary<string, PlcType>(StringComparer.OrdinalIgnoreCase);
            void Add(PlcType t)
            {
                if (t == null || types.ContainsKey(t.Name))
                    return;
                types[t.Name] = t;
                Add(t.Element);
                Add(t.Base);
                foreach (var m in t.Members)
                    Add(m.Type);
            }
            foreach (var s in model.Symbols)
                Add(s.Type);
            var typeBytes = new List<byte>();
            foreach (var t in types.Values)
                typeBytes.AddRange(SymbolUpload.WriteDataTypeEntry(ToEntry(t, t.Name, 0, SymbolUpload.TypeFlagDataType, null)));
            _typeUpload = typeBytes.ToArray();
            _typeCount = types.Count;
        }

        private static SymbolEntry ToEntry(PlcSymbol s)
        {
            var e = new SymbolEntry
            {
                Name = s.Name,
                TypeName = s.Type.Name,
                IndexGroup = s.IndexGroup,
                IndexOffset = s.IndexOffset,
                Size = s.Type.Size,
                DataTypeId = s.Type.Id,
            };
            e.Attributes.AddRange(s.Attributes);
            return e;
        }

        private static DataTypeEntry ToEntry(PlcType t, string name, int offset, uint flags, List<KeyValuePair<string, string>> attributes)
        {
            var e = new DataTypeEntry
            {
                Name = name,
                TypeName = flags == SymbolUpload.TypeFlagDataItem ? t.Name : t.Kind switch
                {
                    PlcKind.Array => t.Element.Name,
                    PlcKind.Alias or PlcKind.Enum => t.Base.Name,
                    _ => string.Empty,
                },
                Size = (uint)t.Size,
                Offset = (uint)offset,
                DataTypeId = t.Id,
                Flags = flags,
            };
            if (attributes != null)
                e.Attributes.AddRange(attributes);
            if (flags == SymbolUpload.TypeFlagDataItem)
                return e;
            foreach (var (lower, count) in t.Dims)
                e.ArrayDims.Add((lower, (uint)count));
            foreach (var m in t.Members)
                e.SubItems.Add(ToEntry(m.Type, m.Name, m.Offset, SymbolUpload.TypeFlagDataItem, m.Attributes));
            foreach (var kv in t.EnumValues)
            {
                var value = new byte[t.Size];
                for (int i = 0; i < value.Length; i++)
                    value[i] = (byte)(kv.Value >> (8 * i));
                e.EnumValues.Add(new KeyValuePair<string, byte[]>(kv.Key, value));
            }
            return e;
        }

        public byte[] Handle(AmsFrame request)
        {
            var d = request.Data;
            switch (request.CommandId)
            {
                case AdsCommand.Read when d.Length >= 12:
                    return Read(BitConverter.ToUInt32(d, 0), BitConverter.ToUInt32(d, 4), BitConverter.ToInt32(d, 8));
                case AdsCommand.Write when d.Length >= 12:
                    return Write(BitConverter.ToUInt32(d, 0), BitConverter.ToUInt32(d, 4), d.AsSpan(12, Math.Min(BitConverter.ToInt32(d, 8), d.Length - 12)));
                case AdsCommand.ReadWrite when d.Length >= 16:
                    {
                        uint group = BitConverter.ToUInt32(d, 0);
                        int readLength = BitConverter.ToInt32(d, 8);
                        var write = d.AsSpan(16, Math.Min(BitConverter.ToInt32(d, 12), d.Length - 16));
                        // This stub answers ReadWrite only for symbol info by name. A real TwinCAT
                        // PLC also serves symbol handles and sum commands through ReadWrite.
                        if (group != SymbolUpload.SymbolInfoByNameEx)
                            return Ads.Error(request.CommandId, (uint)AdsErrorCode.DeviceServiceNotSupported);
                        int zero = write.IndexOf((byte)0);
                        string name = SymbolUpload.Encoding.GetString(zero >= 0 ? write.Slice(0, zero) : write);
                        var symbol = _model.Resolve(name);
                        if (symbol == null)
                            return Ads.Error(request.CommandId, (uint)AdsErrorCode.DeviceSymbolNotFound);
                        return Ads.ReadData(SymbolUpload.WriteSymbolEntry(ToEntry(symbol)), readLength);
                    }
                // Read state, device info, notifications and every other command return
                // DeviceServiceNotSupported here, whereas a real TwinCAT PLC serves them.
                default:
                    return Ads.Error(request.CommandId, (uint)AdsErrorCode.DeviceServiceNotSupported);
            }
        }

        private byte[] Read(uint group, uint offset, int length)
        {
            switch (group)
            {
                case SymbolUpload.UploadInfo2:
                    var info = new PayloadWriter().U32((uint)_model.Symbols.Count).U32((uint)_symbolUpload.Length)
                        .U32((uint)_typeCount).U32((uint)_typeUpload.Length).U32(0).U32(0).ToArray();
                    return Ads.ReadData(info, length);
                case SymbolUpload.SymbolUploadGroup:
                    return Ads.ReadData(_symbolUpload, length);
                case SymbolUpload.DataTypeUploadGroup:
                    return Ads.ReadData(_typeUpload, length);
            }
            if (!_model.Memory.TryGetValue(group, out var area))
                return Ads.Error(AdsCommand.Read, (uint)AdsErrorCode.DeviceInvalidGroup);
            if (offset >= area.Length)
                return Ads.Error(AdsCommand.Read, (uint)AdsErrorCode.DeviceInvalidOffset);
            if (length < 0 || offset + (long)length > area.Length)
                return Ads.Error(AdsCommand.Read, (uint)AdsErrorCode.DeviceInvalidSize);
            lock (_memoryLock)
                return Ads.ReadData(area.AsSpan((int)offset, length), length);
        }

        private byte[] Write(uint group, uint offset, ReadOnlySpan<byte> data)
        {
            if (!_model.Memory.TryGetValue(group, out var area))
                return Ads.Error(AdsCommand.Write, (uint)AdsErrorCode.DeviceInvalidGroup);
            if (offset >= area.Length)
                return Ads.Error(AdsCommand.Write, (uint)AdsErrorCode.DeviceInvalidOffset);
            if (offset + (long)data.Length > area.Length)
                return Ads.Error(AdsCommand.Write, (uint)AdsErrorCode.DeviceInvalidSize);
            lock (_memoryLock)
                data.CopyTo(area.AsSpan((int)offset));
            return Ads.Ok();
        }
    }
}
