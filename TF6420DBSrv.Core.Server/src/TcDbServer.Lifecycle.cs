/*
 * Implements the TwinCAT ADS server for the database service: it answers ADS read, device-state,
 * control and notification requests, and runs the configuration lifecycle. The constructor loads
 * appsettings.json and creates the shared lists, lock objects, licence object and scheduler, then
 * calls InitTc2Api last. After that, ConfigurationInit, ConfigurationStart and ConfigurationStop
 * move LocalADSState to Init, Run and Stop. Notification requests register entries in
 * _NotificationList, and some get timers that push samples. The OnTcMsg* helpers write each
 * message to the console logger and also raise TcDBSrvMsgEvent, which the constructor wires to
 * ErrorLogger.LogMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.Errors;
using TF6420DBSrv.Core.Server.Autolog;
using TF6420DBSrv.Data;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;

namespace TF6420DBSrv.Core.Server
{
    #region declarations

    public partial class TcDbServer : AdsServer, IDisposable
    {
        #region constructor
        /// <summary>
        /// Registers the server on ADSSrvPort under the name "TF6420". The body's order matters:
        /// appConfig must be built before ServerName is read and before TcDbSrvLicence is created,
        /// because both read from it. The message event is subscribed before any OnTcMsg*Event call
        /// can run.
        /// </summary>
        public TcDbServer(ILoggerFactory loggerFactory) : base(TF6420DBSrv.ADSCommunication.ADSSrvConstants.ADSSrvPort, "TF6420", loggerFactory)
        {
            if (loggerFactory == null)
                throw new ArgumentNullException(nameof(loggerFactory));
            ILogger<TcDbServer> logger = loggerFactory.CreateLogger<TcDbServer>();
            // Server version built from major.minor.build of the executing assembly, converted to
            // the standard ADS form.
            serverVersion = new AdsVersion(AssemblyVersion.Major, AssemblyVersion.Minor, AssemblyVersion.Build).ConvertToStandard();
            // Reads appsettings.json from the assembly's folder rather than the working directory.
            // Because AddJsonFile is given no optional flag, a missing file makes Build throw, so
            // construction fails.
            appConfig = new ConfigurationBuilder().SetBasePath(AssemblyDirectory).AddJsonFile("appsettings.json").Build();
            // The logger comes from the factory checked above; the null-coalescing throw only
            // guards a factory that returns null.
            _consoleLogger = logger ?? throw new ArgumentNullException(nameof(logger));
            _consoleLogger.LogTrace("Logger attached to the TF6420-Database-Server process.");
            _consoleLogger.LogTrace("MainThread: " + Thread.CurrentThread.ManagedThreadId.ToString());
            _consoleLogger.LogInformation(string.Format("TwinCAT3 Database Server: {0}", AssemblyVersion.ToString()));
            _TcDbSrvLogger = new ErrorLogger(AssemblyVersion.ToString());
            // From here on, every OnTcMsgErrorEvent, OnTcMsgEvent, OnTcMsgInfoEvent and
            // OnTcMsgWarningEvent call also reaches the ErrorLogger.
            TcDBSrvMsgEvent += _TcDbSrvLogger.LogMessage;
            _taskFactory = new TaskFactory<Task<AdsErrorCode>>();
            _statistic = new TcDbSrvStats();
            // Each state property has its own lock object, so setting the ADS state and setting
            // the server state never block each other.
            objLockAdsState = new object();
            objLockTcDbSrvState = new object();
            _tc2LockOpenConn = new object();
            _tc2LockCloseConn = new object();
            // With an initial and maximum count of 1, this semaphore lets only one holder in at a
            // time and works as an async-friendly mutex.
            AsyncSemaphoreSlim = new SemaphoreSlim(1, 1);
            // Reads the Service:Name key from appsettings.json; the value is null when the key is
            // missing.
            ServerName = appConfig.GetSection("Service")["Name"];
            _dbTypeAssemblies = new List<DBTypeAssembly>();
            _DbConnectorList = new DBConnectionList();
            // The licence object shares this server's name, logger and configuration; its property
            // changes are handled in _TcDbSrvLicence_PropertyChanged.
            _TcDbSrvLicence = new TcDbSrvLicence(ServerName, logger, appConfig);
            _TcDbSrvLicence.PropertyChanged += _TcDbSrvLicence_PropertyChanged;
            // One scheduler slot per logical processor reported by the runtime.
            _observableTaskScheduler = new ObservableTaskScheduler(Environment.ProcessorCount);
            _DBWriteValueList = new ValueList<byte[]>(true);
            _DBWriteParaValueList = new ValueList<PLCDBCmdParameterValues>(true);
            _SPConfigList = new ValueList<StoredProcedureConfig>(false);
            _DBSchemaDataValueList = new ValueList<byte[]>(true);
            _NotificationList = new TcDBSrvNotificationList();
            // Called last, once every list, lock and logger it could use already exists.
            InitTc2Api();
        }
        #endregion
        #region properties
        /// <summary>
        /// Static so that it can be used before any instance state exists. It gives the folder of
        /// the assembly that contains TcDbServer, which is where appsettings.json is loaded from.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetAssembly(typeof(TcDbServer)).Location;
                return Path.GetDirectoryName(codeBase);
            }
        }

        /// <summary>
        /// Read again on each access. The constructor uses it for the log banner, the ErrorLogger
        /// and serverVersion.
        /// </summary>
        public Version AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version;

        public TF6420ConfigData ConfigurationData => _configurationFile.Config;

        public DBDataAdapter DataAdapter => _DataAdapter;

        public DBConnectionList DBConnList => _DbConnectorList;

        public ValueList<byte[]> DBSchemaDataValueList => _DBSchemaDataValueList;

        public ValueList<PLCDBCmdParameterValues> DBWriteParaValueList => _DBWriteParaValueList;

        public ValueList<byte[]> DBWriteValueList => _DBWriteValueList;
        /// <summary>
        /// The getter reads without locking; only writes are serialized. Setting the value it
        /// already holds logs nothing, so repeated calls with one state stay quiet.
        /// </summary>
        public AdsState LocalADSState
        {
            get => _LocalADSState;
            set
            {
                lock (objLockAdsState)
                {
                    if (value != _LocalADSState)
                    {
                        _LocalADSState = value;
                        _consoleLogger.LogDebug("adsServer state changed to {0}", LocalADSState.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as LocalADSState, but changes are logged at trace level. Writing
        /// _localTcDbSrvState directly skips both the lock and the log.
        /// </summary>
        public TcDbSrvState LocalTcDbSrvState
        {
            get => _localTcDbSrvState;
            set
            {
                lock (objLockTcDbSrvState)
                {
                    if (value != _localTcDbSrvState)
                    {
                        _localTcDbSrvState = value;
                        _consoleLogger.LogTrace("TcDbSrv-State changed to {0}", _localTcDbSrvState);
                    }
                }
            }
        }

        public TcDBSrvNotificationList NotificationList => _NotificationList;

        public ValueList<StoredProcedureConfig> SPConfigList => _SPConfigList;
        /// <summary>
        /// Convert.ToByte throws OverflowException when Major or Minor exceeds 255. For example,
        /// version 3.1.1234 gives 3, 1, 1234. Unlike serverVersion, no standard conversion is
        /// applied.
        /// </summary>
        public AdsVersion Version => new((int)Convert.ToByte(AssemblyVersion.Major), (int)Convert.ToByte(AssemblyVersion.Minor), AssemblyVersion.Build);
        /// <summary>
        /// Static, so each new TcDbServer replaces the configuration seen by every instance.
        /// </summary>
        private static IConfigurationRoot appConfig { get; set; }
        #endregion
        #region Events
        /// <summary>
        /// Raised only when an ADS write-control request asks for AdsState.Shutdown; the host is
        /// expected to handle the stop.
        /// </summary>
        public event EventHandler<EventArgs> ShutdownRequested = null;

        private event EventHandler<ErrorLogger.TcDBSrvMsgArgs> TcDBSrvMsgEvent = null;
        #endregion
        #region Methods
        /// <summary>
        /// Connects to the local SystemService port with a 10 s timeout, reads its device info and
        /// keeps the build number. Any failure, cancellation included, is logged as a warning and
        /// leaves the build at 0. A value of 0 therefore means the SystemService could not be
        /// reached.
        /// </summary>
        private async Task RefreshLocalTwinCATServiceInformationAsync(CancellationToken cancellationToken)
        {
            using (AdsClient cAdsClient = new AdsClient())
            {
                try
                {
                    _consoleLogger.LogDebug("Check local SystemService Version...");
                    cAdsClient.Timeout = 10000;
                    await cAdsClient.ConnectAsync(new AmsAddress(AmsPort.SystemService), cancellationToken).ConfigureAwait(false);
                    ResultDeviceInfo deviceInfoLocal = await cAdsClient.ReadDeviceInfoAsync(cancellationToken).ConfigureAwait(false);

                    _LocalTcSystemServiceBuild = deviceInfoLocal.Version.ConvertToStandard().Build;
                    _consoleLogger.LogDebug($"TwinCAT SystemService: {deviceInfoLocal.Version.ConvertToStandard()}");
                }
                catch (Exception ex)
                {
                    _consoleLogger.LogWarning(TcDbSrvEventIds.TcSystemServiceUnavailable, "Cannot connect to TwinCAT SystemService: " + ex.Message);
                    _LocalTcSystemServiceBuild = 0;
                }
                finally
                {
                    // Disconnects before the using block disposes the client, on success and on
                    // failure alike.
                    cAdsClient?.Disconnect();
                }
            }
        }
        /// <summary>
        /// Resets the restart time and traffic counters and sets the process priority to Normal. It
        /// clears _dbExtensionsSearched so the extensions are scanned again, then runs Init and the
        /// extension load in parallel on the thread pool. LocalADSState becomes Init only after
        /// both finish. The bool result of Init is discarded, so a false result still ends in the
        /// Init state. An exception from either task propagates and leaves the state unchanged.
        /// </summary>
        public async Task ConfigurationInit(CancellationToken ct)
        {
            _consoleLogger.LogTrace($"Starting the current running configuration...");
            _statistic.LastRestart = DateTime.Now;
            _statistic.ADSRequests = 0;
            _statistic.ReceiveData = 0;
            _statistic.SendData = 0;
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;

            _dbExtensionsSearched = false;

            // Started before Init so the extension scan overlaps with Init. The token only stops
            // the task if cancellation comes before it starts.
            Task loadExtension = Task.Run(() =>
            {
                LoadDBTypeExtension(false);
            }, ct);

            _ = await Task.Run<bool>(() =>
            {
                return Init();
            }, ct).ConfigureAwait(false);
            // Awaited after Init, so an exception from the extension load surfaces only once Init
            // has completed.
            await loadExtension.ConfigureAwait(false);
            LocalADSState = AdsState.Init;
        }
        /// <summary>
        /// The licence check is awaited, but its result is only logged. Run is set even when
        /// LicenceCheckState reports a failure, once InitAutoLogController has completed without
        /// throwing.
        /// </summary>
        public async Task ConfigurationStart(CancellationToken ct)
        {
            OnTcMsgInfoEvent(this, "### ConfigurationStart");
            await _TcDbSrvLicence.CheckLicenseAsync(false).ConfigureAwait(false);
            OnTcMsgInfoEvent(this, "LicenseCheck Result: " + _TcDbSrvLicence.LicenceCheckState.ToString());
            OnTcMsgInfoEvent(this, "LicenseCheck Message: " + _TcDbSrvLicence.LastMessage);
            // 24 × 60 × 60000 = 86,400,000 ms.
            _TcDbSrvLicence.StartCheckTimer(24 * 60 * 60000); // Check TcDBSrv-License every day
            await InitAutoLogController(ct).ConfigureAwait(false);
            LocalADSState = AdsState.Run;
        }

        /// <summary>
        /// Stops the daily licence timer and marks the server Stopped, then sets the ADS state to
        /// Stop.
        /// </summary>
        public void ConfigurationStop()
        {
            OnTcMsgInfoEvent(this, "Configuration Stopping...");
            _consoleLogger.LogTrace($"Stopping the current running configuration...");
            _TcDbSrvLicence.StopCheckTimer();
            // Written to the field directly, so no lock is taken and no state-change trace is
            // logged.
            _localTcDbSrvState = TcDbSrvState.Stopped;
            OnTcMsgInfoEvent(this, "Configuration Stopped.");
            LocalADSState = AdsState.Stop;
        }

        [Obsolete]
        protected override async Task<AdsErrorCode> AddDeviceNotificationIndicationAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int dataLength, NotificationSettings settings, CancellationToken cancel)
        {
            _statistic.ADSRequests++;
            uint hNotification = 0;
            AdsErrorCode returnCode = AdsErrorCode.NoError;
            switch (indexGroup)
            {
                case (uint)ReservedIndexGroups.TcDbSrvAutologErrorNotificationTimer:
                    // Reads the autolog groups from the loaded configuration file; this request
                    // depends on that configuration being present.
                    if (_configurationFile.Config.AutoLogGroupList.Any())
                    {
                        TcDBSrvNotification autoLogErrorAdapterNotification = new TcDBSrvNotification(new ST_ADSInfo(E_ADSType.eADS_Notification, sender, invokeId, indexGroup, indexOffset, (uint)dataLength), settings);
                        // The timer fires at once (due time 0) and then every CycleTime (turned
                        // into milliseconds as below), passing the notification as state. The
                        // timer is only created when at least one autolog group is configured;
                        // otherwise the request is refused with DeviceServiceNotSupported and the
                        // handle stays 0.
                        autoLogErrorAdapterNotification.NotificationTimer = new Timer(AutologErrorAdapterNotificationTimer, autoLogErrorAdapterNotification, 0, autoLogErrorAdapterNotification.Settings.CycleTime / 10000);
                        hNotification = _NotificationList.Add(autoLogErrorAdapterNotification);
                    }
                    else
                    {
                        returnCode = AdsErrorCode.DeviceServiceNotSupported;
                    }

                    break;

                case (uint)ReservedIndexGroups.TcDbSrvStatisticNotificationTimer:
                    TcDBSrvNotification statisticNotification = new TcDBSrvNotification(new ST_ADSInfo(E_ADSType.eADS_Notification, sender, invokeId, indexGroup, indexOffset, (uint)dataLength), settings);
                    // CycleTime is divided by 10000 here to turn it into the milliseconds the
                    // Timer expects, e.g. a cycle time of 10000000 gives a period of 1000 ms.
                    statisticNotification.NotificationTimer = new Timer(StatisticNotificationTimer, statisticNotification, 0, statisticNotification.Settings.CycleTime / 10000);
                    hNotification = _NotificationList.Add(statisticNotification);
                    break;
                // Same timer pattern as the statistic notification, but
                // DBConnectionNotificationTimer builds the samples.
                case (uint)ReservedIndexGroups.TcDbSrvConnectionNotificationTimer:
                    TcDBSrvNotification connectionNotification = new TcDBSrvNotification(new ST_ADSInfo(E_ADSType.eADS_Notification, sender, invokeId, indexGroup, indexOffset, (uint)dataLength), settings);
                    connectionNotification.NotificationTimer = new Timer(DBConnectionNotificationTimer, connectionNotification, 0, connectionNotification.Settings.CycleTime / 10000);
                    hNotification = _NotificationList.Add(connectionNotification);
                    break;
                // No timer is created for this group; the entry is only registered, so samples
                // must be sent from wherever this notification is looked up.
                case (uint)E_AdsServiceIndexGroups.CONIDX_TE7000_READER_EXE:
                    TcDBSrvNotification te7000ReaderExeNotification = new TcDBSrvNotification(new ST_ADSInfo(E_ADSType.eADS_Notification, sender, invokeId, indexGroup, indexOffset, (uint)dataLength), settings);
                    hNotification = _NotificationList.Add(te7000ReaderExeNotification);
                    break;
                // Like the group above, registered without a timer.
                case (uint)E_AdsServiceIndexGroups.USERIDX_PRINTER_SCRIPT:
                    TcDBSrvNotification scriptLoggingPrinter = new TcDBSrvNotification(new ST_ADSInfo(E_ADSType.eADS_Notification, sender, invokeId, indexGroup, indexOffset, (uint)dataLength), settings);
                    hNotification = _NotificationList.Add(scriptLoggingPrinter);
                    break;
                case TF6420DBSrv.ADSCommunication.ADSSrvConstants.ADSNOTIFI_SELECTNotification:
                case TF6420DBSrv.ADSCommunication.ADSSrvConstants.ADSNOTIFI_SELECTNotificationStatus:
                    // Rows and status of a SQL query notification on the connection whose handle
                    // is the index offset; the query started there sends the samples, no timer.
                    TcDBSrvNotification selectNotification = new TcDBSrvNotification(new ST_ADSInfo(E_ADSType.eADS_Notification, sender, invokeId, indexGroup, indexOffset, (uint)dataLength), settings);
                    hNotification = _NotificationList.Add(selectNotification);
                    break;
                // Any group not listed here is refused and no entry is added to the list.
                default:
                    returnCode = AdsErrorCode.ClientInvalidParameter;
                    break;
            }
            return await AddDeviceNotificationResponseAsync(sender, invokeId, returnCode, hNotification, cancel).ConfigureAwait(false);
        }

        [Obsolete]
        protected override async Task<AdsErrorCode> DeleteDeviceNotificationIndicationAsync(AmsAddress sender, uint invokeId, uint hNotification, CancellationToken cancel)
        {
            _statistic.ADSRequests++;
            AdsErrorCode returnCode = AdsErrorCode.NoError;
            TcDBSrvNotification notification = _NotificationList.GetByHandle(hNotification);
            _NotificationList.Remove(hNotification);
            if (notification != null)
            {
                notification.Dispose();
                notification = null;
            }
            return await DeleteDeviceNotificationResponseAsync(sender, invokeId, returnCode, cancel).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets both state fields directly, without locks or change logging. It disposes the
        /// licence, autolog controller and error logger, each of which may be null, then lets the
        /// base class shut down the ADS server last.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _LocalADSState = AdsState.Stopping;
            _localTcDbSrvState = TcDbSrvState.Stopped;
            _consoleLogger.LogTrace("Disposing tcdbsrv...");
            _TcDbSrvLicence?.Dispose();
            _autologController?.Dispose();
            _TcDbSrvLogger?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Answers synchronously with the current ADS state plus LocalTcDbSrvState cast to short as
        /// the device state.
        /// </summary>
        protected override Task<ResultReadDeviceState> OnReadDeviceStateAsync(AmsAddress sender, uint invokeId, CancellationToken cancel)
        {
            _consoleLogger.LogTrace("State requested");
            return Task.FromResult<ResultReadDeviceState>(ResultReadDeviceState.CreateSuccess(new StateInfo(LocalADSState, (short)LocalTcDbSrvState)));
        }

        /// <summary>
        /// Logs at Error level, then forwards the message to subscribers as an internal error with
        /// HRESULT E_UnknownInternalError. Copying the event to a local first means a handler
        /// removed between the check and the call cannot cause a null invoke. StackTrace(1) skips
        /// this method's frame, so the recorded trace starts at the caller.
        /// </summary>
        protected void OnTcMsgErrorEvent(object sender, string error)
        {
            _consoleLogger.Log(LogLevel.Error, error);
            EventHandler<ErrorLogger.TcDBSrvMsgArgs> tcDBSrvMsgEvent = TcDBSrvMsgEvent;
            if (tcDBSrvMsgEvent == null)
                return;
            tcDBSrvMsgEvent(sender, new ErrorLogger.TcDBSrvMsgArgs(logType: ErrorLogger.E_LogType.Error,
                                                                   errType: TcDBSrvException.E_ErrorType.InternalError,
                                                                   errID: 0,
                                                                   hResult: HRESULT.E_UnknownInternalError,
                                                                   msg: error,
                                                                   stack: new StackTrace(1).ToString()));
        }

        /// <summary>
        /// Same flow as OnTcMsgErrorEvent, but the exception itself is logged and passed on. Its
        /// details, not a captured stack, go to the ErrorLogger.
        /// </summary>
        protected void OnTcMsgEvent(object sender, Exception ex)
        {
            _consoleLogger.Log(LogLevel.Error, ex, ex.Message);
            EventHandler<ErrorLogger.TcDBSrvMsgArgs> tcDBSrvMsgEvent = TcDBSrvMsgEvent;
            if (tcDBSrvMsgEvent == null)
                return;
            tcDBSrvMsgEvent(sender, new ErrorLogger.TcDBSrvMsgArgs(ErrorLogger.E_LogType.Error, ex));
        }

        /// <summary>
        /// Logs at Information level and forwards only the message and the caller's stack. The
        /// remaining argument fields keep their defaults in TcDBSrvMsgArgs.
        /// </summary>
        protected void OnTcMsgInfoEvent(object sender, string info)
        {
            _consoleLogger.Log(LogLevel.Information, info);
            EventHandler<ErrorLogger.TcDBSrvMsgArgs> tcDBSrvMsgEvent = TcDBSrvMsgEvent;
            if (tcDBSrvMsgEvent == null)
                return;
            tcDBSrvMsgEvent(sender, new ErrorLogger.TcDBSrvMsgArgs(msg: info,
                                                                   stack: new StackTrace(1).ToString()));
        }

        /// <summary>
        /// Logged as a warning and forwarded with noError and S_OK, so subscribers can tell it
        /// apart from errors.
        /// </summary>
        protected void OnTcMsgWarningEvent(object sender, string warning)
        {
            _consoleLogger.Log(LogLevel.Warning, warning);
            EventHandler<ErrorLogger.TcDBSrvMsgArgs> tcDBSrvMsgEvent = TcDBSrvMsgEvent;
            if (tcDBSrvMsgEvent == null)
                return;
            tcDBSrvMsgEvent(sender, new ErrorLogger.TcDBSrvMsgArgs(logType: ErrorLogger.E_LogType.Warning,
                                                                   errType: TcDBSrvException.E_ErrorType.noError,
                                                                   errID: 0,
                                                                   hResult: HRESULT.S_OK,
                                                                   msg: warning,
                                                                   stack: new StackTrace(1).ToString()));
        }

        /// <summary>
        /// Control requests change no server state here. Init, Start, Run and Stop are only
        /// acknowledged; lifecycle changes come from the ConfigurationInit, ConfigurationStart and
        /// ConfigurationStop calls.
        /// </summary>
        protected override async Task<ResultAds> OnWriteControlAsync(AmsAddress sender, uint invokeId, AdsState adsState, ushort deviceState, ReadOnlyMemory<byte> data, CancellationToken cancel)
        {
            try
            {
                // Every state switch named here is accepted; only Shutdown acts, by raising
                // ShutdownRequested for the host. Other states reach the base class, and the error
                // result below is returned only when that base call throws.
                switch (adsState)
                {
                    case AdsState.Init:
                        return ResultAds.CreateSuccess(invokeId);

                    case AdsState.Start:
                    case AdsState.Run:
                        return ResultAds.CreateSuccess(invokeId);

                    case AdsState.Stop:
                        return ResultAds.CreateSuccess(invokeId);

                    case AdsState.Shutdown:
                        ShutdownRequested?.Invoke(this, EventArgs.Empty);
                        return ResultAds.CreateSuccess(invokeId);

                    default:
                        return await base.OnWriteControlAsync(sender, invokeId, adsState, deviceState, data, cancel).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
            }
            // Reached only from the catch, after the exception has been logged and forwarded.
            return ResultAds.CreateError(AdsErrorCode.DeviceServiceNotSupported);
        }

        /// <summary>
        /// Every read counts toward ADSRequests, including legacy requests. Index groups below
        /// CONIDX_FROM go to the TC2 dispatcher. Higher groups pick one handler whose
        /// AdsReqResponse is turned into bytes, added to SendData and returned with the handler's
        /// own return code. Any exception, cancellation included, becomes InternalError.
        /// </summary>
        protected override async Task<ResultReadBytes> OnReadAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            // The linked source gives every handler a token that follows the caller's token; it is
            // disposed when the read completes.
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                _statistic.ADSRequests++;
                try
                {
                    if (indexGroup < (uint)E_AdsServiceIndexGroups.CONIDX_FROM)
                    {
                        return await Tc2ReadDispatchAsync(sender, invokeId, indexGroup, indexOffset, readLength, cts.Token).ConfigureAwait(false);
                    }
                    Task<AdsReqResponse> task = null;
                    switch (indexGroup)
                    {
                        case (uint)E_AdsServiceIndexGroups.USERIDX_READ_CONFIGFILE:
                            task = GetGlobalConfig(sender, invokeId, indexOffset, (uint)readLength, cts.Token);
                            break;

                        case (uint)E_AdsServiceIndexGroups.USERIDX_READ_TC2_DEVICE_VERSION:
                            task = GetDeviceVersion(sender, invokeId, cts.Token);
                            break;

                        case (uint)E_AdsServiceIndexGroups.USERIDX_READ_CONNECTION_SCRIPT:
                            task = GetConnectionStringScript(sender, invokeId, indexOffset, (uint)readLength, cts.Token);
                            break;

                        case (uint)E_AdsServiceIndexGroups.USERIDX_READ_DBEXTENDS:
                            task = GetDBTypeExtensions(sender, invokeId, indexOffset, (uint)readLength, cts.Token);
                            break;

                        case (uint)E_AdsServiceIndexGroups.USERIDX_READ_DEVICE_INFO:
                            task = GetDBTypeSupportInfos(sender, invokeId, indexOffset, (uint)readLength, cts.Token);
                            break;

                        // USER_OFFSET is grouped with the default on purpose, so reads on it get
                        // DeviceServiceNotSupported and a warning.
                        case (uint)E_AdsServiceIndexGroups.USER_OFFSET:
                        default:
                            _consoleLogger.LogWarning(TcDbSrvEventIds.AdsServiceNotSupported, AdsErrorCode.DeviceServiceNotSupported.ToString());
                            return ResultReadBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId);
                    }
                    // Every case above either sets task or returns, so this check fails only if
                    // the chosen handler itself returned null.
                    if (task != null)
                    {
                        AdsReqResponse messageToSend = await task.ConfigureAwait(false);
                        // For example, a 120-byte response adds 120 to SendData. The ADS return
                        // code comes from the response, so an error result still counts its bytes.
                        Memory<byte> resultData = messageToSend.GetBytes().AsMemory();
                        _statistic.SendData += (ulong)resultData.Length;
                        return new ResultReadBytes(messageToSend.ADSReturnCode, resultData, invokeId);
                    }
                    _consoleLogger.LogError(TcDbSrvEventIds.AdsRequestFailed, "Task was not set at the end of the ADS Request");
                    return ResultReadBytes.CreateError(AdsErrorCode.DeviceError, invokeId);
                }
                catch (Exception ex)
                {
                    // Any exception from a handler or the TC2 dispatch ends here and is answered
                    // with InternalError rather than rethrown.
                    _consoleLogger.LogError(TcDbSrvEventIds.AdsError, ex, ex.Message);
                    return ResultReadBytes.CreateError(AdsErrorCode.InternalError, invokeId);
                }
            }
        }
        #endregion
    }
    #endregion
}
