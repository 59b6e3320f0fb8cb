using System.Collections.Generic;

namespace TF6420DBSrv.Core.Server.OldApi;

/// <summary>
/// Pool of device connections keyed by device ID, holding at most one entry per ID; each entry lets
/// one caller use its connection at a time.
/// </summary>
internal sealed class ADSDevConnectionListTc2
{
    private readonly Dictionary<uint, ADSDevConnectionEntry> _adsDevConnectionList = new Dictionary<uint, ADSDevConnectionEntry>();
    private readonly object _lock = new object();

    public void AddConnection(AdsDeviceTc2 adsDev)
    {
        lock (_lock)
        {
            // A second add for an ID already present is ignored, so the first client stays in use
            // and the new one is never pooled.
            if (!_adsDevConnectionList.ContainsKey(adsDev.AdsDevInfo.ID))
            {
                var e = new ADSDevConnectionEntry(adsDev);
                e.OnSafeRemove += ADSDevConnectionList_OnSafeRemove;
                _adsDevConnectionList.Add(adsDev.AdsDevInfo.ID, e);
            }
        }
    }

    public void DeleteConnection(uint adsDevId)
    {
        lock (_lock)
        {
            if (_adsDevConnectionList.TryGetValue(adsDevId, out var e))
            {
                // Remove runs before the handler is unhooked, so when nobody is waiting it closes
                // the connection right away; when callers are waiting, closing falls to the last
                // waiter, which then has no handler and leaves the client open.
                e.Remove();
                e.OnSafeRemove -= ADSDevConnectionList_OnSafeRemove;
                _adsDevConnectionList.Remove(adsDevId);
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            // Each entry is removed in its own try so that one failure does not stop the rest from
            // being closed.
            foreach (var p in _adsDevConnectionList.Values)
            {
                try
                {
                    p.Remove();
                }
                catch
                {
                    // ignored
                }
            }

            _adsDevConnectionList.Clear();
        }
    }

    public AdsDeviceTc2? GetConnection(uint adsDevId)
    {
        // The existence check and the indexer are separate steps, so a delete between them makes
        // the indexer throw KeyNotFoundException.
        if (ConnectionExist(adsDevId))
        {
            // Activate may block here until the current user frees the connection, and it returns
            // null if the entry is removed meanwhile.
            return _adsDevConnectionList[adsDevId].Activate();
        }
        
        return null;
    }

    public void FreeConnection(uint adsDevId)
    {
        if (ConnectionExist(adsDevId))
        {
            _adsDevConnectionList[adsDevId].Deactivate();
        }
    }

    public bool ConnectionExist(uint adsDevId)
    {
        lock (_lock)
        {
            return _adsDevConnectionList.ContainsKey(adsDevId);
        }
    }

    /// <summary>
    /// Runs under the pool lock; when it is raised from Delete or Clear that lock is already held,
    /// and re-entering it is allowed because Monitor locks are re-entrant.
    /// </summary>
    private void ADSDevConnectionList_OnSafeRemove(object? sender, ADSDevConnectionEntry.ADSDevConnSafeRemoveEventArgs e)
    {
        lock (_lock)
        {
            try
            {
                e.AdsDevice.CloseConnection();
            }
            catch
            {
                // ignored
            }
        }
    }
}
