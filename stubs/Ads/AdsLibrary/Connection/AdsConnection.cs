// Stand-in for the ADS library's session/connection layer as used to watch the local AMS
// router: a session per AMS address, a connection that re-connects after the router went away
// (raising router Stop/Start), and the system service state poll.
using System.Reactive;
using System.Reactive.Linq;
using TwinCAT.Ads;

namespace TwinCAT
{
    public enum ConnectionState
    {
        None = 0,
        Disconnected = 1,
        Connected = 2,
        Lost = 3,
    }

    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState oldState, ConnectionState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ConnectionState OldState { get; }

        public ConnectionState NewState { get; }
    }
}

namespace TwinCAT.Ads
{
    /// <summary>State of the AMS router (public router notification values).</summary>
    public enum AmsRouterState
    {
        Stop = 0,
        Start = 1,
    }

    public class AmsRouterNotificationEventArgs : EventArgs
    {
        public AmsRouterNotificationEventArgs(AmsRouterState state)
        {
            State = state;
        }

        public AmsRouterState State { get; }
    }

    /// <summary>
    /// This stub's SessionSettings carries no settings at all, so Default is just an empty
    /// instance; the library's class holds session options such as the timeout.
    /// </summary>
    public class SessionSettings
    {
        public static SessionSettings Default { get; } = new SessionSettings();
    }

    /// <summary>A session to one AMS address; owns the connection.</summary>
    public class AdsSessionBase
    {
        private readonly AdsSessionCollection _owner;

        internal AdsSessionBase(AmsAddress address, AdsSessionCollection owner)
        {
            Address = address;
            _owner = owner;
            Connection = new AdsConnection(this);
        }

        internal AmsAddress Address { get; }

        public AdsConnection Connection { get; }

        /// <summary>Connects to the address; after a lost router connection it re-connects by itself.</summary>
        public void Connect() => Connection.Open();

        internal void Remove() => _owner?.Remove(Address);
    }

    /// <summary>A connection to an AMS address through the local router.</summary>
    public class AdsConnection : IDisposable
    {
        private readonly object _lock = new object();
        private readonly AdsClient _client = new AdsClient();
        private CancellationTokenSource _reconnect;
        private ConnectionState _state = ConnectionState.None;
        private AmsRouterState? _routerState;
        private bool _disposed;

        internal AdsConnection(AdsSessionBase session)
        {
            Session = session;
            _client.ConnectionLost += OnLost;
        }

        public AdsSessionBase Session { get; }

        public ConnectionState ConnectionState => _state;

        public bool IsConnected => _state == ConnectionState.Connected && _client.IsConnected;

        internal AdsClient Client => _client;

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public event EventHandler<AmsRouterNotificationEventArgs> RouterStateChanged;

        internal void Open()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                _client.Connect(Session.Address);
                SetState(ConnectionState.Connected);
            }
            catch (AdsErrorException)
            {
                // router not there yet: keep trying, Start is raised when it comes
                SetState(ConnectionState.Lost);
                StartReconnect();
            }
        }

        private void OnLost()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
            }
            SetState(ConnectionState.Lost);
            // In this stub Stop is inferred from the client reporting its connection lost, and
            // Start from a later successful reconnect, so a broken link to the router reads as a
            // stopped router; the library takes router state from the notifications the AMS router
            // itself sends.
            RaiseRouterState(AmsRouterState.Stop);
            StartReconnect();
        }

        private void StartReconnect()
        {
            CancellationTokenSource cts;
            lock (_lock)
            {
                if (_reconnect != null || _disposed)
                    return;
                cts = _reconnect = new CancellationTokenSource();
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        await Task.Delay(1000, cts.Token).ConfigureAwait(false);
                        try
                        {
                            _client.Connect(Session.Address);
                        }
                        catch (AdsErrorException)
                        {
                            continue;
                        }
                        lock (_lock)
                        {
                            if (_reconnect == cts)
                                _reconnect = null;
                        }
                        SetState(ConnectionState.Connected);
                        RaiseRouterState(AmsRouterState.Start);
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        /// <summary>Raises RouterStateChanged when the router state differs from the last one raised.</summary>
        private void RaiseRouterState(AmsRouterState state)
        {
            lock (_lock)
            {
                if (_routerState == state)
                    return;
                _routerState = state;
            }
            RouterStateChanged?.Invoke(this, new AmsRouterNotificationEventArgs(state));
        }

        private void SetState(ConnectionState state)
        {
            ConnectionState old;
            lock (_lock)
            {
                old = _state;
                if (old == state)
                    return;
                _state = state;
            }
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(old, state));
        }

        public void Dispose()
        {
            CancellationTokenSource reconnect;
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                reconnect = _reconnect;
                _reconnect = null;
            }
            reconnect?.Cancel();
            _client.Dispose();
            SetState(ConnectionState.Disconnected);
            Session.Remove();
        }
    }

    /// <summary>The sessions of the communication service, by AMS address.</summary>
    public class AdsSessionCollection
    {
        private readonly Dictionary<AmsAddress, AdsSessionBase> _sessions = new();

        public bool Contains(AmsAddress address)
        {
            lock (_sessions)
                return _sessions.ContainsKey(address);
        }

        public AdsSessionBase CreateSession(AmsAddress address, object owner)
        {
            lock (_sessions)
            {
                if (!_sessions.TryGetValue(address, out var session))
                    _sessions[address] = session = new AdsSessionBase(address, this);
                return session;
            }
        }

        public AdsSessionBase this[AmsAddress address]
        {
            get
            {
                lock (_sessions)
                    return _sessions[address];
            }
        }

        internal void Remove(AmsAddress address)
        {
            lock (_sessions)
                _sessions.Remove(address);
        }
    }
}

namespace TwinCAT.Services
{
    /// <summary>Holds the ADS sessions of the process.</summary>
    public class CommunicationService
    {
        private readonly AdsSessionCollection _sessions = new AdsSessionCollection();

        public AdsSessionCollection EnsureSessions() => _sessions;
    }
}

namespace TwinCAT.PlugInFramework
{
    /// <summary>One shared instance of a service per process.</summary>
    public static class SingletonPlugIn<T> where T : class, new()
    {
        private static readonly Lazy<T> s_instance = new Lazy<T>(() => new T());

        public static T GetInstanceOrThrow() => s_instance.Value;
    }
}

namespace TwinCAT.SystemService
{
    public static class SystemServiceExtensions
    {
        /// <summary>Reads the state of the connection's target at every trigger; a failed read gives a result with its error and the state Invalid. Completes when cancelled.</summary>
        public static IObservable<ResultReadDeviceState> PollSystemServiceStateAsync(this AdsConnection connection, IObservable<Unit> trigger, CancellationToken cancel)
        {
            // Register runs the callback at once when the token is already cancelled
            var cancelled = Observable.Create<Unit>(observer => cancel.Register(() => observer.OnNext(Unit.Default)));
            return trigger
                .TakeUntil(cancelled)
                .Select(_ => Observable.FromAsync(async ct =>
                {
                    var result = await connection.Client.ReadStateAsync(ct).ConfigureAwait(false);
                    return result.Succeeded ? result : new ResultReadDeviceState(result.ErrorCode, new StateInfo(AdsState.Invalid, 0), result.InvokeId);
                }))
                .Concat();
        }
    }
}
