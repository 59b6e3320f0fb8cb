/*
 * Writes each enabled log message as a row in the SQLite log database. Every entry opens a new
 * `DatabaseLoggingContext`, adds the row, saves and disposes the context. `Log` is `async void`,
 * so callers do not wait for the write, and any failure while writing is swallowed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

///-------------------------------------------------------------------------------------------------
/// @file	DatabaseLogger.cs
///-------------------------------------------------------------------------------------------------
namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    public class DatabaseLogger : ILogger, IDisposable
    {
        private readonly DatabaseLoggerConfiguration _config;
        private readonly string _name;


        public DatabaseLogger(DatabaseLoggerConfiguration config)
        {
            _config = config;
        }

        public DatabaseLogger(string name, DatabaseLoggerConfiguration config)
        {
            _name = name;
            _config = config;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported, so callers get null back.
            return null;
        }

        public void Dispose()
        {
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // For example, with the default threshold of Information, Debug is dropped while
            // Warning and Error pass.
            return logLevel >= _config.LogLevel;
        }

        public async void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // The text comes from `state.ToString()`. The formatter and the exception are not
            // used, so exception details are not stored.
            await LogNewEntryToDB(logLevel, state.ToString());
        }

        private async Task LogNewEntryToDB(LogLevel loglevel, string message)
        {
            DatabaseLogEntry newEntry = new DatabaseLogEntry { Timestamp = DateTime.Now, LogLevel = loglevel, Message = message };
            await LogToDb(newEntry);
        }

        private async Task LogToDb(DatabaseLogEntry logEntry)
        {
            try
            {
                // Opens the file at `_config.dbPath`; the context constructor applies migrations
                // before the add.
                var db = new DatabaseLoggingContext("Data Source=" + _config.dbPath);
                await db.LogEntries.AddAsync(logEntry);
                await db.SaveChangesAsync();
                db.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
