using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;

namespace TF6420DBSrv.Errors.Core
{
    /// <summary>
    /// ILogger writing the same binary layout; Log drops entries until InitLogFileBinary has
    /// opened the file.
    /// </summary>
    public class TextFileLogger : ILogger, IDisposable
    {
        private readonly string _name;

        private string _logPath = String.Empty;

        private int _MaxLength_MB = 10;

        public int MaxLength_Bytes
        {
            get
            {
                return _MaxLength_MB * 1024 * 1024;
            }
        }

        /// <summary>
        /// Gets or sets the App version.
        /// </summary>
        public string AppVersion { get; set; }

#pragma warning disable IDE1006 // Benennungsstile
        private BinaryWriter LoggerBinary;
        private Stream LogBinaryStream;
#pragma warning restore IDE1006 // Benennungsstile
        private object locker = new();

        public TextFileLogger(string name)
        {
            _name = name;
        }
        public string LogPath
        {
            get
            {
                return _logPath;
            }
            set
            {
                _logPath = value;
            }
        }

        /// <summary>
        /// Scopes are not supported; callers get null.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        /// <summary>
        /// Trace and Debug are dropped; Information and above pass.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            if (logLevel >= LogLevel.Information)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// exception must not be null, since message and stack are taken from it.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            lock (locker)
            {
                if (LoggerBinary != null)
                {
                    if (LoggerBinary.BaseStream.Length == 0)
                    {
                        LoggerBinary.BaseStream.Position = HeaderLength;
                    }

                    LoggerBinary.Write(DateTime.Now.Ticks);  // ID (unique, timestamp)
                    LoggerBinary.Write((int)logLevel);       // type of entry
                    // The name goes into a fixed, zero-padded 8-byte field (cut if longer), so
                    // every entry keeps EntryLength bytes; a null name leaves the field empty.
                    byte[] category = new byte[8];
                    if (eventId.Name != null)
                    {
                        byte[] nameBytes = AdsProtocolEncoding.Encoding.GetBytes(eventId.Name);
                        Array.Copy(nameBytes, category, Math.Min(nameBytes.Length, category.Length));
                    }
                    LoggerBinary.Write(category);           // category of entry

                    LoggerBinary.Write(eventId.Id);          // event ID of entry

                    string msg = exception.Message;
                    // An exception that was never thrown has no stack trace.
                    string stackTrace = exception.StackTrace ?? string.Empty;

                    // description line buffer
                    byte[] buffer = new byte[cMsgBuffer];
                    // Text whose encoded bytes exceed the field is cut to cMsgBuffer bytes;
                    // shorter text is zero-padded.
                    if (AdsProtocolEncoding.Encoding.GetByteCount(msg) < cMsgBuffer)
                    {
                        AdsProtocolEncoding.Encoding.GetBytes(msg).CopyTo(buffer, 0);
                    }
                    else
                    {
                        Array.Copy(AdsProtocolEncoding.Encoding.GetBytes(msg), buffer, buffer.Length);
                    }
                    LoggerBinary.Write(buffer);

                    // stack strace buffer
                    buffer = new byte[cStackMsgBuffer];
                    if (AdsProtocolEncoding.Encoding.GetByteCount(stackTrace) < cStackMsgBuffer)
                    {
                        AdsProtocolEncoding.Encoding.GetBytes(stackTrace).CopyTo(buffer, 0);
                    }
                    else
                    {
                        Array.Copy(AdsProtocolEncoding.Encoding.GetBytes(stackTrace), buffer, buffer.Length);
                    }
                    LoggerBinary.Write(buffer);

                    EntryCount = (int)((LogBinaryStream.Length - HeaderLength) / EntryLength);
                    // When the file holds MaxEntryCount entries and the writer is at its end, the
                    // next entry overwrites the first slot after the header.
                    if (EntryCount == MaxEntryCount && LogBinaryStream.Position == LogBinaryStream.Length)
                    {
                        LogBinaryStream.Position = HeaderLength;
                    }

                    LoggerBinary.Flush();
                }
            }
        }

        #region init Log
        private const int HeaderLength = 128;//Sizeof(cTcDBSrvErrorLog.sHeader);
        private const int EntryLength = 1174;//Sizeof(cTcDBSrvErrorLog.sEntry)
        private const int cMsgBuffer = 400;
        private const int cStackMsgBuffer = 750;
        private int EntryCount;
        private int MaxEntryCount;
        private long LastTimestampTicks;

        public void InitLogFileBinary()
        {
            //Create the logger for the first time if it is not already available.
            if (LoggerBinary == null)
            {
                try
                {
                    if (!System.IO.Directory.Exists(_logPath))
                    {
                        System.IO.Directory.CreateDirectory(_logPath);
                    }
                }
                catch
                {
                    return;
                }
                LogBinaryStream = File.Open(Path.Combine(_logPath, "TcDBSrvErrorLog.log"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                LoggerBinary = new BinaryWriter(LogBinaryStream);
                LoggerBinary.Flush();
            }
            // write header; overwrite header, just in case it have been corrupted
            LogBinaryStream.Seek(0, SeekOrigin.Begin);
            byte[] head = AdsProtocolEncoding.Encoding.GetBytes(string.Format("##HEADER#TWINCAT DATABASE SERVER V{0}#TCDBSRVERRORLOG##", AppVersion));
            LoggerBinary.Write(head, 0, head.Length);
            while (LoggerBinary.BaseStream.Position < HeaderLength)
            {
                LoggerBinary.Write((byte)0x00);
            }

            EntryCount = (int)((LogBinaryStream.Length - HeaderLength) / EntryLength);
            // The default 10 MB gives (10,485,760 - 128) / 1174 = 8931 entries.
            MaxEntryCount = (MaxLength_Bytes - HeaderLength) / EntryLength;
            // there is still space in the log file, seek at the end of the log file to the next write position
            if (EntryCount < MaxEntryCount)
            {
                LogBinaryStream.Seek(0, SeekOrigin.End);
                return;
            }

            // Full file: the writer goes just after the entry with the highest tick count, so the
            // next write overwrites the slot that follows the newest one, or the first slot when
            // the newest one is the last.
            long TimeStamp, PositionStamp;
            long LastTimestampPosition = 0;
            LastTimestampTicks = 0;

            // A second handle scans the slots; both opens use FileShare.ReadWrite so they can
            // coexist.
            using (BinaryReader LogReader = new(File.Open(Path.Combine(LogPath, "TcDBSrvErrorLog.log"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)))
            {
                LogReader.BaseStream.Position = LogBinaryStream.Position;

                //Find the last log entry DateTime ticks
                while (LogReader.BaseStream.Position < LogReader.BaseStream.Length)
                {
                    TimeStamp = LogReader.ReadInt64();
                    PositionStamp = LogReader.BaseStream.Position - 8;

                    if (LastTimestampTicks < TimeStamp)
                    {
                        LastTimestampTicks = TimeStamp;
                        LastTimestampPosition = PositionStamp;
                    }
                    LogReader.BaseStream.Position += EntryLength - 8;
                }
                LogBinaryStream.Seek(LastTimestampPosition + EntryLength < LogBinaryStream.Length ? LastTimestampPosition + EntryLength : HeaderLength, SeekOrigin.Begin);
            }
        }


        #endregion
        /// <summary>
        /// Disposing the writer also closes the stream it wraps.
        /// </summary>
        public void Dispose()
        {
            if(LoggerBinary != null) LoggerBinary.Dispose();
            if(LogBinaryStream != null) LogBinaryStream.Dispose();
        }
    }
}
