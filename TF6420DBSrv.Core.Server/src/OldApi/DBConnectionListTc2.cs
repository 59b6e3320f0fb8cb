/*
 * Keeps one DBConnectionEntry per database ID and routes acquire, release and reference-count
 * calls to it. The lock guards only the dictionary. GetConnection and FreeConnection fetch the
 * entry under the lock but call Activate or Deactivate after leaving it. A thread blocked in
 * Activate therefore does not stall callers working on other IDs. When an entry reports safe
 * removal, the handler closes and disposes its DBFunctions.
 */
using TF6420DBSrv;
using TF6420DBSrv.Configuration.BaseObjects;

namespace TF6420DBSrv.Core.Server.OldApi;

sealed class DBConnectionListTc2
{
    private readonly Dictionary<uint, DBConnectionEntry> _dbConnectionList = [];
    private readonly object _lock = new();

    public void AddConnection(DBFunctions db)
    {
        lock (_lock)
        {
            // A second call for an ID that is already present is ignored and does not raise the
            // reference count; use AddConnection(uint) for that.
            if (!_dbConnectionList.ContainsKey(db.DB.ID))
            {
                DBConnectionEntry conn = new(db);
                conn.OnSafeRemove += DBConnectionList_OnSafeRemove;
                _dbConnectionList.Add(db.DB.ID, conn);
            }
        }
    }

    public void AddConnection(uint dbid)
    {
        lock (_lock)
        {
            // Throws KeyNotFoundException when the ID was never added.
            _dbConnectionList[dbid].AdditionalConnection();
        }
    }

    public void DeleteConnection(uint dbid)
    {
        lock (_lock)
        {
            if (_dbConnectionList.TryGetValue(dbid, out DBConnectionEntry? value))
            {
                value.Remove();
                // The entry leaves the dictionary as soon as it is marked removed, even if closing
                // waits for blocked threads to wake.
                if (value.Removed)
                {
                    _ = _dbConnectionList.Remove(dbid);
                }
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            foreach (DBConnectionEntry entry in _dbConnectionList.Values)
            {
                try
                {
                    // Forces each count to zero; exceptions are swallowed so every entry is
                    // processed before the dictionary is cleared.
                    entry.Remove(true);
                }
                catch
                {
                }
            }

            _dbConnectionList.Clear();
        }
    }

    public DBFunctions? GetConnection(uint dbid)
    {
        DBConnectionEntry? entry;
        lock (_lock)
        {
            _ = _dbConnectionList.TryGetValue(dbid, out entry);
        }

        // Null when the ID is unknown or the entry was removed, whether before or during the wait.
        return entry?.Activate();
    }

    public void FreeConnection(uint dbid)
    {
        DBConnectionEntry? entry;
        lock (_lock)
        {
            _ = _dbConnectionList.TryGetValue(dbid, out entry);
        }

        entry?.Deactivate();
    }

    public bool ConnectionExist(uint dbid)
    {
        lock (_lock)
        {
            return _dbConnectionList.ContainsKey(dbid);
        }
    }

    /// <summary>
    /// Reached from DeleteConnection and Clear while they already hold _lock; Monitor locks are
    /// re-entrant on the same thread, so this does not block there.
    /// </summary>
    private void DBConnectionList_OnSafeRemove(object? sender, DBConnectionEntry.DBConnSafeRemoveEventArgs e)
    {
        lock (_lock)
        {
            if (sender is DBConnectionEntry entry)
                entry.OnSafeRemove -= DBConnectionList_OnSafeRemove;

            try
            {
                e.DB.ConnClose();
                e.DB.Dispose();
            }
            catch
            {
            }
        }
    }
}
