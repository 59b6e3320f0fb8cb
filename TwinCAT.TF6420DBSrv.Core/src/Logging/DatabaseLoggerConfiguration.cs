/*
 * Holds the minimum log level and the SQLite file path that the database logger reads.
 */
using System;
using Microsoft.Extensions.Logging;

namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    public class DatabaseLoggerConfiguration
    {
        public LogLevel LogLevel { get; set; } = LogLevel.Information;
        public DatabaseLoggerConfiguration() 
        {
            // Defaults the database file to TcDbSrvInformationLog.db in the directory of the
            // executing assembly.
            this.dbPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TcDbSrvInformationLog.db");
        }
        public string dbPath { get; set; }
        public int EventId { get; set; }
    }
}
