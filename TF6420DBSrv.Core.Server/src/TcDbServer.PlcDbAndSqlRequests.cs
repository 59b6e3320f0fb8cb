/*
 * Handles ADS requests from the PLC for table reads, table creation, autolog control, SQL
 * connections, SQL commands and stored-procedure configurations. Each handler reads a fixed binary
 * layout from the request data, or takes an id from the index offset, and uses it to pick a
 * database from ConfigurationData.DatabaseList or a stored handle. It then runs the work through
 * an AsyncDBConnector and turns the result or exception into an AdsStatusReqResponse status.
 * SQLDBConOpenAsync adds an open connector to a list and returns its handle, while the command and
 * close handlers look handles up in DBConnList. SqlSpCreateNewConfig stores a parameter set in
 * SPConfigList, and SqlSpReleaseConfig removes it again.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Data;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.Errors;
using TwinCAT.Ads.Server;
using TwinCAT.TypeSystem;
using static TF6420DBSrv.DBFunctions;

namespace TF6420DBSrv.Core.Server;

public partial class TcDbServer : AdsServer, IDisposable
{
    /// <summary>
    /// Reads a specified column value within a specified Group of Data from a PLC program.
    /// </summary>
    public async Task<AdsReqResponse> PLCDBReadStructAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        // The response is sized by the PLC's read length, so any returned data stream has to fit
        // that buffer.
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        AsyncDBConnector? asyncDbConnector = null;

        try
        {
            // The request layout is a 256-byte table name, a 4-byte database id, a 2-byte order
            // type, a 51-byte order-by column and 1 pad byte (314 bytes in all). After that come
            // 51-byte column names until the data ends.
            BinaryMemoryReader memReader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
            string tableName = memReader.ReadString(256);
            uint databaseId = memReader.ReadUInt32();
            Int16 orderType = memReader.ReadInt16();
            string orderBy = memReader.ReadString(51);
            memReader.Skip(1); // Pad (1 byte)
            string columnName = string.Empty;
            List<string> columnList = new List<string>();
            while (!memReader.isEndOfMemory)
            {
                columnName = memReader.ReadString(51);
                columnList.Add(columnName);
            }

            /// Determine which database to run the simple data command
            IDatabase dbConfig = ConfigurationData.DatabaseList[databaseId];
            (DBDataInfo? dBDataInfo, uint retRows) values = (null, 0);

            // Here the connector exists only for this request. It is opened below and closed in
            // the finally block, unlike connectors kept by SQLDBConOpenAsync.
            asyncDbConnector = CreateAsyncDbConnector(dbConfig);

            if (asyncDbConnector != null)
            {
                // The handler is detached again in the finally block, so the connector keeps no
                // reference to this server after the call.
                asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                await asyncDbConnector.ConnOpenAsync(cts.Token);

                values = await asyncDbConnector.PLCDBReadStrcAsync(tableName,
                                                                   columnList,
                                                                   orderBy,
                                                                   orderType,
                                                                   cts.Token)
                                               .ConfigureAwait(false);
            }
            else
            {
                // A null connector means CreateAsyncDbConnector has nothing for this database's
                // configuration, which is reported as an unsupported database type.
                throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.ERR_UNSUPPORTED_DB_TYPE));
            }

            // Provide return value
            if ((values.dBDataInfo != null) && (values.retRows > 0))
            {
                // Data is only returned when rows came back. A null info object or zero rows both
                // end with a plain Done status and no payload.
                T_HSQLData dataStream = DataAdapter.AddValues(values.dBDataInfo);
                adsReqResponse.SetReturnData(dataStream.ByteStream);

                // Now select the status for the Callback Function
                adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
            }
            else
            {
                adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
            }
        }
        catch (Exception ex)
        {
            // Now select the status for the Callback Function
            OnTcMsgEvent(this, ex);
            // Any failure is reported to listeners first and then mapped into the response's error
            // state, so the PLC gets an error status instead of an exception.
            adsReqResponse.SetErrorState(ex);
        }
        finally
        {
            // This runs after both success and failure. The connector is null only when the
            // failure happened before it was created.
            if (asyncDbConnector != null)
            {
                asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
                await asyncDbConnector.ConnCloseAsync(cts.Token).ConfigureAwait(false);
            }
        }

        return adsReqResponse;
    }

    /// <summary>
    /// Creates a Data Table based on memory given variable info from the PLC program
    /// </summary>
    public async Task<AdsReqResponse> PLCDBTableCreateAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        AsyncDBConnector? asyncDbConnector = null;

        try
        {
            BinaryMemoryReader memReader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
            string TableName = memReader.ReadString(256);
            // Unlike the struct read, the database id comes from the ADS index offset rather than
            // from the payload, which holds only the table name and column records.
            uint databaseId = cbInfo.ADSInfo.iOffset;
            IDatabase config = ConfigurationData.DatabaseList[databaseId];
            List<ST_ColumnInfo> columnInfoList = new List<ST_ColumnInfo>();

            // Each column record is 140 bytes (51 name + 81 object type + 4 max length + 2 data
            // type + 2 attributes). A trailing remainder shorter than that is not read as a
            // column.
            while (memReader.RemainingLength >= (51 + 81 + 4 + 2 + 2))
            {
                string columnName = memReader.ReadString(51);
                string objectType = memReader.ReadString(81);
                uint maxLength = memReader.ReadUInt32();
                ushort dataTypeVal = memReader.ReadUInt16();
                // Enum.ToObject accepts any ushort, so a value with no named E_ColumnType member
                // still produces a column entry.
                E_ColumnType dataType = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), dataTypeVal);
                // Reading the attributes moves the reader to the start of the next 140-byte
                // record, even though only name, type, length and object type go into
                // ST_ColumnInfo.
                Int16 columnAttributes = memReader.ReadInt16();
                columnInfoList.Add(new ST_ColumnInfo(columnName, dataType, maxLength, objectType));
            }

            asyncDbConnector = CreateAsyncDbConnector(config);

            if (asyncDbConnector != null)
            {
                asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                await asyncDbConnector.ConnOpenAsync(cts.Token).ConfigureAwait(false);

                await asyncDbConnector.PLCDBTableCreateAsync(TableName, columnInfoList, cts.Token).ConfigureAwait(false);
            }
            else
            {
                throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.ERR_UNSUPPORTED_DB_TYPE));
            }

            // Done is set only when creation did not throw, because any exception skips straight
            // to the catch block.
            adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        finally
        {
            if (asyncDbConnector != null)
            {
                asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
                await asyncDbConnector.ConnCloseAsync(cts.Token).ConfigureAwait(false);
            }
        }

        return adsReqResponse;
    }

    /// <summary>
    /// Handles autolog switching between On / Off / and autolog a Specific Group
    /// </summary>
    public async Task<AdsReqResponse> PLCAutologAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        BinaryMemoryReader memReader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);

        // The group id is always read from the first 4 bytes, but only mode 2 uses it.
        UInt32 AutoLogGrpID = memReader.ReadUInt32();

        try
        {
            // The index offset selects the action. 0 starts autologging, 1 stops it and 2 autologs
            // a single group. Any other offset changes nothing but still answers Done.
            switch (cbInfo.ADSInfo.iOffset)
            {
                case 0:     // AutoLog MODE
                    // Re-sending mode 0 while already in autolog mode does nothing. The state
                    // switches only when InitAsync reports success, so a failed init leaves the
                    // previous state in place.
                    if (LocalTcDbSrvState != TcDbSrvState.AutologMode)
                    {
                        if (await _autologController.InitAsync(false, cts.Token).ConfigureAwait(false))
                        {
                            await _autologController.StartAsync(cts.Token).ConfigureAwait(false);
                            LocalTcDbSrvState = TcDbSrvState.AutologMode;
                        }
                    }
                    break;
                case 1:     // IDLE MODE
                    // Stopping is only attempted when the server is in autolog mode, so an idle
                    // server answers Done without calling the controller.
                    if (LocalTcDbSrvState == TcDbSrvState.AutologMode)
                    {
                        await _autologController.StopAsync(cts.Token).ConfigureAwait(false);
                        LocalTcDbSrvState = TcDbSrvState.Idle;
                    }
                    break;
                case 2:     // AutoLog A Specific Group ID used.
                    // Unlike mode 0, this branch runs even when autologging is already active,
                    // re-initialising the controller for just the one group id.
                    if (await _autologController.InitAsync(new UInt32[] { AutoLogGrpID }, cts.Token).ConfigureAwait(false))
                    {
                        await _autologController.StartAsync(false, new UInt32[] { AutoLogGrpID }, cts.Token).ConfigureAwait(false);
                        LocalTcDbSrvState = TcDbSrvState.AutologMode;
                    }
                    break;
            }

            adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        return adsReqResponse;
    }

    public async Task<AdsReqResponse> SQLDBConOpenAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // The handle is written into a buffer of the PLC's read length, so any bytes past the
        // first four stay zero.
        var returnData = new byte[adsReqResponse.ReturnData.Length];

        try
        {
            // The database id is the first 4 bytes of the payload, read in the host's byte order.
            uint databaseId = BitConverter.ToUInt32(cbInfo.Data.Span);
            uint AsyncDbConnectorHandle = 0;

            IDatabase config = ConfigurationData.DatabaseList[databaseId];
            AsyncDBConnector? asyncDbConnector = CreateAsyncDbConnector(config);

            if (asyncDbConnector != null)
            {
                // The connection is opened and kept in the connector list rather than closed here.
                // It stays open for later command requests until a close request removes it.
                await asyncDbConnector.ConnOpenAsync(cts.Token).ConfigureAwait(false);
                AsyncDbConnectorHandle = _DbConnectorList.Add(asyncDbConnector);
            }
            else
            {
                throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.ERR_UNSUPPORTED_DB_TYPE));
            }

            // The handle goes into the first 4 bytes of the reply. For example, handle 3 becomes
            // bytes 03 00 00 00 on a little-endian host.
            BitConverter.GetBytes(AsyncDbConnectorHandle).CopyTo(returnData, 0);
            adsReqResponse.SetReturnData(returnData);
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }

        return adsReqResponse;
    }

    public async Task<AdsReqResponse> SqlDbConClose(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // The handle is the first 4 bytes of the payload, as returned by the open request.
            uint dBConHandle = BitConverter.ToUInt32(cbInfo.Data.Span);

            // An async connector is tried first. If the handle does not belong to one, a
            // synchronous DBConnector with that handle is closed instead, and an unknown handle
            // closes nothing.
            AsyncDBConnector? asyncDbConnector = DBConnList.GetAsyncDbConnector(dBConHandle);
            if (asyncDbConnector != null)
            {
                await asyncDbConnector.ConnCloseAsync(cts.Token);
            }
            else
            {
                DBConnector? dBConnector = DBConnList.GetDbConnector(dBConHandle);
                if (dBConnector != null)
                {
                    dBConnector.ConnClose();
                }
            }
            // The removal later on will trigger Garbage Collection within the connection class.
            if (!DBConnList.TryRemove(dBConHandle, out object? obj))
            {
                // Failing to remove the handle is only logged at debug level, and the request
                // still ends with Done.
                _consoleLogger.LogDebug("Connection could not be removed from connection list.");
            }

            adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }

        return adsReqResponse;
    }

    /// <summary>
    /// Generic interface for SQL data read functions by the PLC
    /// </summary>
    public async Task<AdsReqResponse> SqlCmdAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Read lists are being sent within one single message; the no-data-return group only runs the command
        bool isReadList = (cbInfo.ADSInfo.iGroup == DBSrvIndexGroup.SQLCMDSIMPLEONLY);
        // The connection handle comes from the ADS index offset, while the whole payload is the
        // command string.
        uint dBConHandle = cbInfo.ADSInfo.iOffset;
        AsyncDBConnector? asyncDbConnector = null;

        try
        {
            PrimitiveTypeMarshaler typeMarshaler = new PrimitiveTypeMarshaler(s_adsEncoding);
            string selectCmd = string.Empty;
            typeMarshaler.Unmarshal(cbInfo.Data.Span, out selectCmd);

            // The connection is looked up but not opened or closed here, since its lifetime is
            // tied to the open and close requests.
            asyncDbConnector = DBConnList.GetAsyncDbConnector(dBConHandle);
            if (asyncDbConnector != null)
            {
                asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                // The flag set from the index group is passed straight to the connector, which
                // decides whether rows are read back.
                var values = await asyncDbConnector.SQLAsync(selectCmd, isReadList, cts.Token).ConfigureAwait(false);

                if ((values.dataInfo != null) && (values.rowCount > 0))
                {
                    T_HSQLData dataStream = DataAdapter.AddValues(values.dataInfo);
                    adsReqResponse.SetReturnData(dataStream.ByteStream);

                    // Now select the status for the Callback Function
                    adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
                }
                else
                {
                    adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
                }
            }
            else { throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.ERR_UNSUPPORTED_DB_TYPE)); }
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        finally
        {
            // Only the event handler is removed. The connector itself stays open in DBConnList.
            if (asyncDbConnector != null) asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
        }
        return adsReqResponse;
    }

    public Task<AdsReqResponse> SqlSpCreateNewConfig(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsReqResponse adsReqResponse = new AdsReqResponse(cbInfo.ADSInfo.readLength);
        List<ST_StoredProcedureParameter> storedProcedureParameterList = new List<ST_StoredProcedureParameter>();
        byte[] result = new byte[cbInfo.ADSInfo.readLength];
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // The layout is a 256-byte procedure name, a 4-byte connection handle and 4 skipped
            // bytes. These are followed by 60-byte parameter records (2 type + 2 data type + 4
            // value size + 51 name + 1 pad) until the data ends.
            BinaryMemoryReader memReader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
            string storedPocName = memReader.ReadString(256);
            uint dbConnHandle = memReader.ReadUInt32();
            memReader.Skip(4);

            while (!memReader.isEndOfMemory)
            {
                ST_StoredProcedureParameter storedProcedureParameter = default;
                // Enum.ToObject turns any Int16 into the enum type, including values with no named
                // member.
                storedProcedureParameter.eParameterType = (E_SPParameterType)Enum.ToObject(typeof(E_SPParameterType), memReader.ReadInt16());
                storedProcedureParameter.eParameterDataType = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), memReader.ReadInt16());
                storedProcedureParameter.nParameterValueSize = memReader.ReadUInt32();
                storedProcedureParameter.sParameterName = memReader.ReadString(51);
                memReader.Skip(1);
                storedProcedureParameterList.Add(storedProcedureParameter);
            }

            // The new entry's handle from SPConfigList is written into the first 4 bytes of the
            // reply for the PLC to use in later calls.
            BitConverter.GetBytes(SPConfigList.Add(new StoredProcedureConfig(storedPocName, dbConnHandle, storedProcedureParameterList))).CopyTo(result, 0);
        }
        catch (Exception ex)
        {
            // An exception is only raised as a message event. The response carries no error state,
            // and the result buffer is still returned.
            OnTcMsgEvent(this, ex);
        }

        adsReqResponse.SetReturnData(result);
        return Task.FromResult(adsReqResponse);
    }

    public Task<AdsReqResponse> SqlSpReleaseConfig(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsReqResponse adsReqResponse = new AdsReqResponse(0);
        List<ST_StoredProcedureParameter> storedProcedureParameterList = new List<ST_StoredProcedureParameter>();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // The handle is the first 4 bytes of the payload, read in native byte order. A payload
            // shorter than 4 bytes throws and lands in the catch block.
            var spHandle = MemoryMarshal.Read<uint>(cbInfo.Data.Span[..4]);
            
            var value = SPConfigList.GetValue(spHandle);
            // The parameter list is emptied before the entry is removed from SPConfigList.
            value.SPParameterList.Clear();
            SPConfigList.Remove(spHandle);
        }
        catch (Exception ex)
        {
            // As with config creation, a failure here is only raised as an event, and the PLC
            // receives the empty response either way.
            OnTcMsgEvent(this, ex);
        }
        
        return Task.FromResult(adsReqResponse);
    }

    /// <summary>
    /// Stored procedures with parameter type check done by Server
    /// </summary>
    public async Task<AdsReqResponse> SqlStoredProceduresAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        // The index group chooses the overload arguments. SQLSTOREDPROCONLY uses byte alignment 1
        // with data, SQLSTOREDPROC uses 8 with data, and SQLSTOREDPROCVOID uses 8 without data.
        switch (cbInfo.ADSInfo.iGroup)
        {
            case DBSrvIndexGroup.SQLSTOREDPROCONLY:
                return await SqlStoredProceduresAsync(cbInfo,
                                                      byteAlign: 1,
                                                      withData: true,
                                                      cancellationToken: cancellationToken)
                                                    .ConfigureAwait(false);

            // Stored procedure with parameter type check done by PLC
            case DBSrvIndexGroup.SQLSTOREDPROC:
                return await SqlStoredProceduresAsync(cbInfo,
                                                      byteAlign : 8,
                                                      withData : true ,
                                                      cancellationToken : cancellationToken)
                                                    .ConfigureAwait(false);

            // Stored procedure with Datakey
            case DBSrvIndexGroup.SQLSTOREDPROCVOID:
                return await SqlStoredProceduresAsync(cbInfo,
                                                      byteAlign: 8,
                                                      withData: false ,
                                                      cancellationToken : cancellationToken)
                                                    .ConfigureAwait(false);
            default:
                // Any other index group is answered with DeviceServiceNotSupported and never
                // reaches the database.
                return new AdsStatusReqResponse() { ADSReturnCode = TwinCAT.Ads.AdsErrorCode.DeviceServiceNotSupported };
        }
    }
}
