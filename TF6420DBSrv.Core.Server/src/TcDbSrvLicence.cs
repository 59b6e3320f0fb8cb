using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// Licence check of the server. The licence is asked from the licence service of the local
/// runtime over ADS; the server state follows LicenceCheckState through PropertyChanged.
/// </summary>
public class TcDbSrvLicence : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Numbering starts at 0 with the state before any check.
    /// </summary>
    public enum E_LicenceCheckState
    {
        Licence_not_checked = 0,
        Licence_pending = 1,
        Licence_invalid = 2,
        Licence_valid = 3,
        Licence_valid_demo = 4
    }

    /// <summary>
    /// AMS port of the licence service of the runtime.
    /// </summary>
    private const int LicenceServicePort = 30;

    /// <summary>
    /// The licence state of an ADS server is read from this index group, with the AMS port of the
    /// server as index offset. The answer is a UInt32: 1 licensed, 2 demo licence, anything else
    /// no licence.
    /// </summary>
    private const uint LicenceStateIndexGroup = 1;
    private const uint LicenceServerPort = 21372;

    private readonly string _serverName;
    private readonly ILogger<TcDbServer> _logger;
    private readonly int _pendingTimeoutMs;
    private readonly SemaphoreSlim _checkLock = new SemaphoreSlim(1, 1);
    private Timer _checkTimer;
    private E_LicenceCheckState _licenceCheckState = E_LicenceCheckState.Licence_not_checked;

    public TcDbSrvLicence(string serverName, ILogger<TcDbServer> logger, IConfigurationRoot appConfig)
    {
        _serverName = serverName;
        _logger = logger;
        // "Timeout (in s) until receiving of License is pending"; without the setting the ADS
        // client's own timeout applies.
        int timeoutInSek = appConfig.GetSection("Service").GetValue<int>("LicensePendingTimeoutInSek");
        _pendingTimeoutMs = timeoutInSek > 0 ? timeoutInSek * 1000 : AdsClientSettings.Default.Timeout;
        LastMessage = string.Empty;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public E_LicenceCheckState LicenceCheckState
    {
        get => _licenceCheckState;
        private set
        {
            // Raised after every check, not only on a change: a configuration restart sets the
            // server state Stopped and relies on the next check to set it again.
            _licenceCheckState = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicenceCheckState)));
        }
    }

    public string LastMessage { get; private set; }

    /// <summary>
    /// Asks the licence service and sets LicenceCheckState from its answer: no answer within
    /// LicensePendingTimeoutInSek leaves the licence pending, a refusal or an unreachable service
    /// makes it invalid. recheck marks the checks that follow the first one.
    /// </summary>
    public async Task<E_LicenceCheckState> CheckLicenseAsync(bool recheck)
    {
        await _checkLock.WaitAsync().ConfigureAwait(false);
        try
        {
            E_LicenceCheckState state;
            using (AdsClient client = new AdsClient())
            {
                try
                {
                    client.Timeout = _pendingTimeoutMs;
                    await client.ConnectAsync(new AmsAddress(LicenceServicePort), CancellationToken.None).ConfigureAwait(false);
                    byte[] answer = new byte[4];
                    ResultRead result = await client.ReadAsync(LicenceStateIndexGroup, LicenceServerPort, answer, CancellationToken.None).ConfigureAwait(false);
                    if (result.ErrorCode == AdsErrorCode.ClientSyncTimeOut)
                    {
                        state = E_LicenceCheckState.Licence_pending;
                        LastMessage = $"No answer of the licence service for {_serverName} within {_pendingTimeoutMs} ms.";
                    }
                    else if (!result.Succeeded)
                    {
                        state = E_LicenceCheckState.Licence_invalid;
                        LastMessage = $"Licence for {_serverName} refused by the licence service: {result.ErrorCode}";
                    }
                    else
                    {
                        uint answerState = result.ReadBytes >= 4 ? BitConverter.ToUInt32(answer, 0) : 0;
                        state = answerState == 1 ? E_LicenceCheckState.Licence_valid
                            : answerState == 2 ? E_LicenceCheckState.Licence_valid_demo
                            : E_LicenceCheckState.Licence_invalid;
                        LastMessage = $"Licence for {_serverName}: {state}";
                    }
                }
                catch (Exception ex)
                {
                    state = E_LicenceCheckState.Licence_invalid;
                    LastMessage = $"Licence service not reachable: {ex.Message}";
                }
                finally
                {
                    client.Disconnect();
                }
            }
            _logger?.Log(recheck ? LogLevel.Debug : LogLevel.Information, LastMessage);
            LicenceCheckState = state;
            return state;
        }
        finally
        {
            _checkLock.Release();
        }
    }

    /// <summary>
    /// Checks the licence again every period (ms); a running timer is replaced.
    /// </summary>
    public void StartCheckTimer(int period)
    {
        StopCheckTimer();
        _checkTimer = new Timer(_ => _ = CheckLicenseAsync(true), null, period, period);
    }

    public void StopCheckTimer()
    {
        _checkTimer?.Dispose();
        _checkTimer = null;
    }

    public void Dispose()
    {
        StopCheckTimer();
    }
}
