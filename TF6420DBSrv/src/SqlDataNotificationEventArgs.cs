using System;
using TF6420DBSrv.Data;

namespace TF6420DBSrv;
/// <summary>
/// Carries one query result together with the tick count at which that data begins. Both values are
/// fixed when the event is raised, since the setters are private.
/// </summary>
public class SqlDataNotificationEventArgs : EventArgs
{
    public SqlDataNotificationEventArgs(long startTicks, DBDataInfo data)
    {
        StartTicks = startTicks;
        // Data is stored without a null check.
        Data = data;
    }
    /// <summary>
    /// Ticks of first used single. This is equal to the real start time of this data
    /// </summary>
    public long StartTicks { get; private set; }
    /// <summary>
    /// Result data of the sql query.
    /// </summary>
    public DBDataInfo Data { get; private set; }
}
public class SqlStatusNotificationEventArgs : EventArgs
{
    /// <summary>
    /// The flags are passed through exactly as given. No rule keeps Running, Cancel, Done and Error
    /// exclusive, so a handler may see several of them set at once.
    /// </summary>
    public SqlStatusNotificationEventArgs(uint samples, bool running, bool cancel, bool done, bool error)
    {
          Samples = samples;
          Running = running;
          Cancel = cancel;
          Done = done;
          Error = error;
    }
    /// <summary>
    /// Current samples collected by te module.
    /// </summary>
    public uint Samples { get; private set; }
    /// <summary>
    /// Running command signal
    /// </summary>
    public bool Running { get; private set; }
    /// <summary>
    /// Cancel command signal
    /// </summary>
    public bool Cancel { get; private set; }
    /// <summary>
    /// Done signal
    /// </summary>
    public bool Done { get; private set; }
    /// <summary>
    /// Error signal
    /// </summary>
    public bool Error { get; private set; }
}
