/*
 * Runs the database server as a hosted background service. The constructor reads the command-line
 * arguments: an `--umRuntime=<ip>:<port>` argument sets the AMS router endpoint, and
 * `--standaloneStartup` marks a fallback start. It then creates the `TcDbServer`. `StartAsync`
 * runs `ExecuteAsync` under the service's own cancellation source; `ExecuteAsync` connects the
 * server and optionally starts fallback mode. A shutdown request raised by the server stops the
 * whole host, and `StopAsync` cancels the work, waits, and then disconnects and disposes the
 * server.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ams;
using TF6420DBSrv.Core.Server;

///-------------------------------------------------------------------------------------------------
/// @file	DaemonHost/TcDbSrvDaemonService.cs
///-------------------------------------------------------------------------------------------------

namespace TwinCAT.TF6420DBSrv.Core.DaemonHost
{
    public class TcDbSrvDaemonConfig
    {
        /// <summary>
        /// Fixed name used only in the start, stop and dispose log messages.
        /// </summary>
        public string DaemonName => "TF6420-Database-Server";
    }

    public class TcDbSrvDaemonService : BackgroundService
    {
        private const string UmRuntimeId = "--umRuntime";
        private const string StandaloneStartupId = "--standaloneStartup";

        private readonly IOptions<TcDbSrvDaemonConfig> _config;
        private readonly string[] _args;
        private readonly ILogger _logger;
        private readonly IHostApplicationLifetime _appLifetime;
        private TcDbServer _tcDbServer;
        private Task _executingTask;
        private bool _startUpFallback;

        /// <summary>
        /// Token source handed to `ExecuteAsync`; it is cancelled by both `StopAsync` and
        /// `Dispose`.
        /// </summary>
        public CancellationTokenSource _stopExecutingCts = new CancellationTokenSource();
        public TcDbSrvDaemonService(ILogger<TcDbSrvDaemonService> logger, IHostApplicationLifetime applicationLifetime, IOptions<TcDbSrvDaemonConfig> config, string[] args)
        {
            _appLifetime = applicationLifetime;
            _logger = logger;
            _config = config;
            _args = args;

            // Arguments are matched by prefix, case-insensitively, so `--UMRUNTIME=...` is also
            // recognised.
            for (int i = 0; i < _args.Length; i++)
            {
                if (_args[i].StartsWith(UmRuntimeId, StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        Regex rx = new Regex(@"--umRuntime=(?<IpAdress>\d+.\d+.\d+.\d+):(?<PortNumber>\d+)");
                        var match = rx.Match(_args[i]);
                        var ip = System.Net.IPAddress.Parse(match.Groups["IpAdress"].Value);
                        var port = int.Parse(match.Groups["PortNumber"].Value);
                        AmsConfiguration.RouterEndPoint = new System.Net.IPEndPoint(ip, port);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex.Message);
                    }
                }
                else if (_args[i].StartsWith(StandaloneStartupId, StringComparison.InvariantCultureIgnoreCase))
                {
                    _startUpFallback = true;
                }
            }

            // The server is created here, before any hosting callback, so `StopAsync` can dispose
            // it even if `ExecuteAsync` failed.
            _tcDbServer = new TcDbServer(_logger);
        }

        public override Task StartAsync(CancellationToken ct)
        {
            _logger.LogInformation($"Starting {_config.Value.DaemonName}...");

            // The host's token `ct` is not used; the work is cancelled only through
            // `_stopExecutingCts`.
            _executingTask = ExecuteAsync(_stopExecutingCts.Token);

            // A task that already finished synchronously is returned so the host sees its outcome.
            // Otherwise startup is not held up by the running work.
            if (_executingTask.IsCompleted)
            {
                return _executingTask;
            }
            return Task.CompletedTask;
        }

        public override async Task StopAsync(CancellationToken ct)
        {
            _logger.LogInformation($"Stopping {_config.Value.DaemonName}...");

            // When `StartAsync` never ran, there is nothing to cancel or wait for, and the server
            // is left untouched.
            if (_executingTask == null)
            {
                return;
            }

            try
            {
                _stopExecutingCts.Cancel();
            }
            finally
            {
                // Waits until `ExecuteAsync` ends or the host's stop token fires, whichever comes
                // first. `WhenAny` does not throw when the delay is cancelled.
                await Task.WhenAny(_executingTask, Task.Delay(Timeout.Infinite,
                                                              ct));
            }

            if (_tcDbServer != null)
            {
                // The handler is removed before disconnecting, so a shutdown request raised during
                // teardown no longer reaches `StopApplication`.
                _tcDbServer.ShutdownRequested -= _tcDbServer_ShutdownRequested;
                _tcDbServer.Disconnect();
                _tcDbServer.Dispose();
            }

            _logger.LogInformation($"{_config.Value.DaemonName} stopped.");
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // The handler is subscribed before connecting, so a shutdown request raised during
                // connection is still handled.
                _tcDbServer.ShutdownRequested += _tcDbServer_ShutdownRequested;
                _tcDbServer.ConnectServer();

                /// Start Fallback Mode via command line parameter
                if (_startUpFallback)
                {
                    // Awaited with the service token, so `ExecuteAsync` runs until fallback mode
                    // returns or `StopAsync` cancels it.
                    await _tcDbServer.AsyncStartFallBack(stoppingToken);
                }
            }
            catch (Exception ex)
            {
                // Failures in connecting or in fallback are only logged as warnings, and the
                // "started" message below is still written.
                _logger.LogWarning(ex.Message);
            }

            _logger.LogInformation($"{_config.Value.DaemonName} started.");
        }

        public override void Dispose()
        {
            _logger.LogInformation($"Disposed {_config.Value.DaemonName}.");
            _stopExecutingCts.Cancel();
        }

        /// <summary>
        /// Stops the application when the server requests a shutdown.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event Arg.</param>
        private void _tcDbServer_ShutdownRequested(object sender, EventArgs e)
        {
            // `StopApplication` starts the host's shutdown, which in turn calls `StopAsync` above.
            _appLifetime.StopApplication();
        }
    }
}
