/*
 * Services PLC requests that move data between the PLC and the configured databases: writing a
 * structure, writing one symbol's value, running a parameterised SQL command and reading a logged
 * value back. The handlers that touch a database follow the same shape: decode the request bytes
 * with BinaryMemoryReader, look up the database by index in ConfigurationData.DatabaseList, build
 * a fresh AsyncDBConnector, hook its DBTypeExtensionStatus event, open the connection, do the
 * work, and unhook and close in finally. Errors go to OnTcMsgEvent and into the returned response.
 * DBWriteValueList and DBWriteParaValueList are handle-keyed stores that link calls together, so a
 * parameter set registered by PLCDBCommandAddParaListAsync is later found by PLCDBCommandAsync
 * through the handle in the request's index offset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using TwinCAT.Ads.TypeSystem;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Errors;
using TF6420DBSrv.DBTypeDefinition;
using static TF6420DBSrv.DBFunctions;
using TF6420DBSrv.Data;
using TF6420DBSrv.DatabaseTypes;

namespace TF6420DBSrv.Core.Server {
    public partial class TcDbServer : AdsServer, IDisposable {

        /// <summary>
        /// Writes the rows of a PLC structure into a table; the raw struct bytes must already sit
        /// in DBWriteValueList under the handle carried in the request, and the result reports only
        /// Done or an error state.
        /// </summary>
        private async Task<AdsReqResponse> PLCDbWriteStructAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken) {
            AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse();
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                AsyncDBConnector? asyncDbConnector = null;
                try {
                    // Request layout: database index (UInt32), value handle (UInt32), then a
                    // 256-length table name field; the rest of the reader is consumed later by
                    // plcWriteStrc_Prepare.
                    BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
                    uint iIndexGrpDataDb = reader.ReadUInt32();
                    uint iIndexOffsetDataHandle = reader.ReadUInt32();
                    string tableName = reader.ReadString(256);
                    byte[]? SymbolValue = DBWriteValueList.GetValue(iIndexOffsetDataHandle);
                    // The entry is removed right after the lookup and before the null check, so
                    // each value handle can be used by one write only, whether it succeeds or
                    // fails.
                    DBWriteValueList.Remove(iIndexOffsetDataHandle);
                    if (SymbolValue == null) {
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_INVALID_DATA_PARAMETER));
                    }
                    // The database index comes from the PLC, so which configured database is
                    // written is decided entirely by the request.
                    IDatabase database = ConfigurationData.DatabaseList[iIndexGrpDataDb];
                    asyncDbConnector = CreateAsyncDbConnector(database);
                    if (asyncDbConnector != null) {
                        asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                        await asyncDbConnector.ConnOpenAsync(cts.Token).ConfigureAwait(false);
                        // The table schema is fetched in WriteStruct mode and is needed twice: to
                        // split the raw bytes into columns and to build each insert.
                        List<ST_SchemaValue> schemaList = await asyncDbConnector.GetTableSchemaAsync(tableName, cts.Token, GetTableSchemaMode.WriteStruct).ConfigureAwait(false);
                        // Turns the remaining request data and the struct bytes into the column
                        // names and one list of values per row, in the order the rows are written
                        // below.
                        plcWriteStrc_Prepare(reader, SymbolValue, schemaList, out List<string> columnInfoList, out List<List<object>> result);
                        // The configured command timeout, in seconds, limits the whole loop; it is
                        // checked only after each row finishes, so a single slow row is not
                        // interrupted here and rows already written stay written when the limit
                        // trips.
                        int timeout = _configurationFile.Config.DBSrvSettings.DBCommandTimeout;
                        Stopwatch? sw = new Stopwatch();
                        sw.Start();
                        foreach (List<object> value in result) {
                            await asyncDbConnector.PLCDBWriteStrcAsync(tableName, columnInfoList, value, schemaList, cts.Token).ConfigureAwait(false);
                            if (sw.Elapsed.TotalSeconds > timeout) {
                                throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_TIMEOUT_ERROR));
                            }
                        }
                        adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
                    }
                    else {
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_DBCONNECTOR_OBJECT_NULL));
                    }
                }
                catch (Exception ex) {
                    OnTcMsgEvent(this, ex);
                    adsReqResponse.SetErrorState(ex);
                }
                finally {
                    // The event handler is removed before closing so the per-request connector
                    // does not keep a reference to this server.
                    if (asyncDbConnector != null) {
                        asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
                        await asyncDbConnector.ConnCloseAsync(cts.Token).ConfigureAwait(false);
                    }
                }
            }
            return adsReqResponse;
        }

#pragma warning disable S3776
        /// <summary>
        /// Reads one value from a PLC, either by symbol name or by index group and offset, and
        /// writes it with a timestamp to a table, then applies the ring buffer limit for the chosen
        /// write mode.
        /// </summary>
        public async Task<AdsReqResponse> PLCDBWriteBySymbolAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken) {
            AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse();
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                AsyncDBConnector? asyncDbConnector = null;
                try {
                    // Request layout in order: database index, AMS NetID (24-length field), port,
                    // connection type, ADS timeout, ring buffer parameter, table, PLC symbol name
                    // and database symbol name (256-length fields each), index group, index
                    // offset, byte size, data type, bit size and write mode.
                    BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
                    uint iIndexGrpDataDb = reader.ReadUInt32();
                    string plcNetID = reader.ReadString(24);
                    int plcPort = reader.ReadUInt16();
                    // Enum.ToObject does not validate, so an undefined value falls through to the
                    // default branch below and nothing is read from the PLC.
                    E_ConnectionType eConnectionType = (E_ConnectionType)Enum.ToObject(typeof(E_ConnectionType), reader.ReadInt16());
                    int timeout = (int)reader.ReadUInt32();
                    uint ringBuffPara = reader.ReadUInt32();
                    string tableName = reader.ReadString(256);
                    string SymbolName = reader.ReadString(256);
                    string DBSymbolName = reader.ReadString(256);
                    uint IGroup = reader.ReadUInt32();
                    uint IOffset = reader.ReadUInt32();
                    uint size = reader.ReadUInt32();
                    short eDataType = reader.ReadInt16();
                    short bitSize = reader.ReadInt16();
                    // A combined code that chooses both the write mode and the ring buffer unit;
                    // for example 11 gives RINGBUFFER_TIME counted in hours, 3 gives
                    // RINGBUFFER_COUNT counted in rows, and 2, 10 and 13 all mean time in seconds.
                    int writeMode_RingMode = reader.ReadInt16();
                    E_WriteMode writeMode = E_WriteMode.APPEND;
                    RingBuffParaUnit ringBuffParaUnit = RingBuffParaUnit.Seconds;
                    switch (writeMode_RingMode) {
                        case 0:
                            writeMode = E_WriteMode.UPDATE;
                            break;
                        case 1:
                            writeMode = E_WriteMode.APPEND;
                            break;
                        case 2:
                        case 10:
                            writeMode = E_WriteMode.RINGBUFFER_TIME;
                            ringBuffParaUnit = RingBuffParaUnit.Seconds;
                            break;
                        case 3:
                            writeMode = E_WriteMode.RINGBUFFER_COUNT;
                            ringBuffParaUnit = RingBuffParaUnit.Rows;
                            break;
                        case 11:
                            writeMode = E_WriteMode.RINGBUFFER_TIME;
                            ringBuffParaUnit = RingBuffParaUnit.Hours;
                            break;
                        case 12:
                            writeMode = E_WriteMode.RINGBUFFER_TIME;
                            ringBuffParaUnit = RingBuffParaUnit.Minutes;
                            break;
                        case 13:
                            writeMode = E_WriteMode.RINGBUFFER_TIME;
                            ringBuffParaUnit = RingBuffParaUnit.Seconds;
                            break;
                        // Any other code keeps the defaults set above, APPEND with seconds.
                        default:
                            break;
                    }

                    IDatabase database = ConfigurationData.DatabaseList[iIndexGrpDataDb];
                    asyncDbConnector = CreateAsyncDbConnector(database);

                    AmsAddress amsAddress;

                    // An empty NetID gives a port-only address, which targets the local router;
                    // otherwise both NetID and port are used.
                    if (String.IsNullOrEmpty(plcNetID)) {
                        amsAddress = new AmsAddress(plcPort);
                    }
                    else {
                        amsAddress = new AmsAddress(plcNetID, plcPort);
                    }

                    if (asyncDbConnector != null) {
                        asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                        await asyncDbConnector.ConnOpenAsync(cts.Token);
                        // A new ADS client is created and disposed per request, so no PLC
                        // connection outlives the call.
                        using (AdsClient? adsClient = new AdsClient(AdsClientSettings.Default)) {
                            adsClient.Connect(amsAddress);
                            // The timeout sent by the PLC applies to the ADS reads only; database
                            // work is limited by the connector.
                            adsClient.Timeout = timeout;
                            object? SymbolValue = null;
                            // A value type set on the database configuration wins; only NONE
                            // causes the table itself to be queried for it.
                            E_ValueType valueType = (database.DBValueType != E_ValueType.NONE) ? database.DBValueType : await asyncDbConnector.GetValueTypeAsync(tableName, false, cts.Token).ConfigureAwait(false);
                            switch (eConnectionType) {
                                case E_ConnectionType.bySymbolName:
                                    // The symbol lookup gives the size, index group and offset, so
                                    // the size and address fields in the request are ignored on
                                    // this path.
                                    ResultValue<IAdsSymbol> resultSymbol = await adsClient.ReadSymbolAsync(SymbolName, cts.Token).ConfigureAwait(false);

                                    IAdsSymbol symbol = resultSymbol.Value;
                                    // Alphanumeric tables store a typed .NET value produced by the
                                    // ADS type system; other tables get the symbol's raw bytes.
                                    if (valueType == E_ValueType.Alphanumeric) {
                                        ResultAnyValue resultAnyValue = await adsClient.ReadValueAsync(symbol, cts.Token).ConfigureAwait(false);
                                        SymbolValue = resultAnyValue.Value;
                                    }
                                    else {
                                        Memory<byte> readBuffer = new byte[symbol.Size];
                                        _ = await adsClient.ReadAsync(symbol.IndexGroup, symbol.IndexOffset, readBuffer, cts.Token).ConfigureAwait(false);
                                        SymbolValue = readBuffer.ToArray();
                                    }
                                    break;
                                case E_ConnectionType.byIGroupIOffset:
                                    // The buffer has exactly the requested size, and the PLC data
                                    // type is then used to read a typed value from its first
                                    // bytes.
                                    Memory<byte> readRawBuffer = new byte[size];
                                    _ = await adsClient.ReadAsync(IGroup, IOffset, readRawBuffer, cts.Token).ConfigureAwait(false);
                                    if (valueType == E_ValueType.Alphanumeric) {
                                        switch (eDataType) {
                                            case (short)DBDataTypes.Default:
                                                // MemoryMarshal.Read uses the machine byte order and
                                                // throws if the buffer is shorter than the type, so
                                                // an Int32 read needs a size of at least 4.
                                                SymbolValue = MemoryMarshal.Read<byte>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.Byte:
                                                SymbolValue = MemoryMarshal.Read<byte>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.SByte:
                                                SymbolValue = MemoryMarshal.Read<SByte>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.Int16:
                                                SymbolValue = MemoryMarshal.Read<Int16>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.Int32:
                                                SymbolValue = MemoryMarshal.Read<Int32>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.UInt16:
                                                SymbolValue = MemoryMarshal.Read<ushort>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.UInt32:
                                                SymbolValue = MemoryMarshal.Read<uint>(readRawBuffer.Span);
                                                break;
                                            // Bit is read as a UInt16 and UBit as a UInt32, taking
                                            // the first 2 or 4 bytes.
                                            case (short)DBDataTypes.Bit:
                                                SymbolValue = MemoryMarshal.Read<ushort>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.UBit:
                                                SymbolValue = MemoryMarshal.Read<uint>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.Double:
                                                SymbolValue = MemoryMarshal.Read<Double>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.Single:
                                                SymbolValue = MemoryMarshal.Read<Single>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.Int64:
                                                SymbolValue = MemoryMarshal.Read<Int64>(readRawBuffer.Span);
                                                break;
                                            case (short)DBDataTypes.UInt64:
                                                SymbolValue = MemoryMarshal.Read<UInt64>(readRawBuffer.Span);
                                                break;
                                            // BitN stores the whole buffer as bytes, not a number.
                                            case (short)DBDataTypes.BitN:
                                                SymbolValue = readRawBuffer.ToArray();
                                                break;
                                            // An unknown data type leaves SymbolValue null, and
                                            // that null is what gets written.
                                            default:
                                                break;
                                        }
                                    }
                                    else {
                                        // Non-alphanumeric tables always get the raw bytes,
                                        // whatever the data type says.
                                        SymbolValue = readRawBuffer.ToArray();
                                    }
                                    break;
                                default:
                                    break;
                            }

                            // The timestamp is UTC only when the connector's mode is
                            // LocalSystemFileTimeUtc; in every other mode local time is used.
                            await asyncDbConnector.PLCDBWriteAsync(tableName, writeMode, asyncDbConnector.TimestampMode == AutogeneratedTimestampMode.LocalSystemFileTimeUtc ? DateTime.UtcNow : DateTime.Now, DBSymbolName, SymbolValue, cts.Token).ConfigureAwait(false);
                            // Called for every write mode with the unit picked from the write mode
                            // code above; what it trims, if anything, is decided by the connector.
                            await asyncDbConnector.RingBufferAsync(tableName, writeMode, ringBuffPara, ringBuffParaUnit, cts.Token).ConfigureAwait(false);
                        }
                    }
                    else {
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_DBCONNECTOR_OBJECT_NULL));
                    }
                    // Reached only when both the write and the ring buffer step finish without
                    // throwing.
                    adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
                }
                catch (Exception ex) {
                    OnTcMsgEvent(this, ex);
                    adsReqResponse.SetErrorState(ex);
                }
                finally {
                    if (asyncDbConnector != null) {
                        asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
                        await asyncDbConnector.ConnCloseAsync(cts.Token).ConfigureAwait(false);
                    }
                }
            }

            return adsReqResponse;
        }

        /// <summary>
        /// Registers the parameter description for a later PLCDBCommandAsync call and returns a
        /// handle to it as 4 bytes; it is synchronous and wrapped in a completed task.
        /// </summary>
        public Task<AdsReqResponse> PLCDBCommandAddParaListAsync(ReadWriteCallbackInfo cbInfo) {
            // The reply buffer has the size the caller asked to read, and only a read length of 4
            // is accepted for the handle.
            AdsReqResponse adsReqResponse = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            byte[] data = new byte[cbInfo.ADSInfo.readLength];
            uint valueHandle = 0;
            uint paraHandle = 0;

            try {
                BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);

                // Header: database index, then the handle of the value bytes already stored in
                // DBWriteValueList, which the set keeps for later execution.
                uint DBID = reader.ReadUInt32();
                valueHandle = reader.ReadUInt32();

                _ = cbInfo.ADSInfo.iOffset;
                PLCDBCmdParameterValues parameterList = new PLCDBCmdParameterValues(DBID, valueHandle);

                // Each following record is a name field, a UInt32 size, an Int16 type and 2
                // padding bytes, repeated until the data runs out.
                while (!reader.isEndOfMemory) {
                    //// PARAMETER NAME
                    string parameterName = reader.ReadString(256);
                    //// PARAMETER SIZE 
                    uint size = reader.ReadUInt32();
                    //// PARAMETER VALUE TYPE
                    short parameterType = reader.ReadInt16();
                    // Skips the padding after the 2-byte type so the next record starts on a
                    // 4-byte boundary.
                    reader.Skip(2);

                    PLCDBCmdParameterValues.E_PLCDBCmdParameterType et = (PLCDBCmdParameterValues.E_PLCDBCmdParameterType)Enum.ToObject(typeof(PLCDBCmdParameterValues.E_PLCDBCmdParameterType), parameterType);

                    // An XMLTAGName entry names the XML tag and is not a parameter, so it is kept
                    // apart and does not take a slot in ParameterList.
                    if (et == PLCDBCmdParameterValues.E_PLCDBCmdParameterType.XMLTAGName) {
                        parameterList.XMLTAGName = parameterName;
                    }
                    else {
                        parameterList.ParameterList.Add(new PLCDBCmdParameterValues.PLCDBCmdParameter(parameterName, size, et));
                    }
                }
                if (parameterList != null) {
                    paraHandle = DBWriteParaValueList.Add(parameterList);
                    // The set is stored before the read length is checked, so a wrong length
                    // causes an exception after a handle was issued; the catch removes it again.
                    if (cbInfo.ADSInfo.readLength == 4) {
                        BitConverter.GetBytes(paraHandle).CopyTo(data, 0);
                    }
                    else {
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_READ_LENGTH_NOT_ACCEPT));
                    }
                }
                adsReqResponse.SetReturnData(data);
            }
            catch (Exception e) {
                OnTcMsgEvent(this, e);
                try {
                    // A handle of 0 means the header was never read, so there is nothing to
                    // remove.
                    if (valueHandle != 0) {
                        DBWriteValueList.Remove(valueHandle);
                    }
                }
                catch {
                    //////catching Exception
                }
                try {
                    // Removal errors are swallowed so that cleaning one list can't stop the
                    // cleaning of the other.
                    if (paraHandle != 0) {
                        DBWriteParaValueList.Remove(paraHandle);
                    }
                }
                catch {
                    //////catching Exception
                }
            }
            // Only the successful path puts the 4 handle bytes into the reply.
            return Task.FromResult(adsReqResponse);
        }

        /// <summary>
        /// Runs the SQL text sent by the PLC, using the parameter set whose handle is the request's
        /// index offset, once per row of value data, or as a bulk insert when the text starts with
        /// the bulk prefix.
        /// </summary>
        public async Task<AdsReqResponse> PLCDBCommandAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken) {
            AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                AsyncDBConnector? asyncDbConnector = null;
                List<List<object>> values = new List<List<object>>();
                try {
                    BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
                    // The whole request payload is the SQL expression.
                    string sExpression = reader.ReadString(cbInfo.Data.Length);
                    // The index offset is the handle returned by PLCDBCommandAddParaListAsync, so
                    // that call must come first or the command fails with an invalid parameter
                    // error.
                    PLCDBCmdParameterValues parameterValues = DBWriteParaValueList.GetValue(cbInfo.ADSInfo.iOffset);
                    byte[]? DBSymbolValue = null;
                    if (parameterValues != null) {
                        uint valueHandle = parameterValues.ValueHandle;
                        // The value bytes are looked up through the handle saved in the parameter
                        // set; a missing entry means there is no data for this execution.
                        DBSymbolValue = DBWriteValueList.GetValue(parameterValues.ValueHandle);
                        if (DBSymbolValue == null) {
                            throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_INVALID_EXECUTE_CALL));
                        }
                    }
                    else {
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_INVALID_EXECUTE_CALL_PARM));
                    }
                    // The database index is the one stored with the parameter set, not a field of
                    // this request.
                    IDatabase database = ConfigurationData.DatabaseList[parameterValues.DBID];
                    // Empty value data skips parsing, leaving values empty so the command runs
                    // once below.
                    if (DBSymbolValue.Length != 0) {
                        int valueSize = 0;
                        DataSchema cmdParaSchema = new DataSchema();
                        // Builds a schema with one item per declared parameter, in declared order,
                        // so that ParseAlignedArrayData can cut each row into matching values.
                        if (parameterValues.ParameterList.Count > 0) {
                            foreach (PLCDBCmdParameterValues.PLCDBCmdParameter para in parameterValues.ParameterList) {
                                DataSchemaItem item = new DataSchemaItem() {
                                    TypeName = PLCDBCmdParameterValues.PLCDBCmdParameter.ParseCmdParameterType(para.ParameterType)
                                };
                                // Byte lengths per type: for example an Int32 followed by a
                                // Double64 declares 4 and 8 bytes; strings, byte arrays and
                                // structs use the size the PLC sent.
                                switch (para.ParameterType) {
                                    // NULL parameters take up no bytes in the row data.
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.NULL:
                                        item.TypeName = "Byte[]";
                                        item.Length = 0;
                                        break;
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Boolean:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Byte:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.SByte:
                                        item.Length = 1;
                                        break;
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.String:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.WString:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.ByteArray:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Struct:
                                        item.Length = (int)para.ParameterSize;
                                        break;
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Double64:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Int64:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Money:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.UInt64:
                                        item.Length = 8;
                                        break;
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Int32:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.UInt32:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.DateTime:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Float32:
                                        item.Length = 4;
                                        break;
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Int16:
                                    case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.UInt16:
                                        item.Length = 2;
                                        break;
                                }
                                cmdParaSchema.Add(item);
                            }
                        }
                        // Rows are parsed with an alignment of 8, and each parsed row becomes one
                        // list of values in schema order.
                        int ret_Code = ParseAlignedArrayData(DBSymbolValue, cmdParaSchema, 8, out valueSize, out values);
                        // A zero return while parameters are declared is reported as a send data
                        // error; with no parameters a zero return is accepted.
                        if (ret_Code == 0 && parameterValues.ParameterList.Count > 0) {
                            throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_SEND_DATA_ERROR));
                        }
                    }
                    // Stays (null, 0) unless an execution returns data, which leads to a plain
                    // Done status.
                    ValueTuple<DBDataInfo?, uint> resultValue = new ValueTuple<DBDataInfo?, uint>(null, 0);
                    // The configured command timeout in seconds covers the whole row loop and is
                    // also passed to the bulk insert.
                    int timeout = _configurationFile.Config.DBSrvSettings.DBCommandTimeout;
                    Stopwatch? sw = new Stopwatch();
                    sw.Start();

                    asyncDbConnector = CreateAsyncDbConnector(database);

                    if (asyncDbConnector != null) {
                        asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                        // Bulk inserts are handed to the connector without opening the connection
                        // here; every other expression opens it first.
                        if (!sExpression.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("SQLBULK<INSERT>#", StringComparison.InvariantCulture)) {
                            await asyncDbConnector.ConnOpenAsync(cts.Token).ConfigureAwait(false);
                        }
                        if (values.Count > 0) {
                            if (sExpression.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("SQLBULK<INSERT>#", StringComparison.InvariantCulture)) {
                                // The parsed rows go to the bulk path in one call, and only the
                                // elapsed time is logged.
                                await asyncDbConnector.PLCDBCmdBulkInsertAsync(sExpression, parameterValues, values, timeout, cts.Token).ConfigureAwait(false);
                                _consoleLogger.LogDebug(String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} | {1} Execution time: {2,12:F4}", Thread.CurrentThread.Name, sExpression, sw.Elapsed.TotalSeconds));
                            }
                            else {
                                // The row values are in the declared order; PLCDBCmdExecuteAsync sorts ParameterList by the placeholders.
                                List<PLCDBCmdParameterValues.PLCDBCmdParameter> declaredParameters = new List<PLCDBCmdParameterValues.PLCDBCmdParameter>(parameterValues.ParameterList);
                                // One execution per row; for example 3 parsed rows run the
                                // statement 3 times, and only the last execution's result is
                                // returned.
                                foreach (List<object> value in values) {
                                    for (int i = 0; i < declaredParameters.Count; i++) {
                                        declaredParameters[i].ParameterValue = value[i];
                                    }
                                    resultValue = await asyncDbConnector.PLCDBCmdExecuteAsync(sExpression, parameterValues, cts.Token).ConfigureAwait(false);
                                    // The time limit is checked after each execution, so rows
                                    // already executed stay done when it trips.
                                    if (sw.Elapsed.TotalSeconds > timeout) {
                                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_TIMEOUT_ERROR));
                                    }
                                }
                                _consoleLogger.LogDebug(String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} Execution time: {1,12:F3}", Thread.CurrentThread.Name, sw.Elapsed.TotalSeconds));
                            }
                        }
                        else {
                            // No parsed rows means a single execution with the parameter set as
                            // registered, e.g. for a statement without parameters.
                            resultValue = await asyncDbConnector.PLCDBCmdExecuteAsync(sExpression, parameterValues, cts.Token).ConfigureAwait(false);
                        }
                    }
                    else {
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_DBCONNECTOR_OBJECT_NULL));
                    }
                    // Data is returned only when there is a result object and its count is above
                    // zero; the result is serialised through DataAdapter into the reply bytes.
                    if ((resultValue.Item1 != null) && resultValue.Item2 > 0) {
                        T_HSQLData hsqlData = DataAdapter.AddValues(resultValue.Item1);
                        adsReqResponse.SetReturnData(hsqlData.ByteStream);
                        adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
                    }
                    else {
                        adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
                    }
                }
                catch (Exception e) {
                    OnTcMsgEvent(this, e);
                    adsReqResponse.SetErrorState(e);
                }
                finally {
                    if (asyncDbConnector != null) {
                        asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
                        await asyncDbConnector.ConnCloseAsync(cts.Token).ConfigureAwait(false);
                    }
                }


            }

            return adsReqResponse;
        }

        /// <summary>
        /// Reads logged entries for one database symbol from a table and returns them serialised,
        /// or just Done when nothing comes back.
        /// </summary>
        public async Task<AdsReqResponse> PLCDBReadAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken) {
            AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                AsyncDBConnector? asyncDbConnector = null;
                try {
                    BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
                    // Request layout: symbol name and table name (256-length fields), database
                    // index (UInt32), then order column and order direction (Int16 each).
                    string dbSymbolName = reader.ReadString(256);
                    string tableName = reader.ReadString(256);

                    uint iIndexGrpDataDb = reader.ReadUInt32();
                    // Both ordering values are passed to the connector unchanged; their meaning is
                    // decided there.
                    short orderBy = reader.ReadInt16();
                    short orderType = reader.ReadInt16();

                    IDatabase database = ConfigurationData.DatabaseList[iIndexGrpDataDb];
                    ValueTuple<DBDataInfo?, uint> resultValue = new ValueTuple<DBDataInfo?, uint>(null, 0);
                    asyncDbConnector = CreateAsyncDbConnector(database);
                    if (asyncDbConnector != null) {
                        asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                        await asyncDbConnector.ConnOpenAsync(cts.Token).ConfigureAwait(false);
                        // The connector returns the data together with a count, and that count
                        // decides between Done_WithData and Done below.
                        resultValue = await asyncDbConnector.PLCDBReadAsync(tableName, dbSymbolName, orderBy, orderType, cts.Token).ConfigureAwait(false);
                    }
                    else {
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_DBCONNECTOR_OBJECT_NULL));
                    }
                    // Same result rule as the command path: a result object with a count above
                    // zero is serialised, anything else is a plain Done.
                    if ((resultValue.Item1 != null) && resultValue.Item2 > 0) {
                        T_HSQLData hsqlData = DataAdapter.AddValues(resultValue.Item1);
                        adsReqResponse.SetReturnData(hsqlData.ByteStream);
                        adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
                    }
                    else {
                        adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
                    }
                }
                catch (Exception e) {
                    OnTcMsgEvent(this, e);
                    adsReqResponse.SetErrorState(e);
                }
                finally {
                    if (asyncDbConnector != null) {
                        asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
                        await asyncDbConnector.ConnCloseAsync(cts.Token).ConfigureAwait(false);
                    }
                }

            }
            return adsReqResponse;
        }
#pragma warning restore S3776
    }
}
