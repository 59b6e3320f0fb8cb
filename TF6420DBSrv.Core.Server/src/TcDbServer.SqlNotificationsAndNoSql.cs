using System.Runtime.InteropServices;
using TF6420DBSrv.ADSCommunication;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Data;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.Errors;
using TwinCAT.Ads.Server;
using TwinCAT.TypeSystem;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// Handlers the dispatchers name: structure verification, SQL change
/// notifications, NoSQL commands, reading results as text and the autolog error notification.
/// Like SqlCmdAsync, a request names an open connection by its handle.
/// </summary>
public partial class TcDbServer
{
    /// <summary>
    /// Verifies the PLC structure a stored result is read into. Data: UInt32 result handle, then
    /// per column an ST_VerifyDataInfo in its field order: Int32 size, 81-byte type name, Int16
    /// decimal places. The layout is kept for the result, so following reads are shaped like the
    /// structure; the reply holds one Int16 E_VerifyResult per column.
    /// </summary>
    private Task<AdsReqResponse> SqlDbVerifyStrct(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        try
        {
            BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
            uint h_DataSet = reader.ReadUInt32();
            DBDataInfo info = DataAdapter.GetDBDataInfo(h_DataSet) ?? throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));
            List<ST_VerifyDataInfo> verifyInfo = new List<ST_VerifyDataInfo>();
            while (!reader.isEndOfMemory)
            {
                ST_VerifyDataInfo column = new ST_VerifyDataInfo();
                column.Size = reader.ReadInt32();
                column.Type = reader.ReadString(81);
                column.Decimalplaces = reader.ReadInt16();
                column.Result = E_VerifyResult.e_check_OK;
                if (verifyInfo.Count >= info.Schema.Count)
                    column.Result = E_VerifyResult.e_check_Failed;
                else if (!string.Equals(info.Schema[verifyInfo.Count].sType, column.Type, StringComparison.OrdinalIgnoreCase))
                    column.Result = E_VerifyResult.e_check_TypeWarning;
                else if (info.Schema[verifyInfo.Count].nLength > column.Size)
                    column.Result = E_VerifyResult.e_check_SizeWarning;
                verifyInfo.Add(column);
            }
            DataAdapter.SetVerifyData(h_DataSet, verifyInfo);
            adsReqResponse.SetReturnData(verifyInfo.SelectMany(v => BitConverter.GetBytes((short)v.Result)).ToArray());
            adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        return Task.FromResult<AdsReqResponse>(adsReqResponse);
    }

    /// <summary>
    /// Opens a connection for SQL change notifications. Data: UInt32 DBID; the reply holds the
    /// connection handle.
    /// </summary>
    private Task<AdsReqResponse> SqlSelectNotificationConnectAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        return SQLDBConOpenAsync(cbInfo, cancellationToken);
    }

    /// <summary>
    /// Starts a notification query on an open connection. Data: UInt32 connection handle, UInt32
    /// sample count, UInt32 cycle time (ms), then the command text. The query runs until it is
    /// done or stopped; its rows (stored, as the header of a SQL result) and its status are sent
    /// as device notifications to the subscribers of ADSNOTIFI_SELECTNotification /
    /// ADSNOTIFI_SELECTNotificationStatus whose index offset is the connection handle.
    /// </summary>
    private Task<AdsReqResponse> SqlSelectNotificationStartAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        try
        {
            uint dBConHandle = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(0, 4));
            uint sampleCount = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(4, 4));
            uint cycleTime = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(8, 4));
            new PrimitiveTypeMarshaler(s_adsEncoding).Unmarshal(cbInfo.Data.Span.Slice(12), out string sCmd);

            AsyncDBConnector asyncDbConnector = DBConnList.GetAsyncDbConnector(dBConHandle) ?? throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));
            TcDBSrvNotification statusTarget = _NotificationList.Find(ADSSrvConstants.ADSNOTIFI_SELECTNotificationStatus, dBConHandle);
            TcDBSrvNotification dataTarget = _NotificationList.Find(ADSSrvConstants.ADSNOTIFI_SELECTNotification, dBConHandle);
            asyncDbConnector.SQLDataNotification += AsyncDbConnector_SQLDataNotification;
            asyncDbConnector.SQLStatusNotification += AsyncDbConnector_SQLStatusNotification;
            _ = Task.Run(async () =>
            {
                try
                {
                    await asyncDbConnector.SQLNotificationAsync(statusTarget, dataTarget, sampleCount, cycleTime, sCmd, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    OnTcMsgEvent(this, ex);
                }
                finally
                {
                    asyncDbConnector.SQLDataNotification -= AsyncDbConnector_SQLDataNotification;
                    asyncDbConnector.SQLStatusNotification -= AsyncDbConnector_SQLStatusNotification;
                }
            });
            adsReqResponse.Status = AdsStatusReqResponse.E_Status.Running;
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        return Task.FromResult<AdsReqResponse>(adsReqResponse);
    }

    /// <summary>
    /// Stops the notification query of a connection and closes it. Data: UInt32 connection handle.
    /// </summary>
    private async Task<AdsReqResponse> SqlSelectNotificationStopAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        try
        {
            uint dBConHandle = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(0, 4));
            AsyncDBConnector asyncDbConnector = DBConnList.GetAsyncDbConnector(dBConHandle) ?? throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));
            await asyncDbConnector.SQLNotificationStopAsync(cancellationToken).ConfigureAwait(false);
            await asyncDbConnector.ConnCloseAsync(cancellationToken).ConfigureAwait(false);
            DBConnList.TryRemove(dBConHandle, out _);
            adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        return adsReqResponse;
    }

    private void AsyncDbConnector_SQLDataNotification(object sender, SqlDataNotificationEventArgs e)
    {
        if (sender is TcDBSrvNotification target && e.Data != null)
        {
            byte[] data = DataAdapter.AddValues(e.Data).ByteStream;
            _ = SendNotificationAsync(target.ADSInfo, new List<NotificationDataSample> { new NotificationDataSample(target.Handle, data) }, CancellationToken.None);
        }
    }

    private void AsyncDbConnector_SQLStatusNotification(object sender, SqlStatusNotificationEventArgs e)
    {
        if (sender is TcDBSrvNotification target)
        {
            byte[] data = new byte[8];
            BitConverter.GetBytes(e.Samples).CopyTo(data, 0);
            data[4] = Convert.ToByte(e.Running);
            data[5] = Convert.ToByte(e.Cancel);
            data[6] = Convert.ToByte(e.Done);
            data[7] = Convert.ToByte(e.Error);
            _ = SendNotificationAsync(target.ADSInfo, new List<NotificationDataSample> { new NotificationDataSample(target.Handle, data) }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs a NoSQL command on an open connection. Data: the command as the database takes it;
    /// the result is stored like a SQL result and its header returned.
    /// </summary>
    private async Task<AdsReqResponse> NoSqlCmdAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        AsyncDBConnector asyncDbConnector = null;
        try
        {
            asyncDbConnector = DBConnList.GetAsyncDbConnector(cbInfo.ADSInfo.iOffset) ?? throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));
            asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
            var values = await asyncDbConnector.NoSQL_CmdAsync(cbInfo.Data.ToArray(), cancellationToken).ConfigureAwait(false);
            if ((values.dataInfo != null) && (values.rowCount > 0))
            {
                byte[] header = DataAdapter.AddValues(values.dataInfo).ByteStream;
                // A document result is stored as one query object; the record count is the
                // number of documents it finds.
                if (values.dataInfo.DataInfoType == DBFunctions.E_DataInfoType.MongoBson)
                    BitConverter.GetBytes(values.rowCount).CopyTo(header, 4);
                adsReqResponse.SetReturnData(header);
                adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
            }
            else
            {
                adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
            }
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        finally
        {
            if (asyncDbConnector != null) asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
        }
        return adsReqResponse;
    }

    /// <summary>
    /// Creates a collection on an open connection. Data: the collection name.
    /// </summary>
    private async Task<AdsReqResponse> NoSqlCreateCollectionAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        try
        {
            AsyncDBConnector asyncDbConnector = DBConnList.GetAsyncDbConnector(cbInfo.ADSInfo.iOffset) ?? throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));
            new PrimitiveTypeMarshaler(s_adsEncoding).Unmarshal(cbInfo.Data.Span, out string collectionName);
            await asyncDbConnector.NoSQL_CreateCollectionAsync(collectionName, cancellationToken).ConfigureAwait(false);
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
    /// Schema of a collection on an open connection. Data: Int32 start index, then the collection
    /// name.
    /// </summary>
    private async Task<AdsReqResponse> NoSqlGetCollectionSchemaAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        try
        {
            AsyncDBConnector asyncDbConnector = DBConnList.GetAsyncDbConnector(cbInfo.ADSInfo.iOffset) ?? throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));
            int startIndex = MemoryMarshal.Read<int>(cbInfo.Data.Span.Slice(0, 4));
            new PrimitiveTypeMarshaler(s_adsEncoding).Unmarshal(cbInfo.Data.Span.Slice(4), out string collectionName);
            using MemoryStream schema = await asyncDbConnector.NoSQL_CollectionSchemaAsync(collectionName, startIndex, cancellationToken).ConfigureAwait(false);
            if (schema != null && schema.Length > 0)
            {
                adsReqResponse.SetReturnData(schema.ToArray());
                adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
            }
            else
            {
                adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
            }
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        return adsReqResponse;
    }

    /// <summary>
    /// Reads records of a stored result as text (documents as JSON). Data: UInt32 result handle,
    /// UInt32 start index, UInt32 record count, UInt32 maximum document length.
    /// </summary>
    private Task<AdsReqResponse> ReadDataAsStream(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
    {
        AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
        try
        {
            uint h_DataSet = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(0, 4));
            uint startIndex = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(4, 4));
            uint recordCount = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(8, 4));
            uint maxDocumentLength = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(12, 4));
            byte[] output = new byte[adsReqResponse.ReturnData.Length];
            DataAdapter.ReadRawValuesAsString(h_DataSet, startIndex, recordCount, (uint)output.Length, maxDocumentLength, ConfigurationData.DBSrvSettings.MaxStringLength, ConfigurationData.DBSrvSettings.MaxByteArrayLength, ConfigurationData.DBSrvSettings.DBNULLAllowed, _configurationFile.ApplicationSettings.JsonWriterSettings, ref output);
            adsReqResponse.SetReturnData(output);
            adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
        }
        catch (Exception ex)
        {
            OnTcMsgEvent(this, ex);
            adsReqResponse.SetErrorState(ex);
        }
        return Task.FromResult<AdsReqResponse>(adsReqResponse);
    }

    /// <summary>
    /// Sends the autolog status records (as RequestAutoLogInfo) to the subscriber. Failures are
    /// logged as warnings.
    /// </summary>
    private async Task AutologErrorAdapterNotificationTimerAsync(object state)
    {
        TcDBSrvNotification notificationInfo = (TcDBSrvNotification)state;
        try
        {
            AdsReqResponse autologInfo = await RequestAutoLogInfo(new ReadWriteCallbackInfo(ReadOnlyMemory<byte>.Empty, notificationInfo.ADSInfo), CancellationToken.None).ConfigureAwait(false);
            List<NotificationDataSample> samples = new() { new NotificationDataSample(notificationInfo.Handle, autologInfo.GetBytes()) };
            await SendNotificationAsync(notificationInfo.ADSInfo, samples, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            OnTcMsgWarningEvent(this, e.Message);
        }
    }
}
