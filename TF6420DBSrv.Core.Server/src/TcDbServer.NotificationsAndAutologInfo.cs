/*
 * Builds the byte payloads for two kinds of ADS device notifications. It also answers two
 * read/write requests: one lists the state of each autolog entry, and one creates a database from
 * a packed description. The notification senders take a TcDBSrvNotification as their state object.
 * They pack counts and statistics into a buffer of the subscribed read length and send one sample,
 * bounded by the configured command timeout. The request handlers run under a token linked to the
 * caller's. They report failures from their body through the message events and still return a
 * response object.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;

using TwinCAT.Ads;
using TwinCAT.Ads.Server;

using TF6420DBSrv.Errors;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DatabaseTypes.Core;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TwinCAT.Ads.Abstractions;
using TF6420DBSrv.Core.Server.Autolog;

namespace TF6420DBSrv.Core.Server
{
    public partial class TcDbServer : AdsServer, IDisposable
    {


        /// <summary>
        /// Reports the database connection count for the notification's index offset, plus autolog
        /// entries that are connected and autolog entries with an active transaction, so an entry
        /// that is both adds two. Errors inside the try end as a warning message rather than an
        /// exception.
        /// </summary>
        private async Task SendNotification(object state)
        {

            using CancellationTokenSource cancellationTokenSource = 
                new(TimeSpan.FromSeconds(ConfigurationData.DBSrvSettings.DBCommandTimeout));

            // The cast sits outside the try, so a state of another type escapes to the caller. A
            // null state instead fails on the next member access inside the try and becomes a
            // warning.
            TcDBSrvNotification notificationInfo = (TcDBSrvNotification)state;


            try
            {

                List<NotificationDataSample> samples = new();

                // 1. Number of Connections
                int noDbConnections = DBConnList.DBConnCount(notificationInfo.ADSInfo.iOffset);
                if (_autologController.AutoLogEntryList.Any())
                {
                    // Example: 2 database connections and three autolog entries, two of them
                    // connected and one of those with an active transaction, give 2 + 2 + 1 = 5.
                    noDbConnections += _autologController.AutoLogEntryList
                        .Count(e => e.Value.Connected == true);

                    noDbConnections += _autologController.AutoLogEntryList
                        .Count(e => e.Value.TransactionActive == true);
                }

                // The buffer has exactly the subscribed read length. The count fills its first
                // four bytes in the machine's byte order and any further bytes stay zero. A length
                // below four makes CopyTo throw, which ends as a warning.
                Memory<byte> dataArray = new Memory<byte>(new byte[notificationInfo.ADSInfo.readLength]);
                BitConverter.GetBytes(noDbConnections).CopyTo(dataArray.Span);

                NotificationDataSample item = new(notificationInfo.Handle, dataArray);
                samples.Add(item);

                // send the notification
                await SendNotificationAsync(notificationInfo.ADSInfo, samples, cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Only the message is forwarded; the exception type and stack are dropped and the
                // returned task completes normally.
                OnTcMsgWarningEvent(this, e.Message);
            }
        }

        /// <summary>
        /// Sends a 44-byte layout of server statistics: restart time as DateTime ticks, thread-pool
        /// thread count, a script count written as zero, ADS request count, received- and sent-data
        /// counters, and the connection count. Bytes past offset 44 stay zero. A read length under
        /// 44 makes a slice throw inside the try, which ends as a warning.
        /// </summary>
        private async Task SendServerInfoNotification(object state)
        {

            using CancellationTokenSource cancellationTokenSource =
                new(TimeSpan.FromSeconds(ConfigurationData.DBSrvSettings.DBCommandTimeout));


            TcDBSrvNotification notificationInfo = (TcDBSrvNotification)state;


            try
            {

                List<NotificationDataSample> samples = new();

                // last restart
                DateTime lastRestart = _statistic.LastRestart;

                // active threads
                int activeThreads = ThreadPool.ThreadCount;

                // active scripts
                int activeScripts = 0;

                // ads requests
                ulong adsrequests = _statistic.ADSRequests;

                // ads rec data
                ulong receiveData = _statistic.ReceiveData;

                // ads send data
                ulong sendData = _statistic.SendData;

                // no connections
                int noConnections = DBConnList.Count;

                // Unlike SendNotification, every autolog entry counts once here whether or not it
                // is connected. For example, 3 configured connections and 2 autolog entries give
                // 5.
                if (_autologController.AutoLogEntryList.Count > 0)
                {
                    noConnections += _autologController.AutoLogEntryList.Count;
                }


                Memory<byte> dataArray = new Memory<byte>(new byte[notificationInfo.ADSInfo.readLength]);
                // Ticks count 100-nanosecond intervals and drop the DateTime kind, so whether
                // LastRestart is local or UTC is not carried in the payload.
                BitConverter.GetBytes(lastRestart.Ticks).CopyTo(dataArray.Span.Slice(0, 8));
                BitConverter.GetBytes(activeThreads).CopyTo(dataArray.Span.Slice(8, 4));
                BitConverter.GetBytes(activeScripts).CopyTo(dataArray.Span.Slice(12, 4));
                BitConverter.GetBytes(adsrequests).CopyTo(dataArray.Span.Slice(16, 8));
                BitConverter.GetBytes(receiveData).CopyTo(dataArray.Span.Slice(24, 8));
                BitConverter.GetBytes(sendData).CopyTo(dataArray.Span.Slice(32, 8));
                // The offsets follow from the field sizes: 8+4+4+8+8+8 puts the connection count
                // at 40, and the layout ends at 44.
                BitConverter.GetBytes(noConnections).CopyTo(dataArray.Span.Slice(40, 4));


                NotificationDataSample item = new NotificationDataSample(
                    notificationInfo.Handle,
                    dataArray);
                samples.Add(item);

                // send the notification
                await SendNotificationAsync(notificationInfo.ADSInfo, samples, cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                OnTcMsgWarningEvent(this, e.Message);
            }
        }



        /// <summary>
        /// Answers a read with one record per autolog entry, in the collection's enumeration order.
        /// Each record holds the group ID, cycle count, error code value, error type as a 16-bit
        /// value, the error flag as one byte, and a valid-data byte that is always 1. The stream
        /// starts with the read length as capacity but grows if the records need more.
        /// </summary>
        private async Task<AdsReqResponse> RequestAutoLogInfo(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {

            var response = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            using var cancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            using (MemoryStream data = new MemoryStream((int)cbInfo.ADSInfo.readLength))
            {
                try
                {
                    foreach (AutoLogEntry autoLogEntry in _autologController.AutoLogEntryList.Values)
                    {

                        // Cancellation raised here or in a write is caught below, so SetReturnData
                        // is skipped and no partial record list is attached.
                        cancellationTokenSource.Token.ThrowIfCancellationRequested();

                        await data.WriteAsync(BitConverter.GetBytes(autoLogEntry.AutoLogGroup.ID), cancellationTokenSource.Token);
                        await data.WriteAsync(BitConverter.GetBytes(autoLogEntry.CycleCount), cancellationTokenSource.Token);
                        await data.WriteAsync(BitConverter.GetBytes(autoLogEntry.hErrorCode.Value), cancellationTokenSource.Token);
                        await data.WriteAsync(BitConverter.GetBytes((Int16)autoLogEntry.ErrorType), cancellationTokenSource.Token);
                        await data.WriteAsync(BitConverter.GetBytes(autoLogEntry.bError), cancellationTokenSource.Token);
                        await data.WriteAsync(BitConverter.GetBytes((true)), cancellationTokenSource.Token); // Validdata Flag
                    }

                    // With no autolog entries this passes an empty array.
                    response.SetReturnData(data.ToArray());
                }
                catch (Exception e)
                {
                    // The error goes only to the message event; the response is returned with no
                    // error state set, unlike CreateAsyncDb.
                    OnTcMsgEvent(this, e);
                }
            }

            return response;
        }

        /// <summary>
        /// Parses a packed database description from the request data, builds an async connector
        /// for it and asks it to create the database, answering with a status response. After a
        /// 16-bit version and a 16-bit type, the layout depends on the type, and each string is
        /// read with a length of 256. The fields read for each type and their order must match what
        /// the client packs.
        /// </summary>
        private async Task<AdsReqResponse> CreateAsyncDb(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {

            var response = new AdsStatusReqResponse();

            using var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            AsyncDBConnector? AsyncDBConn = null;

            try
            {

                // the information structure
                IDatabase db = new Database();

                // set the data
                BinaryMemoryReader data = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);

                // The version is read only to move past it; no branch depends on it.
                data.ReadInt16(); // version

                // Enum.ToObject accepts any 16-bit value, including ones with no named member. An
                // unknown type therefore reaches the default branch instead of failing here.
                db.DBType = (E_DatabaseType)Enum.ToObject(typeof(E_DatabaseType), data.ReadInt16());
                switch (db.DBType)
                {
                    // MS_Server reads only server name, password and the authentication flag.
                    case E_DatabaseType.MS_Server:
                        db.ServerName = data.ReadString(256);
                        db.Password = data.ReadString(256);
                        db.Authentication = data.ReadBoolean();

                        break;
                    case E_DatabaseType.Database_OleDB:
                        db.ServerName = data.ReadString(256);
                        db.Provider = data.ReadString(256);
                        db.DatabaseName = data.ReadString(256);
                        db.UserID = data.ReadString(256);
                        db.Password = data.ReadString(256);
                        db.Authentication = data.ReadBoolean();

                        // An empty or missing provider leaves no known driver type; otherwise the
                        // driver type stays as Database sets it.
                        if (string.IsNullOrEmpty(db.Provider) == true)
                        {
                            // without a provider no driver type is known
                            db.DriverType = E_DriverType.Unknown;
                        }
                        break;
                    case E_DatabaseType.MongoDb:
                        db.ServerName = data.ReadString(256);
                        db.Provider = data.ReadString(256);

                        break;
                    case E_DatabaseType.NET_MySQL:
                    // These two types share one layout, with a 32-bit port between database name
                    // and user ID.
                    case E_DatabaseType.NpgSql_Postgres:
                        db.ServerName = data.ReadString(256);
                        db.DatabaseName = data.ReadString(256);
                        db.Port = data.ReadUInt32();
                        db.UserID = data.ReadString(256);
                        db.Password = data.ReadString(256);
                        db.Authentication = data.ReadBoolean();

                        break;
                    case E_DatabaseType.XML:
                        db.ServerName = data.ReadString(256);
                        db.Scheme = data.ReadString(256);
                        db.DatabaseName = data.ReadString(256);

                        break;
                    case E_DatabaseType.ASCII:
                        db.ServerName = data.ReadString(256);
                        db.ASCIISeparator = data.ReadString(256);

                        // Older clients end the ASCII block after the separator, so the extra
                        // fields are read only when bytes remain.
                        if (data.isEndOfMemory == false)
                        {
                            // for backward compatibility
                            db.OLDASCIIFormat = data.ReadBoolean();
                            // This flag is consumed so that the following value type field is read
                            // from the right position, but it is not stored.
                            _ = data.ReadBoolean();
                            db.DBValueType = (E_ValueType)data.ReadInt16();
                        }

                        break;
                    case E_DatabaseType.SQLite:
                        db.ServerName = data.ReadString(256);
                        db.Password = data.ReadString(256);
                        db.Authentication = data.ReadBoolean();
                        break;
                    case E_DatabaseType.InfluxDb:
                        // the InfluxDB description as ConfigAdd reads it
                        db.ServerName = data.ReadString(256);
                        db.DatabaseName = data.ReadString(256);
                        db.Port = data.ReadUInt32();
                        db.UserID = data.ReadString(256);
                        db.Password = data.ReadString(256);
                        db.SslCertFilePath = data.ReadString(256);
                        db.SslCertPassword = data.ReadString(256);
                        db.AuthenticationMechanism = (E_AuthenticationMechanism)data.ReadInt16();
                        // InfluxDb sends no separate authentication flag; authentication is on for
                        // any mechanism other than None.
                        db.Authentication = db.AuthenticationMechanism != E_AuthenticationMechanism.None;
                        break;

                    default:
                        // An unhandled type becomes the device-invalid-data ADS error converted to
                        // an HRESULT, and is answered as an error state below.
                        throw new TcDBSrvException(ErrorConverter.ADSError_TO_HRESULT((int)AdsErrorCode.DeviceInvalidData));
                }

                // A null connector means no driver could be configured for this description, which
                // is reported below as an internal error.
                AsyncDBConn = CreateAsyncDbConnector(db);

                if (AsyncDBConn != null)
                {
                    // The linked token lets the caller's cancellation stop the creation; an
                    // OperationCanceledException is handled like any other failure.
                    await AsyncDBConn.CreateDatabaseAsync(cancellationTokenSource.Token);

                }
                else
                {
                    throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((UInt16)TcDbSrvInternalErr.COULD_NO_CONFIG_DB_DRV));
                }
                // Done is set only after the database was created without an exception.
                response.Status = AdsStatusReqResponse.E_Status.Done;
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                // The exception becomes the response's error state after the message event;
                // nothing is rethrown.
                response.SetErrorState(e);
            }

            return response;
        }
    }

}
