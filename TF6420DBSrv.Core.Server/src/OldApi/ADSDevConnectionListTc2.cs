/*
 * Keeps one entry per ADS device ID and lends each device to one caller at a time. GetConnection
 * activates the entry and blocks while another caller holds it. FreeConnection deactivates it,
 * handing the device straight to a waiter if there is one. DeleteConnection and Clear mark entries
 * removed and drop them from the dictionary. The client itself is closed in the OnSafeRemove
 * handler, which may run later on a waiting thread. Each non-null result of GetConnection should
 * be paired with FreeConnection.
 */
using System.Collections.Generic;

namespace TF6420DBSrv.Core.Server.OldApi;

internal sealed class ADSDevConnectionListTc2
{
    private readonly Dictionary<uint, ADSDevConnectionEntry> _adsDevConnectionList = new Dictionary<uint, ADSDevConnectionEntry>();
    private readonly object _lock = new object();

    public void AddConnection(AdsDeviceTc2 adsDev)
    {
        lock (_lock)
        {
            // A second AddConnection with an ID already present is ignored, so the existing entry
            // and its device stay in place.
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
                // Remove closes the connection right away when nobody is waiting; when callers are
                // waiting, closing falls to the last waiter, and the handler unhooks itself once run.
                e.Remove();
                _adsDevConnectionList.Remove(adsDevId);
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            foreach (var p in _adsDevConnectionList.Values)
            {
                try
                {
                    // Exceptions from Remove, including any from the handler it may raise, are
                    // swallowed so the remaining entries are still removed before the dictionary
                    // is cleared.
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
        // The entry is looked up under the lock; Activate runs outside it so it can block.
        ADSDevConnectionEntry? entry;
        lock (_lock)
        {
            if (!_adsDevConnectionList.TryGetValue(adsDevId, out entry))
            {
                return null;
            }
        }

        return entry.Activate();
    }

    public void FreeConnection(uint adsDevId)
    {
        ADSDevConnectionEntry? entry;
        lock (_lock)
        {
            _adsDevConnectionList.TryGetValue(adsDevId, out entry);
        }

        // An unknown ID does nothing. Deactivate either wakes one waiter and leaves the entry
        // active, or marks it inactive.
        entry?.Deactivate();
    }

    public bool ConnectionExist(uint adsDevId)
    {
        lock (_lock)
        {
            return _adsDevConnectionList.ContainsKey(adsDevId);
        }
    }

    private void ADSDevConnectionList_OnSafeRemove(object? sender, ADSDevConnectionEntry.ADSDevConnSafeRemoveEventArgs e)
    {
        lock (_lock)
        {
            if (sender is ADSDevConnectionEntry entry)
            {
                // Unsubscribing means a later Remove on this entry no longer reaches the close
                // below.
                entry.OnSafeRemove -= ADSDevConnectionList_OnSafeRemove;
            }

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
