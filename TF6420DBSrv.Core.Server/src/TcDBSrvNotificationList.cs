using System.Collections.Concurrent;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// The registered notifications by handle. Handles count up from 1, so 0 never names one.
/// </summary>
public class TcDBSrvNotificationList
{
    private readonly ConcurrentDictionary<uint, TcDBSrvNotification> _notifications = new ConcurrentDictionary<uint, TcDBSrvNotification>();
    private uint _lastHandle;

    public uint Add(TcDBSrvNotification notification)
    {
        uint handle = Interlocked.Increment(ref _lastHandle);
        notification.Handle = handle;
        _notifications[handle] = notification;
        return handle;
    }

    /// <summary>
    /// Null for an unknown handle.
    /// </summary>
    public TcDBSrvNotification GetByHandle(uint handle)
    {
        _notifications.TryGetValue(handle, out TcDBSrvNotification notification);
        return notification;
    }

    /// <summary>
    /// The notification registered on an index group and offset; null if there is none.
    /// </summary>
    public TcDBSrvNotification Find(uint indexGroup, uint indexOffset)
    {
        return _notifications.Values.FirstOrDefault(n => n.ADSInfo.iGroup == indexGroup && n.ADSInfo.iOffset == indexOffset);
    }

    public void Remove(uint handle)
    {
        _notifications.TryRemove(handle, out _);
    }
}
