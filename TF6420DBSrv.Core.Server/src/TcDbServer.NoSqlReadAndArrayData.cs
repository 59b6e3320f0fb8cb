/*
 * Serves the PLC client's NoSQL read requests over ADS and decodes PLC structure buffers into row
 * lists. NoSqlReadData picks an operation from the request offset. Offset 0 reads values through
 * DataAdapter. Offset 1 stores a schema blob in DBSchemaDataValueList and returns a 16-byte header
 * that holds the blob's id, and offset 2 streams a stored blob back block by block, removing it
 * after its last block. Offsets 3 to 5 return validation info, the remaining schema and issue
 * data. plcWriteStrc_Prepare matches column names to schema items and hands them to
 * ParseAlignedArrayData, which uses CheckArrayCount to size one aligned element and then decodes
 * every element field by field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using TwinCAT.Ads.Abstractions;
using TwinCAT.PlcOpen;
using TwinCAT.TypeSystem;
using TwinCAT.ValueAccess;
using TwinCAT.Ads.TypeSystem;

using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.DatabaseTypes;
using static TF6420DBSrv.DBFunctions;
using TF6420DBSrv.Errors;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Data;
using TF6420DBSrv.DBTypeDefinition;
using System.ComponentModel;

namespace TF6420DBSrv.Core.Server
{
    public partial class TcDbServer : AdsServer, IDisposable
    {
        /// <summary>
        /// Gestisce le richieste di lettura NoSQL provenienti dal client PLC
        /// </summary>
        /// <param name="cbInfo"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<AdsReqResponse> NoSqlReadData(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            // The response is sized to the client's read length, and AdsRetData gets the same
            // length. Every case writes into this zero-filled buffer, so any byte a case does not
            // set reaches the client as zero.
            AdsStatusReqResponse adsStatusReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                byte[] AdsRetData = new byte[adsStatusReqResponse.ReturnData.Length];
                // set bytealign for client
                DataAdapter.ByteAlignment = 8;
                // These are declared outside the switch so the finally blocks can still see them
                // after an exception. Both flags start false, so a request that fails before its
                // flags are read deletes nothing.
                uint uiTableUniqueId = 0;
                bool DeleteStoredData = false;     // interne caching delete data
                bool DeleteStoredSchema = false;   // block in db cached schema 

                try
                {
                    // The ADS index offset selects the operation. Any value other than 0 to 5
                    // throws InvalidADSInfoReadWrite, which the outer catch turns into an error
                    // response.
                    switch (cbInfo.ADSInfo.iOffset)
                    {
                        case 0:

                            try { 

                            // The request must be at least 276 bytes. The fields are read in a
                            // fixed order: table id, operation type, error-ignore value, a
                            // reserved word, a 24-byte AmsNetId string, a 256-byte symbol name,
                            // port, byte alignment, and the data and schema delete flags.
                            if (cbInfo.ADSInfo.writeLength >= 276)
                            {
                                BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data);
                                uiTableUniqueId = reader.ReadUInt32();
                                // get operation type
                                uint operationType = reader.ReadUInt32();
                                uint errorIngore = reader.ReadUInt32();
                                // read reserved uint
                                reader.ReadUInt32();
                                // read address of symbolic pointer AmsNetId
                                string sPlcAmsId = reader.ReadString(24);
                                // read name of symbolic pointer AmsNetId
                                string sSymbolName = reader.ReadString(256);
                                // read port of symbolic pointer METHOD_DEF.SYMBOLPORT
                                ushort port = reader.ReadUInt16();
                                // read byte align 
                                byte byteAlign = reader.ReadByte();
                                DeleteStoredData = reader.ReadBoolean();
                                DeleteStoredSchema = reader.ReadBoolean();
                                List<ST_SchemaValue> stSchemaList = null;
                                // A schema is loaded from the PLC only when the symbol name, the
                                // port and the AmsNetId are all given. Otherwise a null list is
                                // passed on and DataAdapter works without a PLC schema.
                                if (!string.IsNullOrEmpty(sSymbolName) && port != 0 && !string.IsNullOrEmpty(sPlcAmsId))
                                {
                                    stSchemaList = ReadSchemaFromPlc(new AmsNetId(sPlcAmsId), sSymbolName, port);
                                }
                                // ReadValues writes its result into AdsRetData by ref. It is
                                // bounded by the client's read length and by the configured
                                // maximum string and byte array lengths, and it is also given the
                                // DBNULL setting and the client's byte alignment.
                                DataAdapter.ReadValues(uiTableUniqueId, operationType, errorIngore, cbInfo.ADSInfo.readLength, ConfigurationData.DBSrvSettings.MaxStringLength, ConfigurationData.DBSrvSettings.MaxByteArrayLength, ConfigurationData.DBSrvSettings.DBNULLAllowed, DeleteStoredSchema, stSchemaList, byteAlign, ref AdsRetData);
                                adsStatusReqResponse.SetReturnData(AdsRetData);
                            }
                            else
                            {
                                // A request shorter than the required layout is reported as an
                                // ADSWriteCode error instead of being read past its end.
                                throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)InternalError.ADSWriteCode));
                            }
}
finally { 
                            // Cached data for the table is deleted once its delete flag has been
                            // read as true, whether the read succeeded or not. Errors from the
                            // delete are swallowed so they cannot replace the read's own result or
                            // exception.
                            try {
                                if (DeleteStoredData) DataAdapter.DeleteValues(uiTableUniqueId);
                            }
                            catch { }
}
break;
                            
                        case 1:
                            
                            // The request layout is skip count, top count, table id, a flag that
                            // chooses between the PLC schema and the cached schema, a 24-byte
                            // AmsNetId, a 256-byte symbol name and the ADS port.
                            if (cbInfo.ADSInfo.writeLength >= 4)
                            {
                                BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data);
                                Int32 skipRecords = reader.ReadInt32();
                                Int32 topRecords = reader.ReadInt32();
                                uiTableUniqueId = reader.ReadUInt32();
                                bool bReadSchemaFromPlc = reader.ReadBoolean();
                                string sAmsNetId = reader.ReadString(24);
                                string sSymbolName = reader.ReadString(256);
                                ushort nADSPort = reader.ReadUInt16();
                                // Table id 0 is rejected with SchemaTableIDNotFound before any
                                // schema lookup or PLC connection is made.
                                if (uiTableUniqueId == 0)
                                {
                                    throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDBSrv_ADSDev, true, (ushort)InternalError.SchemaTableIDNotFound));
                                }
                                List<ST_SchemaValue> valueTable;
                                if (bReadSchemaFromPlc)
                                {
                                    valueTable = ReadSchemaFromPlc(new AmsNetId(sAmsNetId), sSymbolName, nADSPort);
                                }
                                else
                                {
                                    valueTable = DataAdapter.GetSchemaInfo(uiTableUniqueId);
                                    // When no schema is cached for this id, it falls back to
                                    // stored data info. A Relational entry already holds a
                                    // schema; a MongoBson entry is analysed as a document, taking
                                    // skip/top records into account. Any other type leaves
                                    // valueTable null and the reply zeroed.
                                    if (valueTable == null)
                                    {
                                        var info = DataAdapter.GetDBDataInfo(uiTableUniqueId);
                                        if (info != null)
                                        {
                                            switch (info.DataInfoType)
                                            {
                                                case E_DataInfoType.Relational:
                                                    valueTable = info.Schema;
                                                    break;
                                                case E_DataInfoType.MongoBson:
                                                    // The analyzer is created by class name from the
                                                    // loaded MongoDb type assembly. It then gets the
                                                    // JSON writer settings and the configured maximum
                                                    // byte array and string lengths, so the schema it
                                                    // derives follows the same limits as the rest of the
                                                    // server.
                                                    IBsonAnalyzer analyzer = _dbTypeAssemblies.FirstOrDefault(d => d.DBType.DBTypeID == (int)E_DatabaseType.MongoDb).CreateClassInstance<IBsonAnalyzer>("DBBsonAnalyzer");
                                                    analyzer.JsonWriterSettings = _configurationFile.ApplicationSettings.JsonWriterSettings;
                                                    analyzer.MaxByteArrayLength = _configurationFile.Config.DBSrvSettings.MaxByteArrayLength;
                                                    analyzer.MaxStringLength = _configurationFile.Config.DBSrvSettings.MaxStringLength;
                                                    // Only the first value of the first stored row is
                                                    // analysed as the document, with the client's skip
                                                    // and top counts limiting which records count.
                                                    var schema = analyzer.AnalyzeDataSchema(info.Data[0][0], skipRecords, topRecords);
                                                    valueTable = new List<ST_SchemaValue>();
                                                    foreach (var item in schema)
                                                    {
                                                        valueTable.Add(new ST_SchemaValue(item));
                                                    }
                                                    break;
                                            }

                                        }
                                    }
                                }

                                if (valueTable != null)
                                {
                                    // The size starts at 4 to hold the leading item count, then
                                    // adds each item's NoSQL schema size. For example, two items
                                    // of 100 bytes each give 4 + 200 = 204 bytes.
                                    int schemaSize = 4;
                                    byte[] SchemaBytes;
                                    UInt32 uiDataSchemaUniqueId;
                                    int EndianFlag = 0;   // low endian client
                                    foreach (var item in valueTable)
                                    {
                                        schemaSize += item.NoSQLSchemaSize(true);
                                    }
                                    SchemaBytes = new byte[schemaSize];
                                    using (MemoryStream schemaStream = new MemoryStream(schemaSize))
                                    {
                                        // The blob layout is a 4-byte item count followed by each
                                        // item's schema bytes in table order.
                                        schemaStream.Write(BitConverter.GetBytes(valueTable.Count), 0, 4);

                                        foreach (ST_SchemaValue item in valueTable)
                                        {
                                            schemaStream.Write(item.GetNoSQLSchemaBytes(), 0, item.NoSQLSchemaSize(true));
                                        }
                                        // The stream's capacity was preset to schemaSize, so its
                                        // buffer is exactly as long as SchemaBytes as long as each
                                        // item writes exactly NoSQLSchemaSize(true) bytes.
                                        schemaStream.GetBuffer().CopyTo(SchemaBytes, 0);
                                    }
                                    // The blob is kept in DBSchemaDataValueList, and the returned
                                    // id is what the client later sends with offset 2 to fetch it
                                    // block by block.
                                    uiDataSchemaUniqueId = DBSchemaDataValueList.Add(SchemaBytes);

                                    // The 16-byte reply header holds four little-endian int
                                    // values: endian flag 0, item count, total blob size and blob
                                    // id. For example, three items of 40 bytes give count 3 and
                                    // size 124.
                                    using (MemoryStream stream = new MemoryStream())
                                    {
                                        // set low endian as default
                                        stream.Write((BitConverter.GetBytes(EndianFlag)), 0, 4);

                                        stream.Write(BitConverter.GetBytes(valueTable.Count), 0, 4);
                                        stream.Write(BitConverter.GetBytes(schemaSize), 0, 4);
                                        stream.Write(BitConverter.GetBytes(uiDataSchemaUniqueId), 0, 4);

                                        // Only the 16 header bytes are copied. The rest of the
                                        // reply stays zero, and if no schema was found the whole
                                        // reply is zero.
                                        Array.Copy(stream.GetBuffer(), AdsRetData, 16);
                                    }

                                }
                            }
                            adsStatusReqResponse.SetReturnData(AdsRetData);
                            break;
                        case 2:
                            // The request holds the blob id from offset 1 or offset 3 and a block
                            // number that starts at 1.
                            if (cbInfo.ADSInfo.writeLength >= 8)
                            {
                                BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data);
                                uint uiDataUniqueId = reader.ReadUInt32();
                                int datapos = reader.ReadInt32();

                                // Byte 0 of the reply holds the last-block flag, and the payload
                                // of each block is the read length minus 11. For example, a read
                                // length of 1011 gives 1000-byte blocks.
                                int uiDataSize = (int)cbInfo.ADSInfo.readLength - 11;
                                bool bLastBlock = false;

                                byte[] Data = DBSchemaDataValueList.GetValue(uiDataUniqueId);
                                // The offset is computed in long so that a large block number
                                // cannot overflow. For example, block 3 with 1000-byte blocks
                                // starts at byte 2000.
                                long blockOffset = ((long)datapos - 1) * uiDataSize;
                                // An unknown or already removed id, a payload size that is not
                                // positive, a block number below 1 or an offset past the end of
                                // the blob all fail with InvalidADSInfoReadWrite.
                                if (Data == null || uiDataSize <= 0 || datapos < 1 || blockOffset > Data.Length)
                                {
                                    throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDBSrv_ADSDev, true, (ushort)InternalError.InvalidADSInfoReadWrite));
                                }
                                // A block is the last one when fewer bytes remain than a full
                                // block holds. With a 2500-byte blob and 1000-byte blocks, block 3
                                // has 500 bytes left and is last. With a 2000-byte blob, block 2
                                // is full and not last, and block 3 starts at 2000, carries 0
                                // bytes and is marked last.
                                int restLength = Data.Length - (int)blockOffset;
                                if (restLength < uiDataSize)
                                {
                                    bLastBlock = true;
                                }

                                // The payload is placed after the flag byte, at reply index 1.
                                Array.ConstrainedCopy(Data, (int)blockOffset, AdsRetData, 1, bLastBlock ? restLength : uiDataSize);
                                if (bLastBlock == true)
                                {
                                    // The blob is removed after its last block is served, so any
                                    // further request for the same id fails the check above.
                                    DBSchemaDataValueList.Remove(uiDataUniqueId);
                                }
                                // store lastblock flag into first bit of the packet
                                AdsRetData[0] = BitConverter.GetBytes(bLastBlock)[0];
                            }
                            adsStatusReqResponse.SetReturnData(AdsRetData);
                            break;

                        case 3: // read validation info
                            try
                            {
                                // The request holds the table id and a flag that deletes the
                                // validation info once this call ends.
                                if (cbInfo.ADSInfo.writeLength >= 5)
                                {
                                    BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data);
                                    uiTableUniqueId = reader.ReadUInt32();
                                    DeleteStoredData = reader.ReadBoolean();
                                    if (uiTableUniqueId != 0)
                                    {
                                        int issueType = 0;
                                        byte[] valueArray = null;
                                        // The validation schema bytes are stored like a schema
                                        // blob. The reply header carries the issue type, the byte
                                        // length and the storage id, and the client fetches the
                                        // bytes through offset 2.
                                        DataAdapter.GetValidationDataSchema(uiTableUniqueId, out issueType, ref valueArray);
                                        UInt32 uiIssueDataUniqueId = DBSchemaDataValueList.Add(valueArray);

                                        UInt32 EndianFlag = 0;   // low endian client

                                        using (MemoryStream stream = new MemoryStream())
                                        {
                                            stream.Write(BitConverter.GetBytes(EndianFlag), 0, 4);
                                            stream.Write(BitConverter.GetBytes(issueType), 0, 4);
                                            stream.Write(BitConverter.GetBytes(valueArray.Length), 0, 4);
                                            stream.Write(BitConverter.GetBytes(uiIssueDataUniqueId), 0, 4);

                                            Array.Copy(stream.GetBuffer(), AdsRetData, 16);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                try
                                {
                                    // Validation info is deleted after the call when the client
                                    // asked for it, even if the read threw. Errors from the delete
                                    // are ignored.
                                    if (DeleteStoredData) DataAdapter.DeleteValidationInfo(uiTableUniqueId);

                                }
                                catch { }
                            }
                            adsStatusReqResponse.SetReturnData(AdsRetData);
                            break;
                        case 4: // read remaining schema
                            try
                            {
                                // The request holds the table id, the index where the remaining
                                // schema starts, and the delete flag.
                                if (cbInfo.ADSInfo.writeLength >= 9)
                                {
                                    int validSchemaStart = 0;
                                    BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data);
                                    uiTableUniqueId = reader.ReadUInt32();
                                    validSchemaStart = reader.ReadInt32();
                                    DeleteStoredData = reader.ReadBoolean();
                                    if (uiTableUniqueId != 0)
                                    {
                                        // ReadRemainingSchema writes straight into the reply
                                        // buffer, starting from the given schema index.
                                        DataAdapter.ReadRemainingSchema(uiTableUniqueId, validSchemaStart, ref AdsRetData);
                                    }
                                }
                            }
                            finally
                            {
                                try
                                {
                                    if (DeleteStoredData) DataAdapter.DeleteValidationInfo(uiTableUniqueId);
                                }
                                catch { }
                            }
                            adsStatusReqResponse.SetReturnData(AdsRetData);
                            break;
                        case 5: // Read Issue Info
                            try
                            {
                                if (cbInfo.ADSInfo.writeLength >= 5)
                                {
                                    BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data);
                                    uiTableUniqueId = reader.ReadUInt32();
                                    DeleteStoredData = reader.ReadBoolean();
                                    if (uiTableUniqueId != 0)
                                    {
                                        // GetValidationIssueData fills the reply buffer directly
                                        // with the issue data for the table.
                                        DataAdapter.GetValidationIssueData(uiTableUniqueId, ref AdsRetData);
                                    }
                                }
                            }
                            finally
                            {
                                try
                                {
                                    if (DeleteStoredData) DataAdapter.DeleteValidationInfo(uiTableUniqueId);
                                }
                                catch { }
                            }
                            // This case sets no return data itself, because the shared
                            // SetReturnData call after the switch sends the buffer.
                            break;
                        default:
                            throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDBSrv_ADSDev, true, (ushort)InternalError.InvalidADSInfoReadWrite));
                    }
                    // return ret data
                    adsStatusReqResponse.SetReturnData(AdsRetData);
                    // Done_WithData is set only when the selected case finished without an
                    // exception.
                    adsStatusReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;

                }
                catch (Exception ex)
                {
                    // Any exception is raised through OnTcMsgEvent and turned into the response's
                    // error state, so the caller always receives a response instead of an
                    // exception.
                    OnTcMsgEvent(this, ex);
                    adsStatusReqResponse.SetErrorState(ex);
                }

            }
            // All of the work runs synchronously, and the finished response is wrapped in a
            // completed task.
            return Task.FromResult(adsStatusReqResponse as AdsReqResponse);
        }

        /// <summary>
        /// reads a plc data structure parameter from an symbol name.
        /// </summary>
        /// <param name="amsnetId">plc ams net id</param>
        /// <param name="sSymbolName">symbol name</param>
        /// <param name="nAdsPort">ads port</param>
        /// <returns>
        /// table info 
        /// </returns>
        private List<ST_SchemaValue> ReadSchemaFromPlc(AmsNetId amsnetId, string sSymbolName, UInt16 nAdsPort)
        {
            // Each call opens its own AdsClient to the given PLC and port, and disposes it once
            // the schema is built. Symbols are loaded as a virtual tree with access by symbol
            // handle.
            List<ST_SchemaValue> stSchemaList = new List<ST_SchemaValue>();
            TwinCAT.TypeSystem.ISymbol symbol = null;
            using (AdsClient client = new AdsClient())
            {
                client.Connect(amsnetId, nAdsPort);

                ISymbolLoader symbolLoader = SymbolLoaderFactory.Create(client, new SymbolLoaderSettings(SymbolsLoadMode.VirtualTree, ValueAccessMode.SymbolicByHandle));
                // An empty symbol list and a symbol name that cannot be found both fail with
                // SymbolNotFoundByADS.
                if (symbolLoader.Symbols.Any())
                {
                    if (symbolLoader.Symbols.TryGetInstance(sSymbolName, out symbol))
                    {
                        ST_SchemaValue PlcSchema = null;
                        // A struct symbol becomes one schema entry for the whole symbol. For any
                        // other symbol, the dependent schema values built from it are added
                        // instead.
                        if (symbol.DataType.Category == DataTypeCategory.Struct)
                        {
                            PlcSchema = new ST_SchemaValue(symbol);
                            stSchemaList.Add(PlcSchema);
                        }
                        else
                        {
                            PlcSchema = new ST_SchemaValue(symbol);
                            stSchemaList.AddRange(PlcSchema.DependentSchemaValues);
                        }
                    }
                    else
                    {
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)InternalError.SymbolNotFoundByADS));
                    }
                }
                else
                {
                    throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)InternalError.SymbolNotFoundByADS));
                }
            }
            return stSchemaList;
        }

        /// <summary>
        /// Reads the column names from the reader, then decodes SymbolValue into one list of values
        /// per element, ordered by those columns. If no names were read, or there are more names
        /// than schema entries, both outputs come back empty without an error.
        /// </summary>
        private void plcWriteStrc_Prepare(BinaryMemoryReader binaryMemoryReader, byte[] SymbolValue, List<ST_SchemaValue> stSchemaList,
                            out List<string> columnInfoList, out List<List<object>> values)
        {

            columnInfoList = new List<string>();
            values = new List<List<object>>();
            string plcname = string.Empty;

            // The names are read as fixed 51-byte strings until the reader runs out, so the reader
            // must contain only the name list.
            while (!binaryMemoryReader.isEndOfMemory)
            {
                plcname = binaryMemoryReader.ReadString(51);
                columnInfoList.Add(plcname);
            }
            columnInfoList.TrimExcess();

            if (stSchemaList.Count > 0 && columnInfoList.Count > 0 && columnInfoList.Count <= stSchemaList.Count)
            {
                DataSchema dataSchemaList = new DataSchema();
                // get data schema with the column id as defined in the client command
                foreach (string varName in columnInfoList)
                {
                    ST_SchemaValue nstSchemaValue = null;
                    foreach (ST_SchemaValue item in stSchemaList)
                    {
                        // Names are compared without case under the current culture, and the first
                        // matching schema entry wins.
                        if (string.Compare(item.sColumnName, varName, StringComparison.CurrentCultureIgnoreCase) == 0)
                        {
                            nstSchemaValue = item;
                            break;
                        }
                    }
                    if (nstSchemaValue != null)
                    {
                        DataSchemaItem dataSchemaItem = new DataSchemaItem();
                        dataSchemaItem.TypeName = nstSchemaValue.sType;
                        // Each type gets its byte size in the PLC layout. DateTime takes 4 bytes
                        // because it is decoded from a 32-bit value, and Decimal takes 8. String,
                        // byte array and tag fields use the schema's own length, and any other
                        // type keeps the item's default length.
                        switch (nstSchemaValue.sType)
                        {
                            case "Int64":
                            case "UInt64":
                            case "Double":
                            case "Decimal":
                                dataSchemaItem.Length = 8;
                                break;
                            case "Int32":
                            case "Single":
                            case "UInt32":
                            case "DateTime":
                                dataSchemaItem.Length = 4;
                                break;
                            case "Int16":
                            case "UInt16":
                                dataSchemaItem.Length = 2;
                                break;
                            case "SByte":
                            case "Boolean":
                            case "Byte":
                                dataSchemaItem.Length = 1;
                                break;
                            case "String":
                            case "Byte[]":
                            case "WString":
                            case "tag":
                                dataSchemaItem.Length = nstSchemaValue.nLength;
                                break;
                        }
                        dataSchemaList.Add(dataSchemaItem);
                    }
                    else
                    {
                        // A column name that has no schema entry fails the whole request with
                        // ADSWriteCode.
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)InternalError.ADSWriteCode));
                    }
                }

                //Parse data from byte array to value list

                int startPosOut;

                // The data is parsed with a fixed 8-byte alignment. A result of zero elements
                // while columns were given is reported as WriteStructError.
                if (ParseAlignedArrayData(SymbolValue, dataSchemaList, 8, out startPosOut, out values) == 0
                    && columnInfoList.Count > 0)
                {
                    throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)InternalError.WriteStructError));
                }

            }
        }

        /// <summary>
        /// Decodes data as a sequence of equal-sized elements. Each field in an element is placed
        /// at its natural alignment, capped at byteAlign, and each element is padded to its largest
        /// aligned field. The return value is the number of elements decoded.
        /// </summary>
        private int ParseAlignedArrayData(byte[] data, DataSchema schemaList, int byteAlign, out int structDataSize, out List<List<object>> values)
        {

            int arrayCount = 0;
            values = new List<List<object>>();
            structDataSize = 0;

            // Empty data yields zero elements and an empty value list, without calling
            // CheckArrayCount.
            if (data.Length > 0)
            {
                object dbValue = null;

                int dataPos = 0;

                bool stringPos = false;
                int maxSize = 0;
                bool bAlignData = false;

                // CheckArrayCount throws when the data length is not a whole number of elements.
                // Otherwise it returns the length divided by the element size, and it gives that
                // size through structDataSize.
                arrayCount = CheckArrayCount(schemaList, data.Length, byteAlign, out structDataSize);

                for (int i = 0; i < arrayCount; i++)
                {
                    List<object> value = new List<Object>();
                    for (int j = 0; j < schemaList.Count; j++)
                    {

                        // Multi-byte numeric types need alignment, and single-byte types do not.
                        // String, tag and byte array fields set stringPos so that the next aligned
                        // field is padded. maxSize keeps the largest field length seen for the
                        // padding at the end of the element.
                        switch (schemaList[j].TypeName)
                        {
                            case "Int64":
                            case "Int32":
                            case "Int16":
                            case "UInt64":
                            case "Double":
                            case "Single":
                            case "UInt32":
                            case "UInt16":
                            case "DateTime":
                            case "Decimal":
                                maxSize = maxSize < schemaList[j].Length ? schemaList[j].Length : maxSize;
                                bAlignData = true;
                                break;
                            case "SByte":
                            case "SByte?":
                            case "Boolean":
                            case "Byte":
                                maxSize = maxSize < schemaList[j].Length ? schemaList[j].Length : maxSize;
                                bAlignData = false;
                                break;
                            case "String":
                            case "WString":
                            case "tag":
                                bAlignData = false;
                                stringPos = true;  // postion für den nächsten Aligned Tyoe
                                break;
                            case "Byte[]":
                                bAlignData = false;
                                stringPos = true;  // postion für den nächsten Aligned Tyoe
                                break;
                        }

                        // Padding applies only past the first byte and only to aligned types. For
                        // example, a Byte at 0 followed by an Int32 leaves dataPos at 1, so the
                        // Int32 moves to 4. An Int64 aligns to 8 unless byteAlign is smaller.
                        if (dataPos > 0 & bAlignData == true)
                        {
                            int maxSizev = schemaList[j].Length > byteAlign ? byteAlign : schemaList[j].Length;
                            if (stringPos == true)
                            {
                                // After a variable-length field, the next aligned field is first
                                // moved to its boundary. stringPos then stays set only for the
                                // first field of the element.
                                dataPos += (dataPos % maxSizev) != 0 ? maxSizev - (dataPos % maxSizev) : 0;
                                stringPos = j == 0;
                            }
                            if ((dataPos % maxSizev) != 0)
                            {
                                dataPos += maxSizev - (dataPos % maxSizev);
                            }
                        }

                        switch (schemaList[j].TypeName)
                        {
                            case "Boolean":
                                dbValue = BitConverter.ToBoolean(data, dataPos);
                                break;
                            case "Byte":
                                dbValue = data[dataPos];
                                break;
                            case "SByte":
                                dbValue = (sbyte)data[dataPos];
                                break;
                            case "SByte?":
                                dbValue = data[dataPos];
                                break;
                            case "Int16":
                                dbValue = BitConverter.ToInt16(data, dataPos);
                                break;
                            case "Int32":
                                dbValue = BitConverter.ToInt32(data, dataPos);
                                break;
                            case "Int64":
                                dbValue = BitConverter.ToInt64(data, dataPos);
                                break;
                            case "UInt16":
                                dbValue = BitConverter.ToUInt16(data, dataPos);
                                break;
                            case "UInt32":
                                dbValue = BitConverter.ToUInt32(data, dataPos);
                                break;
                            case "UInt64":
                                dbValue = BitConverter.ToUInt64(data, dataPos);
                                break;
                            case "DateTime":
                                // DateTime is stored as a 32-bit PLC value and converted with the
                                // PLCopen date converter.
                                dbValue = TwinCAT.PlcOpen.PlcOpenDateConverterBase.ToDateTime(BitConverter.ToUInt32(data, dataPos));
                                break;
                            case "Single":
                                dbValue = BitConverter.ToSingle(data, dataPos);
                                break;
                            case "Double":
                                dbValue = BitConverter.ToDouble(data, dataPos);
                                break;
                            case "Decimal":
                                // Decimal fields are read as 8-byte doubles, which matches the
                                // length of 8 given to them in plcWriteStrc_Prepare.
                                dbValue = BitConverter.ToDouble(data, dataPos);
                                break;
                            case "String":
                            case "tag":
                                // Strings take their full fixed length, decoded with the ADS
                                // encoding, and are cut at the first NUL. For example, an 81-byte
                                // field holding "abc" and then zeros gives "abc".
                                dbValue = s_adsEncoding.GetString(data, dataPos, schemaList[j].Length);
                                int splitPos = ((string)dbValue).AsSpan().IndexOf('\0');
                                if (splitPos >= 0) dbValue = ((string)dbValue).Substring(0, splitPos);
                                break;
                            case "WString":
                                // WString is decoded as UTF-16 over its byte length and then cut
                                // at the first NUL character.
                                dbValue = System.Text.Encoding.Unicode.GetString(data, dataPos, schemaList[j].Length);
                                int splitPosw = ((string)dbValue).AsSpan().IndexOf('\0');
                                if (splitPosw >= 0) dbValue = ((string)dbValue).Substring(0, splitPosw);
                                break;
                            case "Byte[]":
                                dbValue = new byte[schemaList[j].Length];
                                Array.Copy(data, dataPos, (byte[])dbValue, 0, schemaList[j].Length);
                                break;
                        }

                        // The position always moves by the field's schema length, so string fields
                        // use their full reserved length whatever their text holds.
                        dataPos += schemaList[j].Length;   // datalen = string controll int ...

                        if (dbValue != null)
                        {
                            value.Add(dbValue);
                        }
                    }
                    value.TrimExcess();

                    //Platzieren am die nächst aligned Pos.
                    int maxSizea = maxSize > byteAlign ? byteAlign : maxSize;
                    if (maxSizea > 0)
                    {
                        dataPos += (dataPos % maxSizea) != 0 ? maxSizea - (dataPos % maxSizea) : 0;
                    }

                    values.Add(value);
                }
            }
            values.TrimExcess();
            return arrayCount;
        }

        /// <summary>
        /// Computes the padded size of one element using the same alignment rules as
        /// ParseAlignedArrayData, and checks that dataLength holds a whole number of elements. An
        /// empty schema returns 0 with size 0.
        /// </summary>
        private int CheckArrayCount(DataSchema schemaList, int dataLength, int bytealign, out int structDataSize)
        {
            structDataSize = 0;

            if (schemaList.Count > 0)
            {
                // The first field sits at offset 0 and is never padded, so the position starts at
                // its length.
                int dataPos = schemaList[0].Length;


                // A variable-length first field marks the next aligned field for padding and does
                // not count toward the alignment at the end of the element.
                bool stringPos = schemaList[0].TypeName == "String"
                                || schemaList[0].TypeName == "WString"
                                || schemaList[0].TypeName == "Byte[]"
                                || schemaList[0].TypeName == "tag";

                bool bAlignData;
                int aligmaxsize = 0;

                if (!stringPos)
                {
                    aligmaxsize = schemaList[0].Length;
                }

                for (int i = 1; i < schemaList.Count; i++)
                {
                    DataSchemaItem schemaItem = schemaList[i];
                    // Single-byte types raise the alignment used at the end of the element but are
                    // never padded. String, tag and byte array fields are neither padded nor
                    // counted.
                    switch (schemaItem.TypeName)
                    {
                        case "Boolean":
                        case "Byte":
                        case "SByte":
                        case "SByte?":
                            aligmaxsize = aligmaxsize < schemaItem.Length ? schemaItem.Length : aligmaxsize;
                            bAlignData = false;
                            break;
                        case "WString":
                        case "String":
                        case "tag":
                            stringPos = true;  // postion für den nächsten Aligned Tyoe
                            bAlignData = false;
                            break;
                        case "Byte[]":
                            stringPos = true;  // postion für den nächsten Aligned Tyoe
                            bAlignData = false;
                            break;
                        // Any type not listed, including all multi-byte numeric types, is treated
                        // as aligned.
                        default:
                            bAlignData = true;
                            break;
                    }

                    if (bAlignData == true)
                    {
                        aligmaxsize = aligmaxsize < schemaItem.Length ? schemaItem.Length : aligmaxsize;

                        // A field aligns to its own length, capped at bytealign. For example, an
                        // Int64 at position 5 with bytealign 8 moves to 8 and then ends at 16.
                        int maxSize = schemaItem.Length > bytealign ? bytealign : schemaItem.Length;
                        if (stringPos == true)
                        {
                            dataPos += (dataPos % maxSize) != 0 ? maxSize - (dataPos % maxSize) : 0;
                            stringPos = false;
                        }
                        if ((dataPos % maxSize) != 0)
                        {
                            dataPos += maxSize - (dataPos % maxSize);
                        }
                    }
                    dataPos += schemaItem.Length;
                }

                //Platzieren am die nächst aligned Pos.
                int maxSizea = aligmaxsize > bytealign ? bytealign : aligmaxsize;
                if (maxSizea > 0)
                {
                    dataPos += (dataPos % maxSizea) != 0 ? maxSizea - (dataPos % maxSizea) : 0;
                }

                // A zero element size, or a length that does not divide evenly, is logged with
                // every field's type and length and fails with WriteStructError. For example, 10
                // bytes of data with 4-byte elements leaves 2 over.
                if ((dataPos == 0) || (dataLength % dataPos > 0))
                {
                    StringBuilder sError = new StringBuilder();
                    sError.AppendFormat(CultureInfo.InvariantCulture, "WriteStruct size mismatch: dataLength={0} paraValuePos={1} byteAlign={2} schemaCount={3}",
                        dataLength, dataPos, bytealign, schemaList.Count);
                    for (int i = 0; i < schemaList.Count; i++)
                    {
                        sError.AppendFormat(CultureInfo.InvariantCulture, " [{0}]{1}/{2}", i, schemaList[i].TypeName, schemaList[i].Length);
                    }
                    OnTcMsgErrorEvent(this, sError.ToString());
                    throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)InternalError.WriteStructError));
                }
                structDataSize = dataPos;
                // The element count is the data length divided by the element size. For example,
                // 12 bytes with 4-byte elements gives 3.
                return dataLength / dataPos;
            }
            return 0;
        }

        /// <summary>
        /// Gestisce i segnali di errore provenienti da extension di tipo db in modalità asincrona
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AsyncDbConnector_DBTypeExtensionStatus(object sender, DBTypeExtensionStatusEventArgs e)
        {
            // The message arguments are built only when at least one handler is subscribed.
            if (TcDBSrvMsgEvent != null)
            {
                string dbname = "";
                if (sender is IDatabase)
                {
                    // When the sender is a database, its id is put in front of the message, for
                    // example "[DBID:3] ".
                    dbname = $"[DBID:{(sender as IDatabase).ID}] "; // Add reference to database send the interruption
                }
                // Status and debug infos are logged as Info entries and errors as Error entries. Any other
                // status type passes null arguments to the handlers. The message is prefixed with
                // the database id when the sender is a database.
                TcDBSrvMsgEvent?.Invoke(sender, e.StatusType switch
                {
                    DBTypeExtensionStatusType.StatusInfo or DBTypeExtensionStatusType.DebugInfo => new ErrorLogger.TcDBSrvMsgArgs(ErrorLogger.E_LogType.Info, default(TcDBSrvException.E_ErrorType), 0, HRESULT.S_OK, dbname + e.Message, e.AdditionalInfo),
                    DBTypeExtensionStatusType.ErrorInfo => new ErrorLogger.TcDBSrvMsgArgs(ErrorLogger.E_LogType.Error, default(TcDBSrvException.E_ErrorType), 0, HRESULT.S_OK, dbname + e.Message, e.AdditionalInfo),
                    _ => null
                });
            }
        }
    }
}
