/*
 * Three log severities, ordered from informational to error.
 */
namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    public enum E_LogType
    {
        Info,
        Warning,
        Error
    }
}
