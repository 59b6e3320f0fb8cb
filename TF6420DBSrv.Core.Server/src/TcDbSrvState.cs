/*
 * Server operating states, stored as short values starting at 1.
 */
namespace TF6420DBSrv.Core.Server;

public enum TcDbSrvState : short
{
    Idle = 1,
    AutologMode = 2,
    Invalid = 3,
    Stopped = 4
}
