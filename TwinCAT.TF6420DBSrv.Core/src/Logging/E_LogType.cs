using Microsoft.Extensions.Logging;

namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    /// <summary>
    /// Represents the types of log messages.
    /// </summary>
    public enum E_LogType
    {
        /// <summary>
        /// Message categories; the database logger itself filters by LogLevel, not by this type.
        /// </summary>
        Info,
        Warning,
        Error
    };
}
