/*
 * Hosts an embedded database server (TcDbServer) and keeps it in step with the TwinCAT ADS router.
 * At startup it retries ConnectServer, opens an ADS session to the local system service, starts a
 * timer-driven heartbeat poll, subscribes to router state changes, and runs ConfigurationInit then
 * ConfigurationStart. A router Stop notification halts the heartbeat and the configuration. A
 * Start notification restarts the heartbeat, connects if needed and resets the server again. The
 * flags _serverConnected and _isStopping and a one-slot semaphore coordinate the router event
 * handler with startup and teardown. StopAsync and Dispose unhook handlers and tear down in order:
 * heartbeat, router connection, server.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TF6420DBSrv.ADSCommunication;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Core.Server;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using TwinCAT.Ams;
using TwinCAT.SystemService;

namespace TwinCAT.TF6420DBSrv.Core.DaemonHost
{
    public class TcDbSrvService : BackgroundService
    {
        IOptions<TcDbSrvServiceConfig> _config;
        ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        private const string UmRuntimeId = "--umRuntime";
        private readonly IHostApplicationLifetime _appLifetime;
        private TcDbServer _tcDbServer;
        private AdsConnection TwinCATRouterConnection;
        /// <summary>
        /// Last heartbeat values; a poll that differs from these is logged at Debug and stored, an
        /// identical one only at Trace.
        /// </summary>
        private AdsState _previousAdsState;
        private ushort _previousDeviceState;
        private AmsRouterState TcRouterState;
        private bool _serverConnected = false;
        private readonly string[] _args;
        /// <summary>
        /// Volatile because StopAsync or Dispose set it while the router event handler, running on
        /// another thread, reads it.
        /// </summary>
        private volatile bool _isStopping = false;
        private IDisposable _heartbeatSubscription;
        private CancellationTokenSource _heartbeatCts;
        /// <summary>
        /// Count 1 with zero-timeout waits: a reset requested while another is running is skipped,
        /// not queued.
        /// </summary>
        private readonly SemaphoreSlim _resetSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Times the startup phases reported in StartAsync logs; it is stopped in that method's
        /// finally block.
        /// </summary>
        private readonly Stopwatch _startupWatch = new Stopwatch();

        public TcDbSrvService(ILoggerFactory loggerFactory, IHostApplicationLifetime applicationLifetime, IOptions<TcDbSrvServiceConfig> config, string[] args)
        {
            _loggerFactory = loggerFactory 
                ?? throw new ArgumentNullException(nameof(loggerFactory));
            _appLifetime = applicationLifetime;
            _logger = loggerFactory.CreateLogger<TcDbSrvService>();
            _config = config;
            _args = args;

            // Validate args
            for (var i = 0; i < _args.Length; i++)
            {
                if (_args[i].StartsWith(UmRuntimeId, StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        // The router end point of the runtime is set before the server is created;
                        // a malformed value is logged and startup continues with the default end
                        // point. The "." in the pattern matches any character, so IPAddress.Parse
                        // is what actually rejects a bad address, and an absent match yields empty
                        // groups that fail to parse.
                        var regex = new Regex(@"--umRuntime=(?<IpAdress>\d+.\d+.\d+.\d+):(?<PortNumber>\d+)");
                        var match = regex.Match(_args[i]);
                        AmsConfiguration.RouterEndPoint = new IPEndPoint(IPAddress.Parse(match.Groups["IpAdress"].Value), int.Parse(match.Groups["PortNumber"].Value));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(TcDbSrvEventIds.InvalidArgument, ex.Message);
                    }
                }
            }

            // The server object exists from here on, but it is connected only in StartAsync.
            _tcDbServer  = new TcDbServer(_loggerFactory);
        }
        #region Base service lifecycle
        /// <summary>
        /// Runs connect, monitoring and reset in sequence before base.StartAsync, so the host waits
        /// for all of them. An exception from the reset propagates to the host. A cancellation
        /// returns early, and then base.StartAsync and ExecuteAsync are never reached.
        /// </summary>
        public override async Task StartAsync(CancellationToken ct)
        {
            _startupWatch.Start();
            _logger.LogInformation($"Starting {_config.Value.Name}...");

            // Register event handlers before attempting connections so we don't miss early events
            _tcDbServer.ServerConnectionStateChanged += _tcDbServer_ServerConnectionStateChanged;
            _tcDbServer.ShutdownRequested += _tcDbServer_ShutdownRequested;

            // Make startup robust: attempt to connect but don't fail the whole host if TwinCAT is not yet available
            try
            {
                var connected = await ConnectToTwinCATRouter(ct).ConfigureAwait(false);
                _serverConnected = connected;
                _logger.LogInformation("[*] RouterConnect completed in {Elapsed} ms.", _startupWatch.ElapsedMilliseconds);

                if (_serverConnected)
                {
                    // Recorded as the router state until the first router notification overwrites
                    // it.
                    TcRouterState = AmsRouterState.Start; // assume router available
                }
                else
                {
                    _logger.LogWarning(TcDbSrvEventIds.ServerStartupFailed, "Could not connect to TwinCAT Router during startup. The service will start and connect once the router becomes available.");
                }

                // Establish router monitoring after attempting initial connection
                try
                {
                    await EstablishTcRouterConnection(ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(TcDbSrvEventIds.RouterConnectionWarning, ex, "Could not establish TwinCAT Router monitoring during startup; it will be retried on router state changes.");
                }

                // Without a successful connect the reset is left to the router state handler,
                // which performs it when the router reports Start.
                if (_serverConnected)
                {
                    await ResetDatabaseServerAsync(ct).ConfigureAwait(false);
                    _logger.LogInformation("[*] Configuration Reset completed in {Elapsed} ms.", _startupWatch.ElapsedMilliseconds);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _logger.LogInformation(TcDbSrvEventIds.Stopped, "Startup canceled because the service is stopping.");
                return;
            }
            finally
            {
                _startupWatch.Stop();
            }

            // Allow the Host to continue startup even if we couldn't connect yet
            await base.StartAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// TwinCAT Router Monitoring
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        private Task EstablishTcRouterConnection(CancellationToken ct)
        {
            // The connection has to be assigned before StartHeartbeatMonitoring, which polls
            // through it. The method completes synchronously; the Task return only fits the
            // awaiting caller.
            TwinCATRouterConnection = ConnectToRouter(AmsNetId.Local, ct);

            if (TwinCATRouterConnection.ConnectionState == ConnectionState.Lost)
            {
                _logger.LogWarning(TcDbSrvEventIds.RouterConnectionWarning, "ConnectionState: " + TwinCATRouterConnection.ConnectionState.ToString());
            }
            else
            {
                _logger.LogDebug("ConnectionState: " + TwinCATRouterConnection.ConnectionState.ToString());
            }

            StartHeartbeatMonitoring();
            TwinCATRouterConnection.ConnectionStateChanged += OnRouterConnectionStateChanged;
            TwinCATRouterConnection.RouterStateChanged += OnRouterStateChanged;
            return Task.CompletedTask;
        }

        private void OnRouterConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            _logger.LogDebug($"Router ConnectionState Changed: {e.OldState} -> {e.NewState}");
        }
        /// <summary>
        /// async void because it is an event handler: every exception is caught below, since an
        /// escaping one would be raised on the thread pool and could end the process. Stop halts
        /// the heartbeat and the server configuration. Start resumes the heartbeat, connects if no
        /// connect has yet succeeded, and resets the server. Other states are only recorded. The
        /// application-stopping token is used because the event carries none.
        /// </summary>
        private async void OnRouterStateChanged(object sender, AmsRouterNotificationEventArgs e)
        {
            // Ignores notifications that arrive during shutdown or after Dispose has released the
            // server.
            if (_isStopping || _tcDbServer == null) return;

            try
            {
                _logger.LogDebug("Router State Changed: " + e.State.ToString());
                TcRouterState = e.State;
                if (e.State == AmsRouterState.Stop)
                {
                    StopHeartbeatMonitoring();
                    _tcDbServer.ConfigurationStop();
                }

                if (e.State == AmsRouterState.Start)
                {
                    StartHeartbeatMonitoring();
                    if (!_serverConnected)
                    {
                        var connected = await ConnectToTwinCATRouter(_appLifetime.ApplicationStopping).ConfigureAwait(false);
                        _serverConnected = connected;
                    }
                    // Re-initialize and restart the embedded server to restore internal router state.
                    if (_serverConnected && !_isStopping)
                        await ResetDatabaseServerAsync(_appLifetime.ApplicationStopping).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Router state change handling cancelled.");
            }
            catch (ObjectDisposedException)
            {
                _logger.LogDebug("Router state change ignored; server already disposed.");
            }
            catch (Exception ex)
            {
                _logger.LogError(TcDbSrvEventIds.RouterStateChangeError, ex, "Error handling router state change.");
            }
        }

        private void DisconnectRouterConnection()
        {
            // Works on a local copy so the null check, unsubscription and Dispose act on the same
            // instance. Clearing the field in finally makes a second call, as from StopAsync
            // followed by Dispose, a no-op.
            var connection = TwinCATRouterConnection;
            if (connection == null) return;

            try
            {
                // Unsubscribe events first to avoid callbacks after Dispose
                connection.RouterStateChanged -= OnRouterStateChanged;
                connection.ConnectionStateChanged -= OnRouterConnectionStateChanged;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(TcDbSrvEventIds.RouterConnectionWarning, "Error unsubscribing router handlers: {0}", ex.Message);
            }

            try
            {
                connection.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(TcDbSrvEventIds.RouterConnectionWarning, "Error disposing router connection: {0}", ex.Message);
            }
            finally
            {
                TwinCATRouterConnection = null;
            }
        }

        /// <summary>
        /// Polls the system service state through TwinCATRouterConnection, which must be set. The
        /// timer fires at once and then every TcRouterHeartbeatInterval milliseconds, so 1000 polls
        /// at 0 s, 1 s, 2 s and so on. The token is linked to application stopping, so host
        /// shutdown also cancels polling.
        /// </summary>
        private void StartHeartbeatMonitoring()
        {
            StopHeartbeatMonitoring(); // ensure single heartbeat

            _heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(_appLifetime.ApplicationStopping);
            var interval = TimeSpan.FromMilliseconds(_config.Value.TcRouterHeartbeatInterval);
            var timer = Observable.Timer(TimeSpan.Zero, interval).Select(_ => Unit.Default);
            var poll = TwinCATRouterConnection.PollSystemServiceStateAsync(timer, _heartbeatCts.Token);

                _heartbeatSubscription = poll.Subscribe(
                    result =>
                    {
                        // On the first poll the stored values are still their defaults, so a state
                        // differing from them is logged at Debug; later identical results go to
                        // Trace only.
                        if (result.Value.AdsState != _previousAdsState || result.Value.DeviceState != _previousDeviceState)
                        {
                            _logger.LogDebug("Router Heartbeat: AdsState:" + result.Value.AdsState.ToString() + ", DeviceState: " + result.Value.DeviceState.ToString());
                            _previousAdsState = result.Value.AdsState;
                            _previousDeviceState = result.Value.DeviceState;
                        }
                        else
                        {
                            _logger.LogTrace("Router Heartbeat: AdsState:" + result.Value.AdsState.ToString() + ", DeviceState: " + result.Value.DeviceState.ToString());
                        }
                    },
                    ex =>
                    {
                        _logger.LogWarning(TcDbSrvEventIds.RouterHeartbeatError, ex, "Router heartbeat observable error.");
                    },
                    () =>
                    {
                        _logger.LogInformation("Router heartbeat observable completed.");
                    });
            _logger.LogDebug("Heartbeat monitoring started.");
        }

        /// <summary>
        /// Cancels before disposing the token source, then releases the subscription. Fields are
        /// set to null so repeated calls, including the one at the start of
        /// StartHeartbeatMonitoring, do nothing.
        /// </summary>
        private void StopHeartbeatMonitoring()
        {
            try
            {
                // Safely cancel the heartbeat CTS
                        _heartbeatCts?.Cancel();
                _heartbeatCts?.Dispose();
                _heartbeatCts = null;
            }
            catch (ObjectDisposedException) { }
            
            try
            {
                _heartbeatSubscription?.Dispose();
                _heartbeatSubscription = null;
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Performs Init → Start on the embedded server.
        /// Init initializes the ADS server;
        /// Start acts as the API script: connect internal router, then create and start each object.
        /// </summary>
        private async Task ResetDatabaseServerAsync(CancellationToken ct)
        {
            // Prevent concurrent resets from router state changes
            if (!await _resetSemaphore.WaitAsync(0, ct).ConfigureAwait(false))
            {
                _logger.LogDebug("ResetDatabaseServerAsync already in progress, skipping.");
                return;
            }
            // The try begins only after the semaphore was taken, so the finally releases exactly
            // what this call acquired; the early return above releases nothing.
            try
            {
                // Init initializes the ADS server; Start acts as the API script:
                // connects the internal router and creates + starts each object.
                await _tcDbServer.ConfigurationInit(ct).ConfigureAwait(false);
                // Start runs only if Init completed; an exception from either propagates to the
                // caller after the semaphore is released.
                await _tcDbServer.ConfigurationStart(ct).ConfigureAwait(false);
            }
            finally
            {
                _resetSemaphore.Release();
            }
        }

        private void _tcDbServer_ServerConnectionStateChanged(object sender, TwinCAT.Ads.Server.ServerConnectionStateChangedEventArgs e)
        {
            _logger.LogInformation("Server Connection State changed: " + e.State.ToString());
        }

        /// <summary>
        /// Sets _isStopping first so router notifications arriving during teardown are ignored. The
        /// heartbeat and router connection go first, then the server is stopped, disconnected and
        /// disposed. Each server step has its own catch, so a failure is logged and the next step
        /// still runs.
        /// </summary>
        public override Task StopAsync(CancellationToken ct)
        {
            _logger.LogInformation($"Stopping {_config.Value.Name}...");
            _isStopping = true;

            // Stop monitoring first
            StopHeartbeatMonitoring();
            DisconnectRouterConnection();

            // The field is not cleared here, so a later Dispose repeats stop, disconnect and
            // dispose on the same object, ignoring stop and disconnect errors; it is null only if
            // Dispose ran first.
            if (_tcDbServer != null)
            {
                // Unsubscribe events first
                _tcDbServer.ShutdownRequested -= _tcDbServer_ShutdownRequested;
                _tcDbServer.ServerConnectionStateChanged -= _tcDbServer_ServerConnectionStateChanged;

                // Then stop and disconnect
                try
                {
                    _logger.LogDebug("Stopping TcDbServer configuration...");
                    _tcDbServer.ConfigurationStop();
                    _logger.LogDebug("TcDbServer configuration stopped successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(TcDbSrvEventIds.ConfigurationStopWarning, "Error stopping configuration: {0}", ex.Message);
                }

                try
                {
                    _logger.LogDebug("Disconnecting from TwinCAT Router...");
                    _tcDbServer.Disconnect();
                    _logger.LogDebug("Disconnected from TwinCAT Router successfully");
                }
                catch (System.IO.IOException ioEx)
                {
                    _logger.LogWarning(TcDbSrvEventIds.NetworkConnectionClosedWarning, "Network connection already closed: {0}", ioEx.Message);
                }
                catch (System.Net.Sockets.SocketException sockEx)
                {
                    _logger.LogWarning(TcDbSrvEventIds.SocketConnectionClosedWarning, "Socket connection already closed: {0}", sockEx.Message);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(TcDbSrvEventIds.DisconnectWarning, "Error during disconnect: {0}", ex.Message);
                }

                // Finally dispose
                try
                {
                    _tcDbServer.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(TcDbSrvEventIds.DisposalWarning, "Error during disposal: {0}", ex.Message);
                }
            }

            _logger.LogInformation($"{_config.Value.Name} stopped.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// All work is driven from StartAsync and the router handlers, so this completes
        /// immediately; a completed ExecuteAsync does not stop the host.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogDebug($"{_config.Value.Name} executed.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Example with TcRouterConnectAttempts 3 and TcRouterConnectIntervall 2000: failures on
        /// attempts 1 and 2 each wait 2 s, and a failure on attempt 3 logs the error and returns
        /// false. A value of 0 or less skips the loop and returns false. Cancellation throws
        /// OperationCanceledException out of the delay and this method.
        /// </summary>
        private async Task<bool> ConnectToTwinCATRouter(CancellationToken cancellationToken)
        {
            int attempt = 0;
            bool connected = false;

            // A thrown exception or any return code other than success counts as a failed
            // attempt and waits before the next try.
            while (attempt < _config.Value.TcRouterConnectAttempts && !connected && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    _logger.LogInformation($"Attempting to connect to server (attempt {attempt+1}/{_config.Value.TcRouterConnectAttempts})...");

                    // Success means the returned value equals ADSSrvConstants.ADSSrvPort.
                    if (_tcDbServer.ConnectServer() == ADSSrvConstants.ADSSrvPort)
                    {
                        connected = true;
                        _logger.LogInformation("Successfully connected to server.");
                        break;
                    }
                    // Turning a non-matching return into an exception routes it through the same
                    // catch, counter and delay as a thrown error.
                    throw new InvalidOperationException("Server connect returned a non-success code.");
                }
                catch (Exception ex)
                {
                    attempt++;
                    _logger.LogWarning(TcDbSrvEventIds.ServerConnectionFailedRetry, "Failed to connect to server: " + ex.Message);
                    
                    if (attempt < _config.Value.TcRouterConnectAttempts)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(_config.Value.TcRouterConnectIntervall), cancellationToken);
                    }
                    else
                    {
                        _logger.LogError(TcDbSrvEventIds.RouterConnectionFailed, "Max connection attempts reached. Aborting startup.");
                        break;
                    }
                }
            }
            
            return connected;
        }

        /// <summary>
        /// Targets the system service port on the given AMS Net ID. It reuses a session the shared
        /// communication service already holds for that address, or creates one owned by this
        /// service. It connects the session only if its connection is not yet connected, then
        /// returns that connection.
        /// </summary>
        protected AdsConnection ConnectToRouter(AmsNetId RouterAmsNetId, CancellationToken ct)
        {
            AmsPort port = AmsPort.SystemService;
            var settings = SessionSettings.Default;
            var remoteAmsAddress = new AmsAddress(RouterAmsNetId, port);

            var sessions = TwinCAT.PlugInFramework.SingletonPlugIn<TwinCAT.Services.CommunicationService>.GetInstanceOrThrow().EnsureSessions();

            // Create the session 
            if (!sessions.Contains(remoteAmsAddress))
            {
                _ = sessions.CreateSession(remoteAmsAddress, this);
            }

            var session = (AdsSessionBase)sessions[remoteAmsAddress];
            var connection = session.Connection;

            if (!connection.IsConnected)
            {
                connection.Session.Connect();
            }

            return connection;
        }

        /// <summary>
        /// Repeats the StopAsync teardown so disposal without a prior stop still releases
        /// everything; the helpers do nothing when their fields are already null. _isStopping is
        /// set first so router notifications are ignored from here on.
        /// </summary>
        public override void Dispose()
        {
            _isStopping = true;
            StopHeartbeatMonitoring();
            DisconnectRouterConnection();

            // Dispose the database server properly
            try
            {
                if (_tcDbServer != null)
                {
                    _tcDbServer.ShutdownRequested -= _tcDbServer_ShutdownRequested;
                    _tcDbServer.ServerConnectionStateChanged -= _tcDbServer_ServerConnectionStateChanged;
                    
                    try
                    {
                        _tcDbServer.ConfigurationStop();
                    }
                    catch (Exception) 
                    { 
                        // Ignore stop errors during disposal
                    }
                    
                    try
                    {
                        _tcDbServer.Disconnect();
                    }
                    catch (Exception) 
                    { 
                        // Ignore disconnect errors during disposal
                    }
                    
                    // Setting the field to null makes the router handler and any later Dispose
                    // skip the server.
                    _tcDbServer.Dispose();
                    _tcDbServer = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(TcDbSrvEventIds.DisposalWarning, "Exception during disposal: {0}", ex.Message);
            }

            // These act only on a field StopHeartbeatMonitoring left set; normally both are
            // already null.
            _heartbeatSubscription?.Dispose();
            _heartbeatCts?.Dispose();
            _resetSemaphore.Dispose();
            _logger.LogInformation($"Disposed {_config.Value.Name}.");

            base.Dispose();
        }

        /// <summary>
        /// Raised by the server to end the process: StopApplication triggers host shutdown, which
        /// calls StopAsync on this service.
        /// </summary>
        private void _tcDbServer_ShutdownRequested(object sender, EventArgs e)
        {
            _logger.LogInformation("Shutting down...");
            _appLifetime.StopApplication();
        }
        #endregion
    }
}
