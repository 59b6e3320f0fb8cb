using System;
using System.Threading;

namespace TF6420DBSrv.Core.Server.OldApi;

/// <summary>
/// Single-user gate for one connection: Activate hands it out or makes the caller wait, and
/// Deactivate passes it to the next waiter.
/// </summary>
internal sealed class ADSDevConnectionEntry
{
    private readonly AutoResetEvent _autoReset;
    private readonly AdsDeviceTc2 _adsDev;
    private bool _active;
    private bool _removed;
    private int _waitCount;

    private readonly object _lock = new object();
        
    // dedicated lock for Activate
    private readonly object _lockActivate = new object();

    internal sealed class ADSDevConnSafeRemoveEventArgs : EventArgs
    {
        public ADSDevConnSafeRemoveEventArgs(AdsDeviceTc2 adsDev)
        {
            AdsDevice = adsDev;
        }

        public AdsDeviceTc2 AdsDevice { get; }
    }

    public event EventHandler<ADSDevConnSafeRemoveEventArgs>? OnSafeRemove;

    public ADSDevConnectionEntry(AdsDeviceTc2 adsDev)
    {
        _adsDev = adsDev;
        _active = false;
        _waitCount = 0;
        _removed = false;
        _autoReset = new AutoResetEvent(false);
    }

    public bool Active
    {
        get
        {
            lock (_lock)
            {
                return _active;
            }
        }
    }

    public bool Removed
    {
        get
        {
            lock (_lock)
            {
                return _removed;
            }
        }
    }

    public int WaitCount
    {
        get
        {
            lock (_lock)
            {
                return _waitCount;
            }
        }
    }

    public AdsDeviceTc2? Activate()
    {
        var waitConnection = false;

        // Only the check-and-claim is serialized; waiting happens outside this lock so other
        // callers are not blocked from queuing.
        lock (_lockActivate)
        {
            if (!Removed)
            {
                if (Active)
                {
                    waitConnection = true;
                    // The count shows Deactivate and Remove that a caller is about to block in Wait.
                    lock (_lock)
                    {
                        _waitCount++;
                    }
                }
                else
                {
                    _active = true;
                    return _adsDev;
                }
            }
        }

        if (waitConnection)
        {
            Wait();
            // A waiter released after removal gets null instead of the closed client.
            return Removed ? null : _adsDev;
        }
        
        return null;
    }

    public void Deactivate()
    {
        // While anyone waits, the entry stays active and is handed on directly, so a newcomer
        // cannot take it between Set and the waiter waking.
        lock (_lockActivate)
        {
            _active = WaitCount > 0;

            if (_active)
            {
                _autoReset.Set();
            }
        }
    }

    /// <summary>
    /// Close is deferred while callers wait: the first is woken here, Wait releases the others one
    /// by one, and the last one raises OnSafeRemove.
    /// </summary>
    public void Remove()
    {
        _removed = true;
        
        // if no threads are waiting for access to the connection, then we will remove it directly
        if (WaitCount == 0)
        {
            OnSafeRemove?.Invoke(this, new ADSDevConnSafeRemoveEventArgs(_adsDev));
        }
        else
        {
            _autoReset.Set();
        }
    }

    private void Wait()
    {
        _autoReset.WaitOne();
        lock (_lock)
        {
            _waitCount--;
        }

        if (Removed)
        {
            // if other threads are waiting to get the connection the request will be canceled
            // if there are no other thread waiting for the connection, the connection will be removed
            if (WaitCount > 0)
            {
                // Passes the signal on so each remaining waiter wakes and sees the removal, one
                // per Set.
                _autoReset.Set();
            }
            else
            {
                Remove();
            }
        }
    }
}
