/*
 * Settings for `DatabaseLogger`: the minimum log level, which defaults to Information, and the
 * database file path. The path defaults to TcDbSrvInformationLog.db in the directory of the
 * executing assembly.
 */
using Microsoft.Extensions.Logging;
using System.IO;
namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    public class DatabaseLoggerConfiguration
    {
        public LogLevel LogLevel { get; set; } = LogLevel.Information;
        public int EventId { get; set; }

        public DatabaseLoggerConfiguration()
        {
            string strExeFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string strWorkPath = System.IO.Path.GetDirectoryName(strExeFilePath);
            string completePath = Path.Combine(strWorkPath, @"TcDbSrvInformationLog.db");
            dbPath = completePath;
        }
        /// <summary>
        /// Read by `DatabaseLogger` to build the SQLite connection string for each entry.
        /// </summary>
        public string dbPath { get; set; }
    }

}
