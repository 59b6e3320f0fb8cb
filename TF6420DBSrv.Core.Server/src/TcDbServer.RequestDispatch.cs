/*
 * Receives ADS read-write and write requests for the database server and routes them by index
 * group, and sometimes by index offset, to handler methods. Each handler gets a
 * ReadWriteCallbackInfo and returns a Task<AdsReqResponse>; the dispatcher awaits that task and
 * turns it into an ADS result. Index groups below CONIDX_FROM go to separate Tc2 dispatchers. Only
 * a few groups run without checks: configuration load and download, the error log, assembly and
 * driver info, and JIT SQL creation. All other groups need a valid or demo licence and the local
 * Run state. The file also resolves the configuration file path, initialises configuration, the
 * text logger and the autolog controller, and loads database plugin DLLs in parallel into
 * _dbTypeAssemblies, which Init and InitAutoLogController hand on to the data adapter and the
 * autolog controller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Core.Server.Autolog;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.Errors;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Data;
using TF6420DBSrv.ADSCommunication.Core;

namespace TF6420DBSrv.Core.Server
{
    public partial class TcDbServer : AdsServer, IDisposable
    {
        /// <summary>
        /// ADS server main function to handle read write requests
        /// </summary>
        /// <param name="sender">ads address of ADS client who sent a ADS request</param>
        /// <param name="invokeId">ADS request ID</param>
        /// <param name="indexGroup">ADS IndexGroup</param>
        /// <param name="indexOffset">ADS IndexOffset</param>
        /// <param name="readLength">maximum length of data to transfer to ADS client</param>
        /// <param name="writeData">data bytes of ADS client of the write process</param>
        /// <param name="cancel">! Is not supported right now with timeout's less than ~1 second</param>
        /// <returns>returns the result of read write request</returns>
        protected override async Task<ResultReadWriteBytes> OnReadWriteAsync(AmsAddress sender, uint invokeId,
            uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            // The payload length is taken once and used both for the receive counter and for the
            // request header in ST_ADSInfo.
            var writeLength = (uint)writeData.Length;
            // The counters are raised before any dispatch, so rejected, unsupported and failing
            // requests are counted as well.
            _statistic.ADSRequests += 1;
            _statistic.ReceiveData += writeLength;
            // Every handler below receives this same object: the raw write payload plus the
            // request header (type, sender, invoke id, group, offset and both lengths). A handler
            // can read the offset from it, as the shared handlers further down must do.
            var callbackInfo = new ReadWriteCallbackInfo(writeData,
                new ST_ADSInfo(E_ADSType.eADS_ReadWrite, sender, invokeId, indexGroup, indexOffset, (uint)readLength, writeLength));
            // Stays null when no case assigns a task. Sub-switches without a default branch can
            // leave it null, and that case is handled after the switch.
            Task<AdsReqResponse> reqResponse = null;
            try
            {
                // The Tc2 dispatcher builds the complete result itself. For this range SendData is
                // therefore not updated here.
                if (indexGroup < (uint)E_AdsServiceIndexGroups.CONIDX_FROM)
                {
                    return await Tc2ReadWriteDispatchAsync(sender, invokeId, indexGroup, indexOffset, readLength, writeData, cancel).ConfigureAwait(false);
                }
                else
                {
                    // The cases of this outer switch run without any licence or ADS state check.
                    // Every other group reaches the default branch and its gate.
                    switch (indexGroup)
                    {
                        #region DBserver configuration interface

                        case DBSrvIndexGroup.ConfigLoad:
                            //Configname for verify & Activate, Update in Memory
                            reqResponse = XmlConfigActivate(callbackInfo, cancel);
                            break;

                        case DBSrvIndexGroup.ConfigDownload:
                            //Get actual ConfigXML Data
                            reqResponse = XmlConfigDownload(callbackInfo, cancel);
                            break;

                        #endregion

                        #region Errorlogfile upload interface

                        case DBSrvIndexGroup.ErrorLogUpload:
                            reqResponse = ErrorLogDownload(callbackInfo, cancel);
                            break;

                        case DBSrvIndexGroup.ErrorLogClear:
                            reqResponse = ErrorLogClear(callbackInfo, cancel);
                            break;

                        #endregion

                        #region DBserver TcDbTypes.Common

                        case DBSrvIndexGroup.DBTypeSupportInfos:
                            reqResponse = GetExecutingAssemblyInfos(callbackInfo, cancel);
                            break;

                        // Consecutive groups from DBTypeSupportInfos select the info to return:
                        // the base group gives the executing assembly, +1 the configurator
                        // assembly, +2 ODBC drivers and +3 OLE DB providers.
                        case DBSrvIndexGroup.DBTypeSupportInfos + 1:
                            reqResponse = GetConfiguratorAssemblyInfos(callbackInfo, cancel);
                            break;

                        case DBSrvIndexGroup.DBTypeSupportInfos + 2:
                            reqResponse = GetOdbcDriverInfos(callbackInfo, cancel);
                            break;

                        case DBSrvIndexGroup.DBTypeSupportInfos + 3:
                            reqResponse = GetOleDBProviderInfos(callbackInfo, cancel);
                            break;

                        #endregion
                        // create a sql command and execute it

                        case DBSrvIndexGroup.SQLCREATEJIT:
                            // JIT SQL command creation sits in the ungated part of the switch,
                            // like the info and configuration groups above it.
                            reqResponse = CreateSqlCommand(callbackInfo, cancel);
                            break;

                        // Gate for every remaining group: licence first, then ADS state, and only
                        // then the group-specific handler.
                        default:

                            // The licence is checked again only when it is not valid and the
                            // server is in Run. Outside Run no check happens and the request is
                            // rejected further down with DeviceInvalidState.
                            if (_TcDbSrvLicence.LicenceCheckState != TcDbSrvLicence.E_LicenceCheckState.Licence_valid &&
                                _TcDbSrvLicence.LicenceCheckState != TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo && LocalADSState == AdsState.Run)
                            {
                                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_consoleLogger, "Request with invalid license permission has been detected | Checking license");
                                await _TcDbSrvLicence.CheckLicenseAsync(true).ConfigureAwait(false);
                            }

                            // The state is read again after the optional check, so a re-check that
                            // succeeds lets this same request through.
                            if (_TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid
                                || _TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo)
                            {
                                // A valid licence without the Run state skips the inner switch and
                                // ends at the state error below.
                                if (LocalADSState == AdsState.Run)
                                {
                                    // Unknown groups return DeviceServiceNotSupported at once from
                                    // the default branch and never reach the task handling after
                                    // the outer switch.
                                    switch (indexGroup)
                                    {
                                        #region DBserver configuration interface

                                        case DBSrvIndexGroup.ConfigAdd:
                                            //Configname & global file data!, Update in Memory
                                            reqResponse = XmlConfigAdd(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.ConfigParaAdd:
                                            //Configname & global file data!, Update only Parameters in Memory
                                            reqResponse = XmlConfigAddPara(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.ConfigDelete:
                                            //Configname, Update in Memory
                                            reqResponse = XmlConfigDelete(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.ConfigRead:
                                            //Configname, Get Configdata from Memory
                                            reqResponse = XmlConfigRead(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.ConfigSymbolRead:
                                            //Configname, Get UploadInfo2-Symbollist-data from Memory
                                            reqResponse = XmlConfigReadSymbolList(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.ConfigDBRead:
                                            //Configname, Get UploadInfo2-Symboldata from Memory
                                            reqResponse = XmlDBConfigRead_ByQueryEditor(callbackInfo, cancel);
                                            break;

                                        #endregion

                                        #region DBserver DataBaseInfos

                                        case DBSrvIndexGroup.DBConOpen:
                                            //Open Database
                                            reqResponse = SQLDBConOpenAsync(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.DBConClose:
                                            //Close Database
                                            reqResponse = SqlDbConClose(callbackInfo, cancel);
                                            break;

                                        // Both command groups share one handler, which has to tell
                                        // them apart from the index group carried in callbackInfo.
                                        case DBSrvIndexGroup.SQLCMDSIMPLEONLY:
                                        case DBSrvIndexGroup.SQLCMDPARAONLY:
                                            reqResponse = SqlCmdAsync(callbackInfo, cancel);
                                            break;

                                        #endregion

                                        #region DBserver Database Read/Write

                                        // This case uses a constant from AdsPublicIndexGroup, not
                                        // from DBSrvIndexGroup, although it is matched against the
                                        // same indexGroup.
                                        case AdsPublicIndexGroup.SQLSELECT:
                                            reqResponse = ReadDataAsync(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.DBINFO:
                                            // The offset selects the schema query. Both XY-schema
                                            // offsets go to SQLGetTableSchemaAsync and both
                                            // name-schema offsets go to SQLGetTableSchemaSPAsync.
                                            // Any other offset is rejected as not supported.
                                            switch (indexOffset)
                                            {
                                                //Get Tabledata as Byte[] for Column
                                                case SQLDBInfoIndexTable.DBInfo_GetTableXYSchema:
                                                    reqResponse = SQLGetTableSchemaAsync(callbackInfo, cancel);
                                                    break;

                                                //Get Tabledata as Byte[] for ColumnName & Ordinal / Image for ColumnGetValues
                                                case SQLDBInfoIndexTable.DBInfo_GetStoredProcedureXYSchema:
                                                    reqResponse = SQLGetTableSchemaAsync(callbackInfo, cancel);
                                                    break;

                                                case SQLDBInfoIndexTable.DBInfo_GetTableNameSchema:
                                                case SQLDBInfoIndexTable.DBInfo_GetStoredProcedureNameSchema:
                                                    reqResponse = SQLGetTableSchemaSPAsync(callbackInfo, cancel);
                                                    break;

                                                default:
                                                    return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId);
                                            }
                                            break;

                                        case DBSrvIndexGroup.SQLEXEC:
                                        {
                                            // This switch has no default branch. Any offset other
                                            // than the two config operations leaves reqResponse
                                            // null, and the request then ends with DeviceError
                                            // rather than DeviceServiceNotSupported.
                                            switch (indexOffset)
                                            {
                                                case StoredProceduresOperationIndexTable.SQLSPNEWCONFIG:
                                                    reqResponse = SqlSpCreateNewConfig(callbackInfo, cancel);
                                                    break;

                                                case StoredProceduresOperationIndexTable.SQLSPRELEASECONFIG:
                                                    reqResponse = SqlSpReleaseConfig(callbackInfo, cancel);
                                                    break;
                                            }
                                        }
                                            break;

                                        case DBSrvIndexGroup.SQLSTOREDPROC:
                                        case DBSrvIndexGroup.SQLSTOREDPROCONLY:
                                        case DBSrvIndexGroup.SQLSTOREDPROCVOID:
                                            // The three stored-procedure groups share one handler,
                                            // which has to read the group from callbackInfo to
                                            // pick the variant.
                                            reqResponse = SqlStoredProceduresAsync(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.SQLGETSTOREDPROCVAL:
                                            //Execute SQLServerStored Procedure Command and get Values
                                            reqResponse = SQLSPGetValuesAsync(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.ClearData:
                                            reqResponse = ClearData(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.SQLDBVERIFYSTRC:
                                            reqResponse = SqlDbVerifyStrct(callbackInfo, cancel);
                                            break;

                                        #endregion

                                        #region PLC

                                        //PLCDB
                                        case DBSrvIndexGroup.PLCDBWrite:
                                            // PLC write requests are split by offset into four
                                            // handlers: single item, all values by variable, a
                                            // whole struct, or several items by symbol. Other
                                            // offsets are rejected.
                                            switch (indexOffset)
                                            {
                                                case PLCDBIndexOffset.ADDITEM:
                                                    reqResponse = PLCDBWriteAddValueList(callbackInfo, cancel);
                                                    break;

                                                case PLCDBIndexOffset.ADDALLBYVAR:
                                                    reqResponse = PLCDbWriteAsync(callbackInfo, cancel);
                                                    break;

                                                // DBAddRowStruct
                                                case PLCDBIndexOffset.ADDALLBYSTRUCT:
                                                    reqResponse = PLCDbWriteStructAsync(callbackInfo, cancel);
                                                    break;

                                                case PLCDBIndexOffset.ADDITEMS:
                                                    reqResponse = PLCDBWriteBySymbolAsync(callbackInfo, cancel);
                                                    break;

                                                default:
                                                    return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId);
                                            }
                                            break;

                                        case DBSrvIndexGroup.PLCDBRead:
                                            // PLC read accepts only the single-item and struct
                                            // offsets. ADDALLBYVAR and ADDITEMS are rejected here
                                            // even though the write side accepts them.
                                            switch (indexOffset)
                                            {
                                                case PLCDBIndexOffset.ADDITEM:
                                                    reqResponse = PLCDBReadAsync(callbackInfo, cancel);
                                                    break;

                                                case PLCDBIndexOffset.ADDALLBYSTRUCT:
                                                    reqResponse = PLCDBReadStructAsync(callbackInfo, cancel);
                                                    break;

                                                default:
                                                    return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId);
                                            }

                                            break;

                                        case DBSrvIndexGroup.PLCDBCommandPara:
                                            // The only handler in this dispatch that is called
                                            // without the cancellation token.
                                            reqResponse = PLCDBCommandAddParaListAsync(callbackInfo);
                                            break;

                                        case DBSrvIndexGroup.PLCDBCommand:
                                            reqResponse = PLCDBCommandAsync(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.PLCDBTableCreate:
                                            reqResponse = PLCDBTableCreateAsync(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.PLCDBSchemaCreate:
                                            reqResponse = CreateAsyncDb(callbackInfo, cancel);
                                            break;

                                        //autolog
                                        case DBSrvIndexGroup.PLCAutolog:
                                            reqResponse = PLCAutologAsync(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.PLCAutologStatus:
                                            reqResponse = RequestAutoLogInfo(callbackInfo, cancel);
                                            break;

                                        case DBSrvIndexGroup.RECONNECT:
                                            // The offset picks connect, start or stop of the
                                            // select notification. No default exists, so other
                                            // offsets leave reqResponse null and end as
                                            // DeviceError.
                                            switch (indexOffset)
                                            {
                                                case FunctionCode.SQLDEPENDENCYCONNECT:
                                                    reqResponse = SqlSelectNotificationConnectAsync(callbackInfo, cancel);
                                                    break;

                                                case FunctionCode.SQLDEPENDENCYSTART:
                                                    reqResponse = SqlSelectNotificationStartAsync(callbackInfo, cancel);
                                                    break;

                                                case FunctionCode.SQLDEPENDENCYSTOP:
                                                    reqResponse = SqlSelectNotificationStopAsync(callbackInfo, cancel);
                                                    break;
                                            }
                                            break;

                                        #endregion

                                        #region NoSQL

                                        case NoSQLIndexGroup.CMD:
                                            reqResponse = NoSqlCmdAsync(callbackInfo, cancel);
                                            break;

                                        case NoSQLIndexGroup.CREATECOLLECTION:
                                            reqResponse = NoSqlCreateCollectionAsync(callbackInfo, cancel);
                                            break;

                                        case NoSQLIndexGroup.INFO:
                                            reqResponse = NoSqlGetCollectionSchemaAsync(callbackInfo, cancel);
                                            break;

                                        case NoSQLIndexGroup.READ:
                                            // NoSQL READ streams its result through
                                            // ReadDataAsStream, while READSCALAR uses
                                            // NoSqlReadData.
                                            reqResponse = ReadDataAsStream(callbackInfo, cancel);
                                            break;

                                        case NoSQLIndexGroup.READSCALAR:
                                            reqResponse = NoSqlReadData(callbackInfo, cancel);
                                            break;

                                        #endregion

                                        default:
                                            return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId);
                                    }
                                    // Reached only on the licensed Run path with a task set. It
                                    // leaves the outer switch towards the await below.
                                    break;
                                }
                            }

                            // Reached whenever the licence or the state gate failed, and the state
                            // is tested first. With an invalid licence outside Run the answer is
                            // DeviceInvalidState; with an invalid licence in Run, after a re-check
                            // that also fails, it is DeviceLicenseInvalid.
                            if (LocalADSState != AdsState.Run)
                            {
                                return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceInvalidState, invokeId);
                            }
                            else
                            {
                                return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceLicenseInvalid, invokeId);
                            }
                    }

                    // The handler task is awaited only here, so exceptions thrown inside a handler
                    // surface at this point and are caught below.
                    if (reqResponse != null)
                    {
                        var response = await reqResponse.ConfigureAwait(false);
                        // The serialised response length is added to SendData. The ADS return code
                        // of the handler is passed on unchanged together with the data.
                        var data = response.GetBytes().AsMemory();
                        _statistic.SendData += (ulong)data.Length;
                        return new ResultReadWriteBytes(response.ADSReturnCode, data, invokeId);
                    }
                    else
                    {
                        // Logged when a case matched but selected no handler, as with the
                        // sub-switches that have no default branch.
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.AdsRequestFailed, "Task was not set at the end of the ADS Request");
                        return ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceError, invokeId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the licence check, a handler call or an awaited handler, is
                // logged with its message and mapped to InternalError for the client.
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.AdsError, ex, ex.Message);
                return ResultReadWriteBytes.CreateError(AdsErrorCode.InternalError, invokeId);
            }
        }

        /// <summary>
        /// ADS write request
        /// </summary>
        /// <param name="target">ads address of ADS client who sent a ADS request</param>
        /// <param name="invokeId">ADS request ID</param>
        /// <param name="indexGroup">ADS IndexGroup</param>
        /// <param name="indexOffset">ADS IndexOffset</param>
        /// <param name="writeData">data bytes of ADS client of the write process</param>
        /// <param name="cancel">! Is not supported right now with timout's less than ~1 second</param>
        /// <returns>returns result</returns>
        protected override async Task<ResultWrite> OnWriteAsync(AmsAddress target,
            uint invokeId,
            uint indexGroup,
            uint indexOffset,
            ReadOnlyMemory<byte> writeData,
            CancellationToken cancel)
        {
            // Increment the statstitic counter
            _statistic.ADSRequests += 1;
            // Counted in the same way as read-write requests, before dispatch.
            _statistic.ReceiveData += (uint)(writeData.Length);
            // NoError stays the result for the SYMTAB reset, which sets no other code.
            var ret = AdsErrorCode.NoError;
            try
            {
                if (indexGroup < (uint)E_AdsServiceIndexGroups.CONIDX_FROM)
                {
                    // Tc2-range writes produce their own ResultWrite and bypass the switch below.
                    return await Tc2WriteDispatchAsync(target, invokeId, indexGroup, indexOffset, writeData, cancel)
                        .ConfigureAwait(false);
                }
                else
                {
                    Task<AdsReqResponse> reqResponse = null;

                    switch (indexGroup)
                    {
                        case DBSrvIndexGroup.SYMTAB:
                            // A write to SYMTAB carries no meaningful payload. It zeroes all three
                            // counters, including the increment this request just made, and resets
                            // the observable task scheduler.
                            _statistic.ADSRequests = 0;
                            _statistic.ReceiveData = 0;
                            _statistic.SendData = 0;
                            _observableTaskScheduler.Reset();
                            break;

                        case DBSrvIndexGroup.DBTypeSupportInfos:
                            reqResponse = SetDBTypeSupportInfos(target, invokeId, indexGroup, indexOffset, writeData, cancel);
                            // The task is awaited first, so reading Result afterwards does not
                            // block.
                            await reqResponse.ConfigureAwait(false);
                            ret = reqResponse.Result.ADSReturnCode;
                            break;

                        default:
                            // Only SYMTAB and DBTypeSupportInfos are accepted as non-Tc2 writes.
                            ret = AdsErrorCode.DeviceServiceNotSupported;
                            break;
                    }
                }
            }
            catch (Exception exAds)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.AdsError, exAds, exAds.Message);
                // Any exception during a write is logged and reported to the client as
                // InternalError.
                ret = AdsErrorCode.InternalError;
            }

            // A single exit point for the switch, error and exception paths.
            return new ResultWrite(ret, invokeId);
        }

        #region License routines

        /// <summary>
        /// Keeps the server state in line with licence changes. A valid or demo licence moves the
        /// state to Idle unless autolog is running, and that preserves AutologMode. Any other
        /// licence state forces Invalid, even while autolog is active.
        /// </summary>
        private void _TcDbSrvLicence_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TcDbSrvLicence.LicenceCheckState))
            {
                if (_TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid
                    || _TcDbSrvLicence.LicenceCheckState == TcDbSrvLicence.E_LicenceCheckState.Licence_valid_demo)
                {
                    if (_localTcDbSrvState != TcDbSrvState.AutologMode)
                    {
                        _localTcDbSrvState = TcDbSrvState.Idle;
                    }
                }
                else
                {
                    _localTcDbSrvState = TcDbSrvState.Invalid;
                }
            }
        }

        #endregion

        #region Timer

        /// <summary>
        /// Timer callbacks are synchronous. The async work is started and its task discarded, so
        /// the callback returns at once and the task's outcome is not observed here.
        /// </summary>
        private void AutologErrorAdapterNotificationTimer(object state)
        {
            _ = AutologErrorAdapterNotificationTimerAsync(state);
        }

        /// <summary>
        /// Same pattern as the autolog timer: the notification is started without waiting for it.
        /// </summary>
        private void DBConnectionNotificationTimer(object state)
        {
            _ = SendNotification(state);
        }

        #endregion

        #region Path Calc
        /// <summary>
        /// Resolves the ConfigurationFile:Path setting to an absolute file path and creates its
        /// folder. An empty string means the path could not be determined, and Init then logs that
        /// the file is missing.
        /// </summary>
        private string? GetConfigPath()
        {

            string? path = appConfig.GetSection("ConfigurationFile")?["Path"];
            // A missing, empty or whitespace-only setting gives an empty path.
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            // 1) Slashes normalisieren
            path = path.Replace('\\', '/');

            // 2) Prefix ersetzen + relativen Rest übernehmen
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // A setting made only of separators, such as "//", splits into no parts.
            if (parts.Length == 0)
            {
                return string.Empty;
            }

            // "%TWINCAT_BOOT%/TF6420DBServer/TF6420DBServerConfig.xml"
            // => parts[0] = "%TWINCAT_BOOT%"
            if (parts.Length > 0 && parts[0] == "%TWINCAT_BOOT%")
            {
                string? twincatBaseDir = null;

                // Only Windows with a TwinCAT system service build of at least 4026 uses the fixed
                // ProgramData boot folder. Older Windows builds fall through to the folder search
                // below. Init awaits the service information refresh before calling this method.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && _LocalTcSystemServiceBuild >= 4026)
                {
                    twincatBaseDir = @"C:\ProgramData\Privalix\TwinCAT\3.1\Boot";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    twincatBaseDir = "/etc/TwinCAT/3.1/Boot";
                }
                else
                {
                    // Ableitung von Projektordner auf TwinCAT/3.1/Boot
                    var di = new DirectoryInfo(Path.GetFullPath(Assembly.GetEntryAssembly().Location));
                    // The search starts at the entry assembly file itself and walks up parent
                    // folders until one is named TwinCAT, ignoring case. Example:
                    // ".../TwinCAT/Functions/App/app.dll" stops at ".../TwinCAT", and "3.1/Boot"
                    // is appended. If no such folder exists, the path stays empty.
                    while (di != null && !di.Name.Equals("TwinCAT", StringComparison.OrdinalIgnoreCase))
                    {
                        di = di.Parent;
                    }
                    if (di != null)
                    {
                        twincatBaseDir = Path.Combine(@$"{di?.FullName}", "3.1", "Boot");
                    }
                }

                if (!string.IsNullOrEmpty(twincatBaseDir))
                {
                    parts[0] = twincatBaseDir;
                    // The placeholder segment is replaced by the absolute base and the remaining
                    // segments are appended. Example: base ".../Boot" with parts "TF6420DBServer"
                    // and "TF6420DBServerConfig.xml" gives
                    // ".../Boot/TF6420DBServer/TF6420DBServerConfig.xml".
                    string bootConfigPath = Path.GetFullPath(Path.Combine(parts));
                    // The folder is created, so a default configuration can be written there.
                    Directory.CreateDirectory(Path.GetDirectoryName(bootConfigPath));
                    return bootConfigPath;
                }
                else
                {
                    return string.Empty;
                }
            }
            else 
            {
                // Any other path is taken relative to the folder of this assembly; an absolute
                // path stays as it is. The folder is created, so a default configuration can be
                // written there.
                string configPath = Path.GetFullPath(path, AssemblyDirectory);
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                return configPath;

            };

        }
        #endregion

        #region Local functions

        /// <summary>
        /// Async initalisation of DBserver intern settings
        /// </summary>
        /// <returns></returns>
        private async Task<bool> Init()
        {

            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Init...");

            // The version query starts before the config and adapter objects are created, so both
            // run at the same time. It is awaited before GetConfigPath, which reads
            // _LocalTcSystemServiceBuild.
            var t_TcSysServiceVersion = RefreshLocalTwinCATServiceInformationAsync(CancellationToken.None);

            //Configuration
            if (_configurationFile == null)
            {
                // The configuration object and the data adapter are created only on the first
                // Init. Later calls reuse them and only refresh ConfigPath and the read
                // configuration.
                _configurationFile = new(appConfig, string.Empty);
            }

            //Databaseadapter
            if (_DataAdapter == null)
            {
                _DataAdapter = new(_dbTypeAssemblies, _configurationFile);
            }
            await t_TcSysServiceVersion.ConfigureAwait(false);

            _configurationFile.ConfigPath = GetConfigPath();
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Reading the configuration file from " + _configurationFile.ConfigPath + "...");

            // Check configuration file
            if (string.IsNullOrEmpty(_configurationFile.ConfigPath) || !System.IO.File.Exists(_configurationFile.ConfigPath))
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.ConfigFileNotFound, "Cannot find TwinCAT root folder for configurationfile.");
            }

            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Get config Path: " + _configurationFile.ConfigPath);

            // A failed read returns false at the else branch before any logger or list reset
            // happens.
            if (_configurationFile.ReadConfigXML())
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Reading the configuration file...done");
                try
                {
                    // An unknown encoding name raises ArgumentException. It is caught, and
                    // according to the warning the default encoding stays in effect.
                    AdsProtocolEncoding.SetEncoding(_configurationFile.Config.DBSrvSettings.AdsStringEncoding);
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_consoleLogger, "ADS protocol string encoding: {Encoding}", AdsProtocolEncoding.Encoding.EncodingName);
                }
                catch (ArgumentException argEx)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_consoleLogger, argEx, "Invalid AdsStringEncoding in configuration, using default (UTF-8)");
                }

                // The three value lists are cleared on every successful configuration read, so
                // entries from a previous init do not survive.
                DBSchemaDataValueList.Clean();
                DBWriteValueList.Clean();
                DBWriteParaValueList.Clean();

                try
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Init Text-Errorlogger...");

                    // The logger is closed before its path, mode and size change, so a repeated
                    // Init can reopen it with the new settings.
                    if (_TcDbSrvLogger.IsOpen)
                    {
                        _TcDbSrvLogger.Close();
                    }

                    _TcDbSrvLogger.LogPath = _configurationFile.Config.DBSrvSettings.LogPath;
                    // The numeric LogMode from the configuration is converted with Enum.ToObject.
                    // Any value other than NoLog leads to Open below.
                    _TcDbSrvLogger.LogMode = (ErrorLogger.E_LogMode)Enum.ToObject(typeof(ErrorLogger.E_LogMode), _configurationFile.Config.DBSrvSettings.LogMode);
                    _TcDbSrvLogger.MaxLength_MB = _configurationFile.Config.DBSrvSettings.LogMaxLength;

                    if (_TcDbSrvLogger.LogMode != ErrorLogger.E_LogMode.NoLog)
                    {
                        _TcDbSrvLogger.Open();
                        // The only logger problem that makes Init return false is an opened logger
                        // whose file does not exist. Exceptions while configuring the logger are
                        // written at debug level only and Init continues.
                        if (!System.IO.File.Exists(_TcDbSrvLogger.LogFilePath))
                        {
                            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.LogFileNotFound, "Logfile does not exist: " + _TcDbSrvLogger.LogFilePath);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Error during init Text-Errorlogger");
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, ex.Message);
                }
                finally
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Init Text-Errorlogger...done");
                }
            }
            else
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.ConfigurationLoadFailed, "Loading XML configuration file failed.");
                return false;
            }

            // Verification runs only after a successful read. Its findings are warnings and never
            // change the result of Init.
            VerifyConfiguration();
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Init...done");
            return true;
        }

        private void VerifyConfiguration()
        {
            // Without a loaded configuration there is nothing to verify and no warning is raised.
            if (_configurationFile?.Config == null)
            {
                return;
            }

            var verifier = new TF6420DBSrv.Configuration.Core.ConfigurationVerifier();
            var results = verifier.Verify(_configurationFile.Config);
            // Each verifier result is forwarded as a warning event. None of them stops startup.
            foreach (var result in results)
            {
                OnTcMsgWarningEvent(this, result.Message);
            }
        }

        /// <summary>
        /// Create and start Autolog controller
        /// </summary>
        /// <returns></returns>
        private async Task InitAutoLogController(CancellationToken ct)
        {
            // A new controller is built on every call and replaces _autologController. It receives
            // the configuration, the plugin list, the logger and the shared AsyncSemaphoreSlim.
            _autologController = new AutologController(_configurationFile, _dbTypeAssemblies, _consoleLogger, AsyncSemaphoreSlim);

            // The controller is initialised and started only from Idle. In Invalid or any other
            // state it is created but left unstarted.
            if (LocalTcDbSrvState == TcDbSrvState.Idle)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Init Autolog-Controller...");
                if (await _autologController.InitAsync(true, ct).ConfigureAwait(false))
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Start Autolog-Controller...");
                    await _autologController.StartAsync(ct).ConfigureAwait(false);
                    // AutologMode is set only after a successful start. The licence handler keeps
                    // this state when the licence becomes valid again.
                    LocalTcDbSrvState = TcDbSrvState.AutologMode;
                }
                else
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "No Autologgroups initialized to start logging.");
                }
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Init Autolog-Controller...done");
            }
        }
        #endregion

        /// <summary>
        /// Start to connect the Instance library of DB-SrvPlugins
        /// Library implements database management connection based on dlls
        /// </summary>
        private void LoadDBTypeExtension(bool researched = false)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Reading database plugin dlls...");
            // A repeat call without researched only logs the cached list. Passing true forces a
            // fresh scan.
            if (this._dbExtensionsSearched && !researched)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Extensions already loaded. Skipping reload.");
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, this._dbTypeAssemblies.Count.ToString() + " DBTypeExtensions found:");
                foreach (var assm in this._dbTypeAssemblies)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, assm.DBType.Description);
                }
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Reading database plugin dlls...done");
                return;
            }
            // Clear the List
            this._dbTypeAssemblies.Clear();

            var sw = Stopwatch.StartNew();
            try
            {
                // DBTypeExtensions
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Assembly Path:" + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), appConfig.GetSection("AppSettings")["DbExtensionPathTcOs"]));
                // The DbExtensionPathTcOs setting is resolved against the folder of the executing
                // assembly, and GetFullPath normalises relative segments.
                string dbExtensionPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), appConfig.GetSection("AppSettings")["DbExtensionPathTcOs"]));

                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Checking Path(" + dbExtensionPath + ") for dbtypeextensions...");

                // A missing folder returns without setting _dbExtensionsSearched, so the next call
                // scans again.
                if (String.IsNullOrEmpty(dbExtensionPath) || !Directory.Exists(dbExtensionPath))
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_consoleLogger, TcDbSrvEventIds.DBExtensionPathInvalid, "DBTypeExtension path invalid or not found.");
                    return;
                }

                // Subfolders are searched too. Files whose name contains the excluded text, in any
                // case, are skipped before loading.
                var dllPaths = Directory.GetFiles(dbExtensionPath, "*.dll", SearchOption.AllDirectories)
                    .Where(p => !Path.GetFileName(p).Contains("Wowbagger", StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                // SupportedDBTypes.xml in the plugin root decides which DLLs are enabled.
                var supportedDBCfgPath = Path.Combine(dbExtensionPath, "SupportedDBTypes.xml");
                var supportedCfgExists = File.Exists(supportedDBCfgPath);

                var cfgs = new SupportedDBsConfig();
                if (supportedCfgExists)
                {
                    try
                    {
                        cfgs.ReadConfig(supportedDBCfgPath);
                        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Loaded SupportedDBTypes.xml.");
                    }
                    catch (Exception ex)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_consoleLogger, TcDbSrvEventIds.SupportedDBTypesReadFailed, "Failed to read SupportedDBTypes.xml: " + ex.Message);
                        // An unreadable file is treated as absent, so it is rewritten at the end
                        // with every loaded plugin enabled.
                        supportedCfgExists = false;
                    }
                }

                // The dictionary holds one plugin per DBTypeID. A DLL with an ID already present
                // replaces the earlier entry, and under parallel loading the one that remains does
                // not follow file order.
                var assembliesByTypeId = new ConcurrentDictionary<int, DBTypeAssembly>();
                var fileConfigsAdded = new ConcurrentBag<string>();
                var errors = new ConcurrentBag<string>();

                // Top-level parallelism: only DLL-level (module mapping allowed across threads).
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                };

                var swParallel = Stopwatch.StartNew();

                // DLLs are loaded in parallel, up to one per processor. Per-DLL failures are
                // caught inside the loop so the other DLLs still load.
                Parallel.ForEach(dllPaths, parallelOptions, dllPath =>
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Checking Path(" + dllPath + ")...");

                    try
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Init DBTypeExtensions(" + dllPath + ") by assemblyloadcontext...");
                        // In the shown code the returned assembly is used only for its name in the
                        // log. The plugin object is then built from the DLL path.
                        Assembly tmpAssm = AssemblyLoadContextResolver.GetDefaultAssemblyReference(dllPath);
                        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Init DBTypeExtensions(" + dllPath + ") | Assemblyname: " + tmpAssm.FullName);

                        DBTypeExtension DBTypeExtensionPlugin = new DBTypeExtension(dllPath);

                        // Optional XML pruning: if we have no entry for this driver yet, auto-add once (thread-safe-ish).
                        if (supportedCfgExists)
                        {
                            // If the XML does not report the DLL as enabled, an enabled entry is
                            // added and the check is repeated. The DLL is skipped only when it
                            // still reads as disabled. These in-memory additions are not saved,
                            // because WriteConfig runs only when the XML was absent or unreadable.
                            bool enabled = cfgs.IsEnabled(Path.GetFileName(dllPath));
                            if (!enabled)
                            {
                                cfgs.AddConfig(Path.GetFileName(dllPath), true);
                                fileConfigsAdded.Add(Path.GetFileName(dllPath));
                            }

                            if (!cfgs.IsEnabled(Path.GetFileName(dllPath)))
                            {
                                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "DBServer Extension disabled by config: " + dllPath);
                                return;
                            }
                        }
                        else
                        {
                            // Without the XML every loaded plugin is written to it as enabled.
                            fileConfigsAdded.Add(Path.GetFileName(dllPath));
                        }

                        // Registration happens only after the enable check, so a disabled DLL is
                        // loaded but never registered.
                        assembliesByTypeId[DBTypeExtensionPlugin.DBType.DBTypeID] = DBTypeExtensionPlugin;
                    }
                    catch (Exception ex)
                    {
                        var msg = "Plugin assembly load error: " + ex.Message;
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.PluginLoadError, msg);
                        // The error is logged right away and collected again for the summary after
                        // the loop.
                        errors.Add(ex.Message);
                    }
                });

                swParallel.Stop();

                // Sorting by DBTypeID fixes the list order whatever order the threads finished in.
                // For example, IDs 3, 1, 2 are stored as 1, 2, 3.
                _dbTypeAssemblies.AddRange(assembliesByTypeId.OrderBy(kv => kv.Key).Select(kv => kv.Value));

                // Update XML mapping once at the end (avoid concurrent file writes).
                if (!supportedCfgExists)
                {
                    // Distinct removes repeated file names, which can occur because the same file
                    // name may exist in several subfolders.
                    foreach (var p in fileConfigsAdded.Distinct())
                    {
                        cfgs.AddConfig(p, true);
                    }

                    try
                    {
                        cfgs.WriteConfig(supportedDBCfgPath);
                        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, supportedDBCfgPath + " created.");
                    }
                    catch (Exception ex)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_consoleLogger, TcDbSrvEventIds.SupportedDBTypesWriteFailed, "Failed to write SupportedDBTypes.xml: " + ex.Message);
                    }
                }

                // Set only when the scan reaches this point. An early return or an outer exception
                // leaves it false, so the next call rescans.
                _dbExtensionsSearched = true;
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, $"DBTypeExtension parallel load took {swParallel.ElapsedMilliseconds} ms (total {sw.ElapsedMilliseconds} ms).");

                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, this._dbTypeAssemblies.Count.ToString() + " DBTypeExtensions loaded:");
                foreach (var kv in _dbTypeAssemblies)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, kv.DBType.Description);
                }

                // Failed DLLs are listed again after the loaded ones, one error entry per failure.
                if (!errors.IsEmpty)
                {
                    foreach (var e in errors)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.PluginLoadError, "Plugin assembly load error: " + e);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-DLL loop, such as resolving the path or
                // enumerating files. The plugin list then stays as far as it was built.
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(_consoleLogger, TcDbSrvEventIds.PluginLoadError, "Plugin assembly load error: " + ex.Message);
            }
            finally
            {
                sw.Stop();
                // Runs on every exit, including the early return for a missing folder, so the
                // total time is always logged.
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_consoleLogger, "Reading database plugin dlls...done (elapsed " + sw.ElapsedMilliseconds + " ms).");
            }
        }
    }
}
