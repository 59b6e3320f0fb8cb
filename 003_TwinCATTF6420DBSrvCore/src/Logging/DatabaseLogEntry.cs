/*
 * Defines one row of the logging database. `ID` is a key generated by the database. The full
 * constructors stamp the error type, id, message, stack and HRESULT, and reject a null message or
 * stack. The parameterless constructor lets callers fill only some properties.
 */
using TcDBSrvErrors = TF6420DBSrv.Errors.TcDBSrvException;
using DateTime = System.DateTime;
using Microsoft.Extensions.Logging;
using TF6420DBSrv.Errors;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    ///-------------------------------------------------------------------------------------------------
    /// @file	DatabaseLogEntry.cs
    ///-------------------------------------------------------------------------------------------------
    public class DatabaseLogEntry
    {
        /// <summary>
        /// Used with an object initializer by `DatabaseLogger`, which sets only `Timestamp`,
        /// `LogLevel` and `Message`.
        /// </summary>
        public DatabaseLogEntry()
        {
        }

        public DatabaseLogEntry(LogLevel logLevel, TcDBSrvErrors.E_ErrorType errType, int errId, string message, string stack, HRESULT hr)
        {
            // Local time, not UTC.
            Timestamp = System.DateTime.Now;
            LogLevel = logLevel;
            ErrType = errType;
            ErrId = errId;
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Stack = stack ?? throw new ArgumentNullException(nameof(stack));
            // The HRESULT is stored as the text returned by its `ToString`.
            this.hr = hr.ToString() ?? throw new ArgumentNullException(nameof(hr));
        }

        /// <summary>
        /// Same as the constructor above, but keeps a caller-supplied timestamp instead of the
        /// current time.
        /// </summary>
        public DatabaseLogEntry(DateTime timestamp, LogLevel logLevel, TcDBSrvErrors.E_ErrorType errType, int errId, string message, string stack, HRESULT hr)
        {
            Timestamp = timestamp;
            LogLevel = logLevel;
            ErrType = errType;
            ErrId = errId;
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Stack = stack ?? throw new ArgumentNullException(nameof(stack));
            this.hr = hr.ToString() ?? throw new ArgumentNullException(nameof(hr));
        }

        /// <summary>
        /// Identity key filled in by the database on insert, so new entries leave it at 0.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }
        public DateTime Timestamp { get; set; }
        public LogLevel LogLevel { get; set; }
        public TcDBSrvErrors.E_ErrorType ErrType { get; set; }
        public int ErrId { get; set; }
        public string Message { get; set; }
        public string Stack { get; set; }
        public string hr { get; set; }
    }
}
