using Microsoft.Extensions.Logging;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// Event ids are grouped by range: 1-999 server errors, 1000-1099 status, 1100-1199 warnings, 2000s
/// configuration, 3000s ADS, 4000s plugins, 5000s recoverable service warnings. Keep new ids inside
/// their group's range and unique across the class.
/// </summary>
public static class TcDbSrvEventIds
{
    // Server Level Errors - Logged as Errors
    public static readonly EventId CriticalError = new EventId(1, "CriticalError");
    /// <summary>
    /// The name string is the one a log sink shows next to the number, so renaming it changes what
    /// existing log filters match.
    /// </summary>
    public static readonly EventId UnrecoverableError = new EventId(2, "UnrecoverableError");
    public static readonly EventId ServerStartupFailed = new EventId(3, "ServerStartupFailed");

    // Server Level Status - Logged as Information
    public static readonly EventId Started = new EventId(1000, "ServiceStarted");
    public static readonly EventId Stopped = new EventId(1001, "ServiceStopped");
    public static readonly EventId ConfigReloaded = new EventId(1002, "ConfigReloaded");

    // Server Level Warnings - Logged as Warnings
    // These warnings may limit features but don't analyzed the system but the user may be able to resolve the issue
    public static readonly EventId TcSystemServiceUnavailable = new EventId(1100, "TcSystemServiceUnavailable");
    public static readonly EventId OptionalFeatureDisabled = new EventId(1101, "OptionalFeatureDisabled");
    public static readonly EventId ConfigFileNotFound = new EventId(1102, "ConfigFileNotFound");
    public static readonly EventId LogFileNotFound = new EventId(1103, "LogFileNotFound");
    public static readonly EventId NonCriticalUnspecified = new EventId(1104, "NonCriticalUnspecified");
    
    // Configuration Errors - Logged as Errors
    // Configutation errors are critical, server cannot function without valid configuration
    public static readonly EventId ConfigurationLoadFailed = new EventId(2001, "ConfigurationLoadFailed");
    public static readonly EventId InvalidArgument = new EventId(2002, "InvalidArgument");
    public static readonly EventId DBExtensionPathInvalid = new EventId(2003, "DBExtensionPathInvalid");
    public static readonly EventId SupportedDBTypesReadFailed = new EventId(2004, "SupportedDBTypesReadFailed");
    public static readonly EventId SupportedDBTypesWriteFailed = new EventId(2005, "SupportedDBTypesWriteFailed");
    
    // ADS-specific Issues - Logged as Errors
    public static readonly EventId AdsError = new EventId(3001, "AdsError");
    public static readonly EventId RouterError = new EventId(3002, "RouterError");
    public static readonly EventId RouterConnectionFailed = new EventId(3003, "RouterConnectionFailed");
    public static readonly EventId AdsRequestFailed = new EventId(3004, "AdsRequestFailed");
    public static readonly EventId RouterConnectionWarning = new EventId(3005, "RouterConnectionWarning");
    public static readonly EventId RouterHeartbeatError = new EventId(3006, "RouterHeartbeatError");
    public static readonly EventId ServerConnectionFailedRetry = new EventId(3007, "ServerConnectionFailedRetry");
    public static readonly EventId AdsServiceNotSupported = new EventId(3008, "AdsServiceNotSupported");
    public static readonly EventId RouterStateChangeError = new EventId(3009, "RouterStateChangeError");

    // Extension Plugin Issues - Logged as Warnings
    public static readonly EventId PluginLoadError = new EventId(4001, "PluginLoadError");

    // Service Level Warning (Recoverable) - Logged as Warnings
    public static readonly EventId ConfigurationStopWarning = new EventId(5001, "ConfigurationStopWarning");
    public static readonly EventId DisconnectWarning = new EventId(5002, "DisconnectWarning");
    public static readonly EventId NetworkConnectionClosedWarning = new EventId(5003, "NetworkConnectionClosedWarning");
    public static readonly EventId SocketConnectionClosedWarning = new EventId(5004, "SocketConnectionClosedWarning");
    public static readonly EventId DisposalWarning = new EventId(5005, "DisposalWarning");
}
