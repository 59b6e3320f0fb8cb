/*
 * Handles the legacy TC2 ADS interface of the database server. The read, write and read-write
 * dispatchers decide which requests are accepted from the license state and the local ADS state,
 * then route each request by index group to a handler. Blocking handlers run on the thread pool,
 * and their errors are collected into one ADS error code that replaces the reply data when set.
 * The dispatchers share handle tables, a record store and an invoke-key counter, all created by
 * InitTc2Api, which must run before any dispatch. Select results are parked under a key in the
 * read-write path and fetched again through the read path.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;

using TwinCAT.Ads;
using TwinCAT.Ads.Server;

namespace TF6420DBSrv.Core.Server
{
    public partial class TcDbServer : AdsServer, IDisposable
    {
        #region Send notification

        /// <summary>
        /// Counts only the size of the first sample in the send statistic, so the list needs at
        /// least one element or indexing throws. All samples are packed into a single stamp, which
        /// matches the stamp count of 1 passed in the notification request.
        /// </summary>
        private async Task<AdsErrorCode> SendNotificationAsync(ST_ADSInfo adsInfo, List<NotificationDataSample> samples, CancellationToken cancellation)
        {
            this._statistic.SendData += (ulong)samples[0].SampleSize;

            var samplesStamp = new[]
            {
                new NotificationSamplesStamp(samples.ToArray())
            };

            // Resets the counter once it reaches uint.MaxValue. The following increment therefore
            // yields 1, so after the first cycle IDs run 1..uint.MaxValue and 0 is not sent from
            // here.
            if (this.notificationInvokeID >= uint.MaxValue)
            {
                this.notificationInvokeID = 0;
            }

            this.notificationInvokeID++;

            return await this.DeviceNotificationRequestAsync(adsInfo.addr, this.notificationInvokeID, 1, samplesStamp, cancellation);
        }

        /// <summary>
        /// Waits for a response task that was started elsewhere and serialises it with GetBytes.
        /// The byte count is added to the send statistic before the reply goes out with the
        /// response's own ADS return code, so a handler error reaches the client as that code
        /// alongside the data.
        /// </summary>
        private async Task<AdsErrorCode> SendReadResponseAsync(AmsAddress rAddr, uint invokeId, Task<ADSCommunication.Core.AdsReqResponse> task, CancellationToken ct)
        {
            var response = await task.ConfigureAwait(false);
            var data = response.GetBytes().AsMemory();
            this._statistic.SendData += (ulong)data.Length;
            return await this.ReadResponseAsync(rAddr, invokeId, response.ADSReturnCode, data, ct);
        }

        private async Task<AdsErrorCode> SendReadWriteResponseAsync(AmsAddress rAddr, uint invokeId, Task<ADSCommunication.Core.AdsReqResponse> task, CancellationToken ct)
        {
            var response = await task.ConfigureAwait(false);
            var data = response.GetBytes().AsMemory();
            this._statistic.SendData += (ulong)data.Length;
            return await this.ReadWriteResponseAsync(rAddr, invokeId, response.ADSReturnCode, data, ct);
        }

        /// <summary>
        /// A write reply carries no payload, so unlike the read variants nothing is added to the
        /// send statistic; only the response's return code is forwarded.
        /// </summary>
        private async Task<AdsErrorCode> SendWriteResponseAsync(AmsAddress rAddr, uint invokeId, Task<ADSCommunication.Core.AdsReqResponse> task, CancellationToken ct)
        {
            var response = await task.ConfigureAwait(false);
            return await this.WriteResponseAsync(rAddr, invokeId, response.ADSReturnCode, ct);
        }

        #endregion

        /// <summary>
        /// Matches the timer callback signature and discards the returned task, so the timer thread
        /// does not wait for the notification to finish.
        /// </summary>
        private void StatisticNotificationTimer(object? state)
        {
            _ = this.SendServerInfoNotification(state);
        }

        #region Init and create methods

        /// <summary>
        /// Replaces the connection handle tables, both result stores and the error state with empty
        /// ones and restarts the invoke key at 0. Every dispatcher dereferences these fields, so
        /// this has to run before the first request.
        /// </summary>
        private void InitTc2Api()
        {
            this._tc2DbConnectionHandleTable = new OldApi.DBConnectionListTc2();
            this._tc2AdsDevConnectionHandleTable = new OldApi.ADSDevConnectionListTc2();
            this._tc2RecordSelectValueList = new OldApi.ReturnValueList<byte[]>();
            this._tc2StoredProceduresReturnValueList = new OldApi.ReturnValueList<OldApi.SPParameterValueList>();
            this._tc2ErrorReturnCode = 0;
            this._tc2ErrorReturnStrc = new ErrorStrc("", 0);
            this._tc2InvokeKey = 0;
        }

        /// <summary>
        /// Interlocked.Increment gives each concurrent request its own key, and the first key is 1.
        /// At uint.MaxValue the counter wraps to 0 without throwing.
        /// </summary>
        private uint GetTc2InvokeKey()
        {
            return Interlocked.Increment(ref this._tc2InvokeKey);
        }

        /// <summary>
        /// Builds an unopened connector for a configured database, or returns null when no matching
        /// type assembly offers the ITcDBSrvConnector interface flag.
        /// </summary>
        private DBFunctions? CreateSyncDbInstance(IDatabase db)
        {
            var dbTypeID = (int)db.DBType;

            // A generic ODBC entry is narrowed to the ID of its dialect so the matching type
            // assembly is found. For example, an ODBC database with subtype Oracle is looked up as
            // ODBC_Oracle. Unknown and unlisted subtypes keep the generic ODBC ID.
            if (db.DBType == E_DatabaseType.Database_Odbc)
            {
                switch (db.OdbcSubType)
                {
                    case E_OdbcSubType.Unknown:
                        break;
                    case E_OdbcSubType.MySQL:
                        dbTypeID = (int)E_DatabaseType.ODBC_MySQL;
                        break;
                    case E_OdbcSubType.Oracle:
                        dbTypeID = (int)E_DatabaseType.ODBC_Oracle;
                        break;
                    case E_OdbcSubType.Postgre:
                        dbTypeID = (int)E_DatabaseType.ODBC_PostgreSQL;
                        break;
                    case E_OdbcSubType.DB2:
                        dbTypeID = (int)E_DatabaseType.ODBC_DB2;
                        break;
                    case E_OdbcSubType.Firebird:
                        dbTypeID = (int)E_DatabaseType.ODBC_Firebird;
                        break;
                    default:
                        break;
                }
            }

            // Find returns the first assembly entry whose type ID matches, or null when none does.
            var typeAssemblyInformation = this._dbTypeAssemblies.Find(d => d.DBType.DBTypeID == dbTypeID);

            if (typeAssemblyInformation != null && typeAssemblyInformation.DBType.InterfaceType.HasFlag(DBType_Interface.ITcDBSrvConnector))
            {
                return new DBConnector(db, typeAssemblyInformation.DBType, typeAssemblyInformation.CreateTcDBSrvConnector(), this.ConfigurationData.DBSrvSettings);
            }

            return null;
        }

        /// <summary>
        /// Reuses the connection that Tc2OpenDBConnection has kept in the handle table for this ID,
        /// if there is one. Otherwise it builds a fresh, unopened instance from the configuration
        /// list. The out flag tells ReleaseDbConnection which of the two cases applies, so callers
        /// must pass it on unchanged.
        /// </summary>
        private DBFunctions? GetOrCreateDbConnection(uint dbId, out bool useConnectionHandle)
        {
            useConnectionHandle = this._tc2DbConnectionHandleTable.ConnectionExist(dbId);
            if (useConnectionHandle)
            {
                return this._tc2DbConnectionHandleTable.GetConnection(dbId);
            }

            return CreateSyncDbInstance(this.ConfigurationData.DatabaseList[dbId]);
        }

        /// <summary>
        /// A table-held connection is only freed back to the table, so it stays open for later
        /// requests. A connection created for one call is closed instead. For dbId 0 the else
        /// branch runs even when the flag is set, so that connection is closed.
        /// </summary>
        private void ReleaseDbConnection(DBFunctions? db, uint dbId, bool useConnectionHandle)
        {
            if (useConnectionHandle && dbId != 0u)
            {
                this._tc2DbConnectionHandleTable.FreeConnection(dbId);
            }
            else
            {
                db?.ConnClose();
            }
        }

        #endregion

        #region Tc2 api

        /// <summary>
        /// Handles read-write requests. returnData is pre-sized to readLength, so a branch that
        /// does not assign it, such as autolog stop, replies with readLength zero bytes. The three
        /// XML configuration groups are served before and without any license or ADS state check;
        /// every other group goes through the license gate in the default branch.
        /// </summary>
        private async Task<ResultReadWriteBytes?> Tc2ReadWriteDispatchAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            var adsError = AdsErrorCode.NoError;
            var returnData = new byte[readLength];

            try
            {
                switch (indexGroup)
                {
                    #region Reload XML configuration file

                    case (uint)E_Tc2Api_ADSReadWrite.ADSIOID_RELOAD_XMLCONFIGURATION:

                        // The handler runs on the thread pool so the ADS receive path is not
                        // blocked. Its error code is written into the captured adsError inside the
                        // lambda and is read after the await.
                        returnData = await Task.Run(() =>
                        {
                            var res = this.Tc2ReloadXml(readLength, out var adsEC);
                            adsError = adsEC;
                            return res;
                        }, cancel).ConfigureAwait(false);

                        break;

                    #endregion

                    #region Write XML configuration file

                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_WRITE_XMLCONFIGURATION):

                        returnData = await Task.Run(() =>
                        {
                            // writeData is copied into an array because the handler takes byte[]
                            // and the memory belongs to the incoming request.
                            return this.Tc2WriteXml(indexOffset, writeData.ToArray(), readLength);
                        }, cancel).ConfigureAwait(false);

                        break;

                    #endregion

                    #region Read XML configuration file

                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_READ_XMLCONFIGURATION):
                        returnData = await Task.Run(() =>
                        {
                            return this.Tc2ReadXml(indexOffset, (uint)readLength);
                        }, cancel).ConfigureAwait(false);
                        break;

                    #endregion

                    default:
                        // A license check is forced only when the state is neither valid nor valid
                        // demo and the runtime is in Run. The result is discarded because the
                        // state is read again just below, so a successful recheck lets this same
                        // request through.
                        if ((this._TcDbSrvLicence.LicenceCheckState != TcDbSrvLicence.E_LicenceCheckState.Licence_valid) &&
                            (this._TcDbSrvLicence.LicenceCheckState != TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo) &&
                            (this.LocalADSState == AdsState.Run))
                        {
                            this._consoleLogger.LogInformation("TC2 API: Request with invalid license permission has been detected | Checking license");
                            _ = await this._TcDbSrvLicence.CheckLicenseAsync(true).ConfigureAwait(false);
                        }

                        // Accepts only the valid and valid-demo license states; anything else
                        // falls through to the error branch further down.
                        if (this._TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid ||
                              this._TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo)
                        {
                            if (this.LocalADSState == AdsState.Run)
                            {
                                // The payload is copied once here and shared by all handler
                                // lambdas. A key is drawn for every licensed request, even for
                                // groups that never store results under it.
                                var bValue = writeData.ToArray();
                                var key = this.GetTc2InvokeKey();

                                switch (indexGroup)
                                {
                                    #region TwinCAT2 API Stored procedure

                                    // TwinCAT2 API Stored procedure
                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_STORED_PROCEDURE):

                                        // The sender address and key are passed along with the
                                        // payload to the stored-procedure handler.
                                        returnData = await Task.Run(() =>
                                        {
                                            return this.Tc2StoredProcedures(bValue, key, sender);
                                        }, cancel).ConfigureAwait(false);
                                        break;

                                    // TwinCAT2 API Stored procedure - returns the first record
                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_STORED_PROCEDURE_RECORDRETURN):

                                        returnData = await Task.Run(() =>
                                        {
                                            return this.Tc2StoredProceduresRecordReturn(bValue, key, sender);
                                        }, cancel).ConfigureAwait(false);

                                        break;

                                    // TwinCAT2 API Stored procedure - returns multi records
                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_STORED_PROCEDURE_MULTIRECORDRETURN):

                                        returnData = await Task.Run(() =>
                                        {
                                            return this.Tc2StoredProceduresMultiRecordReturn(bValue, key, sender);
                                        }, cancel).ConfigureAwait(false);

                                        break;

                                    #endregion

                                    #region TwinCAT2 API autolog

                                    // TwinCAT2 API Start/Stop autolog
                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_AUTOLOG_START):

                                        (returnData, adsError) = await this.Tc2StartAsync(cancel).ConfigureAwait(false);

                                        break;

                                    // Stop returns no data of its own, so the reply is the
                                    // zero-filled buffer of readLength created at the start.
                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_AUTOLOG_STOP):

                                        await this.Tc2StopAsync(cancel).ConfigureAwait(false);

                                        break;

                                    #endregion

                                    #region Write to database

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_WRITE_DB):

                                        returnData = await Task.Run(() =>
                                        {
                                            return this.Tc2WriteDB(bValue);
                                        }, cancel).ConfigureAwait(false);

                                        break;

                                    #endregion

                                    #region Create database table

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_CREATE_TABLE):

                                        returnData = await Task.Run(() =>
                                        {
                                            return this.Tc2CreateTable(bValue);
                                        }, cancel).ConfigureAwait(false);

                                        break;

                                    #endregion

                                    #region Create database

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_CREATE_DB):

                                        returnData = await Task.Run(() =>
                                        {
                                            // The reply is the byte form of the handler's return
                                            // value, so its length follows that value's type, not
                                            // readLength.
                                            return BitConverter.GetBytes(this.Tc2CreateDB(bValue));
                                        }, cancel).ConfigureAwait(false);

                                        break;

                                    #endregion

                                    #region Insert values into database

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_INSERTVALUES):

                                        returnData = await Task.Run(() =>
                                        {
                                            // indexOffset is cast to int without a check, so
                                            // offsets above int.MaxValue arrive as negative
                                            // numbers.
                                            return this.Tc2InsertValues(bValue, (int)indexOffset);
                                        }, cancel).ConfigureAwait(false);

                                        break;

                                    #endregion

                                    #region Delete values into database

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_DELETEVALUES):

                                        returnData = await Task.Run(() =>
                                        {
                                            return this.Tc2DeleteValues(bValue, (int)indexOffset);
                                        }, cancel).ConfigureAwait(false);

                                        break;

                                    #endregion

                                    #region Get table schema

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_GET_TABLE_SCHEMA):

                                        returnData = await Task.Run(() =>
                                        {
                                            // The schema is written into a buffer of exactly
                                            // readLength bytes, which bounds what the client can
                                            // receive.
                                            var returnSchemaValues = new byte[readLength];
                                            this.Tc2GetTableSchema(bValue, (uint)readLength, ref returnSchemaValues);
                                            return returnSchemaValues;
                                        }, cancel).ConfigureAwait(false);

                                        break;

                                    #endregion

                                    #region Add database, odbc database, device

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_ADD_DATABASE):

                                        // Adding a database or device is allowed only while the
                                        // server is Idle. In any other state the request fails
                                        // with DeviceBusy and nothing is added.
                                        if (this.LocalTcDbSrvState == TcDbSrvState.Idle)
                                        {
                                            returnData = await Task.Run(() =>
                                            {
                                                return this.Tc2AddDatabase(bValue);
                                            }, cancel).ConfigureAwait(false);
                                        }
                                        else
                                        {
                                            adsError = AdsErrorCode.DeviceBusy;
                                        }

                                        break;

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_ADD_ODBCDB):

                                        if (this.LocalTcDbSrvState == TcDbSrvState.Idle)
                                        {
                                            returnData = await Task.Run(() =>
                                            {
                                                return this.Tc2AddODBCDatabase(bValue);
                                            }, cancel).ConfigureAwait(false);
                                        }
                                        else
                                        {
                                            adsError = AdsErrorCode.DeviceBusy;
                                        }

                                        break;

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_ADD_ADSDEV):

                                        if (this.LocalTcDbSrvState == TcDbSrvState.Idle)
                                        {
                                            returnData = await Task.Run(() =>
                                            {
                                                return this.Tc2AddAdsDevice(bValue);
                                            }, cancel).ConfigureAwait(false);
                                        }
                                        else
                                        {
                                            adsError = AdsErrorCode.DeviceBusy;
                                        }

                                        break;

                                    #endregion

                                    #region Select values from database

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_READ_DB):
                                        returnData = await Task.Run(() =>
                                        {
                                            // Slot 0 receives the record bytes to keep and slot 1
                                            // the reply buffer. When the call returns false, the
                                            // records are stored under the key and the key's four
                                            // bytes are written at offset 16 of the reply. The
                                            // reply must therefore be at least 20 bytes long, or
                                            // CopyTo throws and the request ends as InternalError.
                                            var returnValues = new object[2];
                                            if (!this.Tc2ReadDB(bValue, ref returnValues))
                                            {
                                                this._tc2RecordSelectValueList.Add(key, (byte[])returnValues[0]);
                                                BitConverter.GetBytes(key).CopyTo((byte[])returnValues[1], 16);
                                            }

                                            return (byte[])returnValues[1];
                                        }, cancel).ConfigureAwait(false);
                                        break;

                                    case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_READ_DB_RECORDSELECT):

                                        returnData = await Task.Run(() =>
                                        {
                                            var returnValues = new object[2];
                                            var noRecordSet = false;

                                            // indexOffset selects the select variant. 0 uses only
                                            // readLength; 1 also passes the write length; 2 and 3
                                            // call the array variant with false or true. Any other
                                            // offset sets DeviceServiceNotSupported, so the zero
                                            // buffer returned here is discarded for an error
                                            // reply.
                                            switch (indexOffset)
                                            {
                                                case 0:
                                                    noRecordSet = this.Tc2SelectValues(bValue, (uint)readLength, ref returnValues);
                                                    break;
                                                case 1:
                                                    noRecordSet = this.Tc2SelectValuesEX(bValue, (uint)writeData.Length, (uint)readLength, ref returnValues);
                                                    break;
                                                case 2:
                                                    noRecordSet = this.Tc2SelectValueArray(false, bValue, (uint)writeData.Length, (uint)readLength, ref returnValues);
                                                    break;
                                                case 3:
                                                    noRecordSet = this.Tc2SelectValueArray(true, bValue, (uint)writeData.Length, (uint)readLength, ref returnValues);
                                                    break;
                                                default:
                                                    adsError = AdsErrorCode.DeviceServiceNotSupported;
                                                    return new byte[readLength];
                                            }

                                            // Records are stored only when the handler reports
                                            // that a record set exists. Otherwise the reply goes
                                            // out without a key at offset 16.
                                            if (!noRecordSet)
                                            {
                                                this._tc2RecordSelectValueList.Add(key, (byte[])returnValues[0]);
                                                BitConverter.GetBytes(key).CopyTo((byte[])returnValues[1], 16);
                                            }

                                            return (byte[])returnValues[1];
                                        }, cancel).ConfigureAwait(false);
                                        break;

                                    #endregion

                                    // The index group is unknown but the license and ADS state are
                                    // valid.
                                    default:
                                        adsError = AdsErrorCode.DeviceServiceNotSupported;
                                        break;
                                }
                            }
                            else
                            {
                                // Licensed, but the runtime is not in Run, so DeviceInvalidState
                                // is returned without touching any handler.
                                return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceInvalidState, invokeId);
                            }
                        }
                        else
                        {
                            // Without a valid license, a runtime outside Run still reports
                            // DeviceInvalidState; LicenseInvalid is returned only when the runtime
                            // is in Run. In the former case no license recheck was attempted
                            // above.
                            if (this.LocalADSState != AdsState.Run)
                            {
                                return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceInvalidState, invokeId);
                            }
                            else
                            {
                                return ResultReadWriteBytes.CreateError(AdsErrorCode.LicenseInvalid, invokeId);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Every exception, including a cancellation that surfaces from Task.Run, is logged
                // and answered as InternalError. Records already stored under the key are left in
                // place.
                this._consoleLogger.LogError(TcDbSrvEventIds.AdsError, ex, "TC2 API ReadWrite error: " + ex.Message);
                return ResultReadWriteBytes.CreateError(AdsErrorCode.InternalError, invokeId);
            }

            // Return error value if command was not correct
            if (adsError != AdsErrorCode.NoError)
            {
                // Any error replaces the prepared data, so the client receives only the code.
                return ResultReadWriteBytes.CreateError(adsError, invokeId);
            }
            else
            {
                var data = returnData.AsMemory();
                // Only successful replies count toward the send statistic.
                this._statistic.SendData += (ulong)data.Length;
                return new ResultReadWriteBytes(AdsErrorCode.NoError, data, invokeId);
            }
        }

        /// <summary>
        /// Handles read requests. The autolog status group is served synchronously and skips the
        /// license and ADS state checks; all other groups pass the same license gate as the
        /// read-write path.
        /// </summary>
        private async Task<ResultReadBytes?> Tc2ReadDispatchAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            var adsError = AdsErrorCode.NoError;
            var returnBytes = new byte[readLength];
            ResultReadBytes response;

            try
            {
                if (indexGroup == (uint)E_Tc2Api_ADSRead.ADSIOID_READ_AUTOLOG_STATUS)
                {
                    #region Read autolog status

                    returnBytes = this.Tc2ReadAutoLogStatus(readLength);

                    #endregion
                }
                else
                {
                    if ((this._TcDbSrvLicence.LicenceCheckState != TcDbSrvLicence.E_LicenceCheckState.Licence_valid) &&
                        (this._TcDbSrvLicence.LicenceCheckState != TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo) &&
                        (this.LocalADSState == AdsState.Run))
                    {
                        this._consoleLogger.LogInformation("TC2 API: Request with invalid license permission has been detected | Checking license");
                        // As in the read-write path, the forced recheck result is ignored and the
                        // license state is read again right after.
                        _ = await this._TcDbSrvLicence.CheckLicenseAsync(true).ConfigureAwait(false);
                    }

                    if (this._TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid ||
                        this._TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo)
                    {
                        if (this.LocalADSState == AdsState.Run)
                        {
                            switch (indexGroup)
                            {
                                #region DB connections

                                #region Open/close database connection

                                case ((uint)E_Tc2Api_ADSRead.ADSIOID_DB_OPEN_NEW_CONNECTION):

                                    // The connection ID arrives in indexOffset, and the reply
                                    // carries the open result in the layout built by
                                    // Tc2OpenDBConnection.
                                    returnBytes = await Task.Run(() =>
                                    {
                                        return this.Tc2OpenDBConnection(indexOffset, readLength);
                                    }, cancel).ConfigureAwait(false);

                                    break;

                                case ((uint)E_Tc2Api_ADSRead.ADSIOID_DB_CLOSE_CONNECTION):

                                    // Close returns no data, so the client receives the
                                    // zero-filled readLength buffer.
                                    await Task.Run(() =>
                                    {
                                        this.Tc2CloseDBConnection(indexOffset);
                                    }, cancel).ConfigureAwait(false);

                                    break;

                                #endregion

                                #region Open/close ADSDev connection

                                case ((uint)E_Tc2Api_ADSRead.ADSIOID_ADSDEV_OPEN_NEW_CONNECTION):

                                    returnBytes = await Task.Run(() =>
                                    {
                                        return this.Tc2OpenADSDevConnection(indexOffset, readLength);
                                    }, cancel).ConfigureAwait(false);

                                    break;

                                case ((uint)E_Tc2Api_ADSRead.ADSIOID_ADSDEV_CLOSE_CONNECTION):

                                    await Task.Run(() =>
                                    {
                                        this.Tc2CloseADSDevConnection(indexOffset);
                                    }, cancel).ConfigureAwait(false);

                                    break;

                                #endregion

                                #endregion

                                #region Select from database

                                // These read-write index group values are also accepted here as
                                // read groups. A read on them goes to Tc2ReadRecordSelectValues
                                // with its index offset, which is how results parked in the
                                // read-write path are fetched. The call runs on the request thread
                                // without Task.Run.
                                case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_STORED_PROCEDURE_RECORDRETURN):
                                case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_READ_DB):
                                case ((uint)E_Tc2Api_ADSReadWrite.ADSIOID_READ_DB_RECORDSELECT):

                                    returnBytes = this.Tc2ReadRecordSelectValues(indexOffset, readLength);

                                    break;

                                #endregion

                                #region Stored procedure return

                                case ((uint)E_Tc2Api_ADSRead.ADSIOID_STORED_PROCEDURE_RETURN):

                                    // The handler returns its own error code, which replaces the
                                    // reply data when it is non-zero.
                                    returnBytes = this.Tc2ReadStoredProcedureReturnValues(indexOffset, readLength, out var ec);
                                    adsError = ec;
                                    break;

                                #endregion

                                #region Upload configuration

                                case ((uint)E_Tc2Api_ADSRead.ADSIOID_UPLOAD_DB_XML_CONFIGURATION):

                                    returnBytes = await Task.Run(() =>
                                    {
                                        var configDB = new byte[readLength];
                                        // A true result from the handler means the upload failed;
                                        // it is reported as DeviceInvalidData and the buffer is
                                        // discarded.
                                        if (this.Tc2GetDBXMLConfig(indexOffset, ref configDB))
                                        {
                                            adsError = AdsErrorCode.DeviceInvalidData;
                                        }

                                        return configDB;
                                    }, cancel).ConfigureAwait(false);

                                    break;

                                case ((uint)E_Tc2Api_ADSRead.ADSIOID_UPLOAD_DB_XML_BREADTH_CONFIGURATION):

                                    returnBytes = await Task.Run(() =>
                                    {
                                        var configDB = new byte[readLength];
                                        // Unlike the other uploads, this variant does not use
                                        // indexOffset, so the whole configuration goes into the
                                        // readLength buffer.
                                        if (this.Tc2GetDBXMLConfigEX(ref configDB))
                                        {
                                            adsError = AdsErrorCode.DeviceInvalidData;
                                        }

                                        return configDB;
                                    }, cancel).ConfigureAwait(false);

                                    break;

                                case ((uint)E_Tc2Api_ADSRead.ADSIOID_UPLOAD_ADSDEV_XML_CONFIGURATION):

                                    returnBytes = await Task.Run(() =>
                                    {
                                        var configADSDev = new byte[readLength];
                                        if (this.Tc2GetADSDevXMLConfig(indexOffset, ref configADSDev))
                                        {
                                            adsError = AdsErrorCode.DeviceInvalidData;
                                        }

                                        return configADSDev;
                                    }, cancel).ConfigureAwait(false);

                                    break;

                                #endregion

                                // The group is neither a TC2 read group nor one of the accepted
                                // read-write groups.
                                default:
                                    adsError = AdsErrorCode.DeviceServiceNotSupported;
                                    break;
                            }
                        }
                        else
                        {
                            // Licensed, but the runtime is not in Run.
                            return ResultReadBytes.CreateError(AdsErrorCode.DeviceInvalidState, invokeId);
                        }
                    }
                    else
                    {
                        // The error choice between DeviceInvalidState and LicenseInvalid follows
                        // the same rule as in the read-write path.
                        if (this.LocalADSState != AdsState.Run)
                        {
                            return ResultReadBytes.CreateError(AdsErrorCode.DeviceInvalidState, invokeId);
                        }
                        else
                        {
                            return ResultReadBytes.CreateError(AdsErrorCode.LicenseInvalid, invokeId);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions end the request with InternalError and are not counted in the
                // statistic.
                this._consoleLogger.LogError(TcDbSrvEventIds.AdsError, ex, "TC2 API Read error: " + ex.Message);
                return ResultReadBytes.CreateError(AdsErrorCode.InternalError, invokeId);
            }

            // Return error value if command was not correct
            if (adsError != AdsErrorCode.NoError)
            {
                response = ResultReadBytes.CreateError(adsError, invokeId);
            }
            else
            {
                var data = returnBytes.AsMemory();
                this._statistic.SendData += (ulong)data.Length;
                response = new ResultReadBytes(AdsErrorCode.NoError, data, invokeId);
            }

            return response;
        }

        /// <summary>
        /// Handles write requests, which return only a code. Unlike reads and read-writes, every
        /// write group passes the license and ADS state gate.
        /// </summary>
        private async Task<ResultWrite?> Tc2WriteDispatchAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            var adsError = AdsErrorCode.NoError;
            ResultWrite response;

            try
            {
                if ((this._TcDbSrvLicence.LicenceCheckState != TcDbSrvLicence.E_LicenceCheckState.Licence_valid) &&
                        (this._TcDbSrvLicence.LicenceCheckState != TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo) &&
                        (this.LocalADSState == AdsState.Run))
                {
                    this._consoleLogger.LogInformation("TC2 API: Request with invalid license permission has been detected | Checking license");
                    _ = await this._TcDbSrvLicence.CheckLicenseAsync(true).ConfigureAwait(false);
                }

                if (this._TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid ||
                    this._TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo)
                {
                    if (this.LocalADSState == AdsState.Run)
                    {
                        switch (indexGroup)
                        {
                            case ((uint)E_Tc2Api_ADSWrite.ADSIOID_WRITE_BYTE_ALIGNMENT):
                                // The alignment value is taken from indexOffset; the write payload
                                // is not read.
                                this.Tc2SetByteAlignment(indexOffset);
                                break;

                            case ((uint)E_Tc2Api_ADSWrite.ADSIOID_WRITE_AUTOLOG_START):
                                // Starting autolog is not accepted through a plain write and
                                // always answers DeviceInvalidData.
                                adsError = AdsErrorCode.DeviceInvalidData;
                                break;

                            default:
                                adsError = AdsErrorCode.DeviceServiceNotSupported;
                                break;
                        }
                    }
                    else
                    {
                        return new ResultWrite(AdsErrorCode.DeviceInvalidState, invokeId);
                    }
                }
                else
                {
                    // The error choice between DeviceInvalidState and LicenseInvalid follows the
                    // same rule as in the other dispatchers.
                    if (this.LocalADSState != AdsState.Run)
                    {
                        return new ResultWrite(AdsErrorCode.DeviceInvalidState, invokeId);
                    }
                    else
                    {
                        return new ResultWrite(AdsErrorCode.LicenseInvalid, invokeId);
                    }
                }
            }
            catch (Exception ex)
            {
                this._consoleLogger.LogError(TcDbSrvEventIds.AdsError, ex, "TC2 API Write error: " + ex.Message);
                // Unlike the read paths, the exception is turned into a code and falls through to
                // the shared result below.
                adsError = AdsErrorCode.InternalError;
            }

            response = new ResultWrite(adsError, invokeId);

            return response;
        }

        /// <summary>
        /// Builds the autolog status reply: the SQL state as ASCII at offset 0, the database error
        /// code at offset 8 and the TC2 error code at offset 12. The error fields on the instance
        /// are reused and cleared here, so they hold the last reported autolog error until a call
        /// finds none.
        /// </summary>
        private byte[] Tc2ReadAutoLogStatus(int readLength)
        {
            var returnValueBytes = new byte[readLength];

            try
            {
                var autolog_ERROR = false;

                if (this._autologController != null)
                {
                    // Stops at the first autolog entry in error and copies its error structure.
                    // Database errors are given the internal-error category, the same as internal
                    // errors. Any other error type leaves the previous TC2 code in place.
                    foreach (var tmpAutolog in this._autologController.AutoLogEntryList.Values)
                    {
                        if (tmpAutolog.bError)
                        {
                            this._tc2ErrorReturnStrc = tmpAutolog.ErrorStrc;

                            switch (tmpAutolog.ErrorType)
                            {
                                case TcDBSrvException.E_ErrorType.ADSError:
                                    this._tc2ErrorReturnCode = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_ADSError, 1);
                                    break;

                                case TcDBSrvException.E_ErrorType.InternalError:
                                    this._tc2ErrorReturnCode = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, 1);
                                    break;

                                case TcDBSrvException.E_ErrorType.DataBaseError:
                                    this._tc2ErrorReturnCode = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, 1);
                                    break;
                            }

                            autolog_ERROR = true;
                            break;
                        }
                    }
                }

                // With no entry in error, the stored error is reset. A status read after recovery
                // therefore reports zeros.
                if (autolog_ERROR == false)
                {
                    this._tc2ErrorReturnStrc.SQLState = string.Empty;
                    this._tc2ErrorReturnStrc.ErrCode = 0;
                    this._tc2ErrorReturnCode = 0;
                }

                if (!string.IsNullOrEmpty(this._tc2ErrorReturnStrc.SQLState))
                {
                    // The whole SQL state is copied. A state longer than 8 bytes overlaps the
                    // fields at 8 and 12, which are written afterwards and overwrite it.
                    Encoding.ASCII.GetBytes(this._tc2ErrorReturnStrc.SQLState).CopyTo(returnValueBytes, 0);
                }

                BitConverter.GetBytes(this._tc2ErrorReturnStrc.ErrCode).CopyTo(returnValueBytes, 8);
                BitConverter.GetBytes(this._tc2ErrorReturnCode).CopyTo(returnValueBytes, 12);
            }
            catch (Exception ex)
            {
                // A buffer too short for these offsets makes CopyTo throw. The exception is logged
                // and the partly filled buffer is still returned.
                this._consoleLogger.LogError(TcDbSrvEventIds.AdsError, ex, "TC2 API ReadAutoLogStatus error");
            }

            return returnValueBytes;
        }

        /// <summary>
        /// Opens a connection for a configured database and keeps it in the handle table so later
        /// calls can reuse it. If a connection for dbId already exists, the reply is all zeros and
        /// nothing new is opened. The reply uses the same layout as the autolog status: SQL state
        /// at 0, database error code at 8 and TC2 code at 12.
        /// </summary>
        private byte[] Tc2OpenDBConnection(uint dbId, int readLength)
        {
            var returnValueBytes = new byte[readLength];

            lock (this._tc2LockOpenConn) // prevent double checked lock
            {
                if (!this._tc2DbConnectionHandleTable.ConnectionExist(dbId))
                {
                    var tcErrorCode = 0U;
                    DBFunctions? db = null;
                    var dbOpenError = false;

                    try
                    {
                        // If no connector can be built, db is null and ConnOpen throws a
                        // NullReferenceException. That lands in the general catch below and gives
                        // code 1.
                        db = this.CreateSyncDbInstance(this.ConfigurationData.DatabaseList[dbId]);
                        db.ConnOpen();
                        this._consoleLogger.LogInformation("TC2 API: FB_DBConnectionOpen | DBID:{dbId} | DB:{dbName}", ((I_DBSrvObject)db.DB).ID, db.DB.DatabaseName);
                    }
                    catch (TcDBSrvException tce)
                    {
                        this.OnTcMsgEvent(this, tce);
                        // The base error code is cast to ushort, so only its low 16 bits go into
                        // the generated code.
                        tcErrorCode = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)tce.BaseError.ErrCode);
                        dbOpenError = true;
                    }
                    catch (Exception ex)
                    {
                        this.OnTcMsgEvent(this, ex);
                        tcErrorCode = 1;
                        dbOpenError = true;
                    }

                    // Only a connection that opened without an exception is stored. A failure
                    // while adding turns the result into code 1 but still reports the connection's
                    // error fields.
                    if (!dbOpenError && db != null)
                    {
                        try
                        {
                            this._tc2DbConnectionHandleTable.AddConnection(db);
                        }
                        catch (Exception)
                        {
                            tcErrorCode = 1;
                        }
                    }

                    if (db != null)
                    {
                        // A non-zero database error code replaces any earlier TC2 code with one
                        // derived from the database type.
                        if (db.errStrc.ErrCode != 0)
                        {
                            tcErrorCode = OldApi.Tc2ErrorCode.ErrorCodeGenerator(db.DB.DBType);
                        }

                        if (!string.IsNullOrEmpty(db.errStrc.SQLState))
                        {
                            Encoding.ASCII.GetBytes(db.errStrc.SQLState).CopyTo(returnValueBytes, 0);
                        }

                        BitConverter.GetBytes(db.errStrc.ErrCode).CopyTo(returnValueBytes, 8);
                    }

                    // Written in every branch of the open path, so 0 at offset 12 means the
                    // connection was opened and stored.
                    BitConverter.GetBytes(tcErrorCode).CopyTo(returnValueBytes, 12);
                }
            }

            return returnValueBytes;
        }

        /// <summary>
        /// Removes a stored connection for dbId. An unknown ID is ignored without error. Failures
        /// are only reported through OnTcMsgEvent, so the read request still succeeds.
        /// </summary>
        private void Tc2CloseDBConnection(uint dbId)
        {
            lock (this._tc2LockCloseConn) // prevent double checked lock
            {
                if (this._tc2DbConnectionHandleTable.ConnectionExist(dbId))
                {
                    try
                    {
                        this._tc2DbConnectionHandleTable.DeleteConnection(dbId);
                        this._consoleLogger.LogInformation("TC2 API: FB_DBConnectionClose | DBID:{dbId}", dbId);
                    }
                    catch (Exception ex)
                    {
                        this.OnTcMsgEvent(this, ex);
                    }
                }
            }
        }

        #endregion
    }
}
