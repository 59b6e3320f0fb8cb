using TwinCAT.Ads;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// A device notification a client registered: its request header, its settings and the timer
/// that sends it.
/// </summary>
public class TcDBSrvNotification : IDisposable
{
    public TcDBSrvNotification(ST_ADSInfo adsInfo, NotificationSettings settings)
    {
        ADSInfo = adsInfo;
        Settings = settings;
    }

    public ST_ADSInfo ADSInfo { get; }

    public NotificationSettings Settings { get; }

    /// <summary>
    /// Set by TcDBSrvNotificationList.Add; the client knows the notification by it.
    /// </summary>
    public uint Handle { get; set; }

    public Timer NotificationTimer { get; set; }

    public void Dispose()
    {
        NotificationTimer?.Dispose();
        NotificationTimer = null;
    }
}
