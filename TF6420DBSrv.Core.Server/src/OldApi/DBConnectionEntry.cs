/*
 * Gives one DBFunctions object to one thread at a time and counts how many users refer to it.
 * Activate returns the object to the first caller; later callers raise the wait count and block on
 * an AutoResetEvent until Deactivate hands it over. Remove lowers the reference count. At zero the
 * entry becomes removed and OnSafeRemove fires, at once if nobody waits, otherwise after the last
 * waiter wakes.
 */
using TF6420DBSrv;

namespace TF6420DBSrv.Core.Server.OldApi;

sealed class DBConnectionEntry
{
    internal sealed class DBConnSafeRemoveEventArgs(DBFunctions db) : EventArgs
    {
        public DBFunctions DB { get; } = db;
    }

    /// <summary>
    /// Each Set wakes a single blocked thread; during removal every woken waiter sets it again to
    /// wake the next one.
    /// </summary>
    private readonly AutoResetEvent _autoReset;
    private readonly DBFunctions _db;
    private readonly object _lock = new();
    private readonly object _lockActivate = new();

    //sync
    private int _connectionCount;
    private bool _active;
    private bool _removed;
    private int _waitCount;

    public DBConnectionEntry(DBFunctions db)
    {
        _db = db;
        _active = false;
        _waitCount = 0;
        _removed = false;
        // Starts at one for the creating user; AdditionalConnection adds one per further user.
        _connectionCount = 1;
        _autoReset = new AutoResetEvent(false);
    }

    public event EventHandler<DBConnSafeRemoveEventArgs>? OnSafeRemove;

    public int ConnectionCount { get { lock (_lock) { return _connectionCount; } } }
    public bool Active { get { lock (_lock) { return _active; } } }
    public bool Removed { get { lock (_lock) { return _removed; } } }
    public int WaitCount { get { lock (_lock) { return _waitCount; } } }

    public DBFunctions? Activate()
    {
        bool activate = false;
        DBFunctions? retVal;
        lock (_lockActivate)
        {
            if (!Removed)
            {
                if (!Active)
                {
                    _active = true;
                    retVal = _db;
                }
                else
                {
                    activate = true;
                    retVal = null;
                    lock (_lock) { _waitCount++; }
                }
            }
            else
                retVal = null;
        }

        if (activate)
        {
            // Waiting happens outside _lockActivate so Deactivate can still take that lock and
            // signal.
            Wait();
            return Removed ? null : _db;
        }

        return retVal;
    }

    public void Deactivate()
    {
        lock (_lockActivate)
        {
            // With one waiter, _active stays true and the waiter is signalled, so ownership passes
            // directly without the entry ever becoming free; with none it becomes free.
            _active = WaitCount > 0;
            if (_active)
                _ = _autoReset.Set();
        }
    }

    public void Remove() => Remove(false);

    public void Remove(bool strict)
    {
        // Strict mode drops every reference at once, so a count of 3 goes to 0 instead of 2.
        _connectionCount--;
        if (strict)
            _connectionCount = 0;

        if (_connectionCount <= 0)
        {
            _removed = true;
            // With waiters still blocked, closing is deferred: the first is woken here, and the
            // last waiter to wake calls Remove again and then raises the event.
            if (WaitCount == 0)
                OnSafeRemove?.Invoke(this, new DBConnSafeRemoveEventArgs(_db));
            else
                _ = _autoReset.Set();
        }
    }

    public void AdditionalConnection()
    {
        _connectionCount++;
    }

    private void Wait()
    {
        _ = _autoReset.WaitOne();
        lock (_lock) { _waitCount--; }
        if (Removed)
        {
            if (WaitCount > 0)
            {
                _ = _autoReset.Set();
            }
            else
            {
                // The last waiter to wake calls Remove, which lowers the count further (still at
                // most zero) and, with WaitCount now 0, raises OnSafeRemove.
                Remove();
            }
        }
    }
}
