using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TF6420DBSrv.Errors;

namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    /// <summary>
    /// Writes each enabled log message as one row into the SQLite log file; failures are swallowed
    /// so logging never throws into the caller.
    /// </summary>
    public class DatabaseLogger : ILogger, IDisposable
    {
        private readonly DatabaseLoggerConfiguration _config;
        private readonly string _name;

        public DatabaseLogger(DatabaseLoggerConfiguration config)
        {
            _config = config;
        }
        /// <summary>
        /// The name is kept but not used when writing entries.
        /// </summary>
        public DatabaseLogger(string name, DatabaseLoggerConfiguration config)
        {
            _name = name;
            _config = config;
        }

        /// <summary>
        /// Scopes are not supported; callers get no scope object.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return default;
        }

        public void Dispose()
        {
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Levels at or above the configured minimum pass, e.g. with Information, Debug is
            // dropped and Warning is kept.
            return logLevel >= _config.LogLevel;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // if the log level is not in the log level we have configured log out - its out of interest for us
            if(!IsEnabled(logLevel))
            {
                return;
            }

            // Only the state's text is stored; the exception and formatter are not written. The
            // task is not awaited, so Log returns before the write finishes.
            LogAsync(logLevel, state?.ToString()); //Async void bad practice... therefore use task
            return;
        }

        /// <summary>
        /// Catches every exception so a failed write cannot surface as an unobserved task fault.
        /// </summary>
        private async Task LogAsync(LogLevel logLevel, string message) //Method to wrap LogToDB async, so that no async begin is in log
        {
            try
            {
                await LogNewEntryToDB(logLevel, message);
            }
            catch (Exception) {}
        }


        private async Task LogNewEntryToDB(LogLevel loglevel, string message)
        {
            //Build DatabaseLogEntry
            DatabaseLogEntry newEntry = new DatabaseLogEntry();

            newEntry.Timestamp = System.DateTime.Now;
            newEntry.LogLevel = loglevel;
            newEntry.Message = message;
            await LogToDb(newEntry);
        }

        private async Task LogToDb(DatabaseLogEntry logEntry)
        {
            // A new context and connection are opened per entry, which also ensures the log table each
            // time.
            string connectionString = @"Data Source=" + _config.dbPath;
            try
            {
                //Connect to Database
                DatabaseLoggingContext db = new DatabaseLoggingContext(connectionString);

                //Push new entry to database
                await db.LogEntries.AddAsync(logEntry);
                await db.SaveChangesAsync();

                db.Dispose();
            }
            catch (Exception) {}
        }

    }
}
