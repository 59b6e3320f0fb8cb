namespace TF6420DBSrv.Core.Server;

/// <summary>
/// Request and byte counters of the server since LastRestart.
/// </summary>
public class TcDbSrvStats
{
    public DateTime LastRestart { get; set; } = DateTime.Now;

    public ulong ADSRequests { get; set; }

    public ulong ReceiveData { get; set; }

    public ulong SendData { get; set; }
}
