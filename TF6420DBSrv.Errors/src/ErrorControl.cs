/*
 * Defines the database server's error model and its binary error log. TcDBSrvException carries an
 * HRESULT, an error category derived from the HRESULT facility, a base error, and its own message
 * and stack text. TcDBSrvMsgArgs packs that data, or any exception, into event arguments.
 * ErrorLogger.LogMessage filters these by LogMode, and LogBinary writes each accepted one as a
 * fixed 1174-byte record after a 128-byte header. The file is opened lazily through
 * InitLogFileBinary, which writes the header and, when the file is full, compacts it so the newest
 * record comes last. One lock object serializes writing, compaction, clearing and the stateful
 * block download, whose replies carry a 4-byte status prefix.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.Errors
{
    #region DataStructure

    /// <summary>
    /// Pairs an SQLSTATE string with a numeric error code; every TcDBSrvException constructor
    /// except the one taking an ErrorStrc leaves SQLState empty.
    /// </summary>
    public struct ErrorStrc
    {
        public string SQLState;
        public int ErrCode;

        public ErrorStrc(string state, int code)
        {
            SQLState = state;
            ErrCode = code;
        }
    }
    #endregion

    #region Exceptions
    /// <summary>
    /// Message and StackTrace come from this class's own fields rather than from the base
    /// Exception, so the values given to a constructor, or looked up from the HRESULT, are what
    /// callers and the error log see.
    /// </summary>
    public class TcDBSrvException : Exception
    {
        #region private

        private E_ErrorType _errorType;
        private ErrorStrc _baseError;
        private string _message;
        private string _stackTrace;
        private HRESULT _errorCode = HRESULT.S_OK;

        #endregion

        #region Constructor

        /// <summary>
        /// Wraps a raw HRESULT integer, sorts it into an E_ErrorType by its facility and looks up
        /// the message text. An unmatched facility is classed as noError, while eUNDEF counts as an
        /// internal error. The base error code is the HRESULT's Code part.
        /// </summary>
        public TcDBSrvException(int hrErrCode)
        {
            _errorCode = new HRESULT(hrErrCode);
            switch (_errorCode.Facility)
            {
                case HRESULT.E_Facility.eTcDbSrv_NoSqlDB:
                    _errorType = E_ErrorType.NoSqlDBError;
                    break;
                case HRESULT.E_Facility.eTcDBSrv_DB:
                    _errorType = E_ErrorType.DataBaseError;
                    break;
                case HRESULT.E_Facility.eTcDBSrv_ADSDev:
                    _errorType = E_ErrorType.ADSError;
                    break;
                case HRESULT.E_Facility.eUNDEF:
                case HRESULT.E_Facility.eTcDBSrv_Internal:
                    _errorType = E_ErrorType.InternalError;
                    break;
                default:
                    _errorType = E_ErrorType.noError;
                    break;
            }

            _baseError = new ErrorStrc("", _errorCode.Code);

            ErrorMessage errorMsg = new ErrorMessage();
            _message = errorMsg.GetErrorMsg(_errorCode);

            // Left empty, so StackTrace falls back to the base value once the exception has been
            // thrown.
            _stackTrace = string.Empty;
        }

        /// <summary>
        /// Takes every value from the caller with no facility lookup, so errType need not agree
        /// with hr.Facility.
        /// </summary>
        public TcDBSrvException(E_ErrorType errType, HRESULT hr,
                                            int baseErrCode, string msg, string stack)
        {
            _errorType = errType;
            _errorCode = hr;
            _baseError = new ErrorStrc("", baseErrCode);
            _message = msg;
            _stackTrace = stack;
        }

        /// <summary>
        /// Same facility mapping and message lookup as the int constructor, applied to an existing
        /// HRESULT instead of a raw value.
        /// </summary>
        public TcDBSrvException(HRESULT hr)
        {
            switch (hr.Facility)
            {
                case HRESULT.E_Facility.eTcDbSrv_NoSqlDB:
                    _errorType = E_ErrorType.NoSqlDBError;
                    break;
                case HRESULT.E_Facility.eTcDBSrv_DB:
                    _errorType = E_ErrorType.DataBaseError;
                    break;
                case HRESULT.E_Facility.eTcDBSrv_ADSDev:
                    _errorType = E_ErrorType.ADSError;
                    break;
                case HRESULT.E_Facility.eUNDEF:
                case HRESULT.E_Facility.eTcDBSrv_Internal:
                    _errorType = E_ErrorType.InternalError;
                    break;
                default:
                    _errorType = E_ErrorType.noError;
                    break;
            }
            _errorCode = hr;
            _baseError = new ErrorStrc("", hr.Code);

            ErrorMessage errorMsg = new ErrorMessage();
            _message = errorMsg.GetErrorMsg(hr);
            _stackTrace = string.Empty;
        }

        public TcDBSrvException(E_ErrorType errType, HRESULT hr,
                                            ErrorStrc baseError, string msg, string stack)
        {
            _errorType = errType;
            _errorCode = hr;
            _baseError = baseError;
            _message = msg;
            _stackTrace = stack;
        }

        #endregion

        #region Property

        public E_ErrorType ErrorType
        {
            get { return _errorType; }
        }
        public HRESULT ErrorCode
        {
            get
            {
                return _errorCode;
            }
        }

        public ErrorStrc BaseError
        {
            get { return _baseError; }
        }

        public override string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// A null or empty stored trace defers to base.StackTrace, which is null until the
        /// exception has been thrown; TcDBSrvMsgArgs and LogBinary can therefore receive null from
        /// here.
        /// </summary>
        public override string StackTrace
        {
            get
            {
                if (string.IsNullOrEmpty(_stackTrace))
                {
                    return base.StackTrace;
                }
                else
                {
                    return _stackTrace;
                }
            }
        }

        /// <summary>
        /// The integer value of each member is written as the error-type field of every log record.
        /// </summary>
        public enum E_ErrorType
        {
            noError = 0,
            InternalError = 1,
            DataBaseError = 2,
            ADSError = 3,
            NoSqlDBError = 4

        }
        #endregion
    }

    #endregion

    #region ErrorLog

    /// <summary>
    /// Owns one handle to TcDBSrvErrorLog.log under LogPath. IsOpen tracks only the writer, and
    /// Close, which also runs after a write error, clears it so the next logged message reopens the
    /// file.
    /// </summary>
    public class ErrorLogger : IDisposable
    {

        #region EventArgs
        public class TcDBSrvMsgArgs : EventArgs
        {
            /// <summary>
            /// Informational message carrying no error data: the type is noError, ErrID is zero and
            /// the HRESULT is S_OK; null text becomes empty.
            /// </summary>
            public TcDBSrvMsgArgs(string msg, string stack)
            {
                LogType = E_LogType.Info;
                Message = msg ?? string.Empty;
                Stack = stack ?? string.Empty;
                ErrType = TcDBSrvException.E_ErrorType.noError;
                ErrID = 0;
                hr = HRESULT.S_OK;
            }

            /// <summary>
            /// A TcDBSrvException keeps its own category, HRESULT and base code. Any other
            /// exception is recorded as an internal error with E_UnknownInternalError, whose Code
            /// becomes ErrID. Message and Stack are copied unchanged, so Stack is null for an
            /// exception that was never thrown.
            /// </summary>
            public TcDBSrvMsgArgs(E_LogType logType, Exception ex)
            {
                LogType = logType;
                Message = ex.Message;
                Stack = ex.StackTrace;

                TcDBSrvException dbEx = null;
                dbEx = ex as TcDBSrvException;
                if (dbEx != null)
                {
                    ErrType = dbEx.ErrorType;
                    hr = dbEx.ErrorCode;
                    ErrID = dbEx.BaseError.ErrCode;
                }
                else
                {
                    ErrType = TcDBSrvException.E_ErrorType.InternalError;
                    hr = HRESULT.E_UnknownInternalError;
                    ErrID = hr.Code;
                }

            }

            /// <summary>
            /// Fully explicit form; only the two strings are normalised from null to empty.
            /// </summary>
            public TcDBSrvMsgArgs(E_LogType logType, TcDBSrvException.E_ErrorType errType, int errID, HRESULT hResult, string msg, string stack)
            {
                LogType = logType;
                Message = msg ?? string.Empty;
                Stack = stack ?? string.Empty;
                ErrType = errType;
                hr = hResult;
                ErrID = errID;
            }

            public E_LogType LogType { get; internal set; }
            public string Message { get; internal set; }
            public string Stack { get; internal set; }
            public TcDBSrvException.E_ErrorType ErrType { get; internal set; }
            public int ErrID { get; internal set; }
            public HRESULT hr { get; internal set; }
        }
        #endregion

        #region enum
        /// <summary>
        /// LogMessage treats only Error as an error when LogMode is ErrorLog.
        /// </summary>
        public enum E_LogType
        {
            Info = 0,
            Warning = 1,
            Error = 2
        }

        /// <summary>
        /// NoLog also stops InitLogFileBinary from opening the file.
        /// </summary>
        public enum E_LogMode
        {
            NoLog = 0,
            ErrorLog = 1,     // Log all errors
            DebugLog = 2      // Log all messages
        }
        #endregion

        #region Fields
        /// <summary>
        /// Writer and its stream over the log file; the writer is null whenever the log has not
        /// been opened or has been closed.
        /// </summary>
        private BinaryWriter LoggerBinary;
        private Stream LogBinaryStream;

        /// <summary>
        /// Total length captured when a download starts, and the file offset of the next block to
        /// hand out; download state 2 resets both.
        /// </summary>
        private long logDownloadLength;
        private long logDownloadPosition;

        /// <summary>
        /// Header size and record size: 8 tick bytes, four 4-byte ints, 400 message bytes and 750
        /// stack bytes add up to 1174.
        /// </summary>
        private const int cHeaderLength = 128;
        private const int cEntryLength = 1174;

        /// <summary>
        /// Default capacity; a change takes effect only when InitLogFileBinary next computes
        /// MaxEntryCount.
        /// </summary>
        private int _MaxLength_MB = 10;

        private E_LogMode _LogMode;
        private string _LogPath;
        #endregion

        #region Constructor
        /// <summary>
        /// Starts with logging off and an empty path, so nothing is written until LogMode and
        /// LogPath are set.
        /// </summary>
        public ErrorLogger(string version)
        {
            _LogMode = E_LogMode.NoLog;
            _LogPath = string.Empty;
            this.AppVersion = version;
        }
        #endregion

        #region Property

        public E_LogMode LogMode
        {
            get { return _LogMode; }
            set { _LogMode = value; }
        }

        public string LogPath
        {
            get { return _LogPath; }
            set { _LogPath = value; }
        }
        /// <summary>
        /// Fixed file name inside LogPath; opening, compaction reads and the Windows access rule
        /// all use this path.
        /// </summary>
        public string LogFilePath
        {
            get
            {
                return Path.Combine(_LogPath, "TcDBSrvErrorLog.log");
            }
        }

        public int MaxLength_MB
        {
            get { return _MaxLength_MB; }
            set
            {
                _MaxLength_MB = value;
            }
        }

        /// <summary>
        /// The 10 MB default gives 10485760 bytes, from which InitLogFileBinary derives room for
        /// 8931 records.
        /// </summary>
        public int MaxLength_Bytes
        {
            get
            {
                return _MaxLength_MB * 1024 * 1024;
            }
        }

        public string AppVersion { get; set; }

        /// <summary>
        /// True from a successful InitLogFileBinary until the next Close; Close does not clear the
        /// stream field, so this property is what callers should test.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return LoggerBinary != null;
            }
        }

        /// <summary>
        /// Both counts are recomputed from the stream length by InitLogFileBinary, and
        /// CurrentEntryCount again after every write, so values set from outside are overwritten.
        /// </summary>
        public int CurrentEntryCount { get; set; }
        public int MaxEntryCount { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Can also be called on an open log; it then rewrites the header and repositions the
        /// writer, compacting a full file. Does nothing when LogMode is NoLog.
        /// </summary>
        public void Open()
        {
            InitLogFileBinary();
        }

        /// <summary>
        /// Errors while closing are swallowed. The finally clears only the writer, which is what
        /// IsOpen and LogBinary test.
        /// </summary>
        public void Close()
        {
            try
            {
                if (LoggerBinary != null)
                {
                    LoggerBinary.Close();
                    LoggerBinary.Dispose();
                }

                if (LogBinaryStream != null)
                {
                    LogBinaryStream.Close();
                    LogBinaryStream.Dispose();
                }
            }
            catch
            {
            }
            finally
            {
                LoggerBinary = null;
            }
        }

        /// <summary>
        /// Truncates the file and reopens it with a fresh header. The first four bytes of the
        /// returned buffer hold 1 if truncating or reopening failed and stay 0 otherwise; writing
        /// that flag needs a resultLength of at least 4.
        /// </summary>
        public byte[] Clear(uint resultLength)
        {
            byte[] output = new byte[resultLength];

            // ClearLog returns true on failure, not on success.
            if (ClearLog())
            {
                BitConverter.GetBytes((uint)1).CopyTo(output, 0);
            }

            try
            {
                // ClearLog has closed the log, so this reopens it; with LogMode NoLog nothing is
                // reopened.
                InitLogFileBinary();
            }
            catch
            {
                BitConverter.GetBytes((uint)1).CopyTo(output, 0);
            }

            return output;
        }

        /// <summary>
        /// This is the event handler method used to log a message to the TcDBSrv error log
        /// </summary>
        /// <param name="sender">Sender Classinstance</param>
        /// <param name="e">TcDBSrv Message Arguments</param>
        public void LogMessage(object sender, TcDBSrvMsgArgs e)
        {
            // DebugLog records every message, ErrorLog only those whose LogType is Error, and
            // NoLog none.
            if (_LogMode == E_LogMode.DebugLog ||
               (_LogMode == E_LogMode.ErrorLog && e.LogType == E_LogType.Error))
            {
                LogBinary(e.LogType, e.ErrType, e.ErrID, e.hr, e.Message, e.Stack);

            }
        }

        /// <summary>
        /// offset is passed on as the download state (0 start, 1 next block, 2 reset), not as a
        /// byte position. The reply reserves its first four bytes for a status word that is 1 on
        /// failure and 0 otherwise; any payload starts at index 4.
        /// </summary>
        public byte[] DownloadLog(uint offset, uint resultLength)
        {
            byte[] output = new byte[resultLength];

            try
            {
                if (DownLoadFile(offset, ref output))
                {
                    BitConverter.GetBytes((uint)1).CopyTo(output, 0);
                }
            }
            catch
            {
                BitConverter.GetBytes((uint)1).CopyTo(output, 0);
            }

            return output;
        }
        #endregion

        #region local_Methods

        /// <summary>
        /// Builds the whole 1174-byte record in memory first, then writes it in one call at the
        /// writer's current position. After a wrap, that position is the oldest slot, which gets
        /// overwritten.
        /// </summary>
        private void LogBinary(E_LogType LogType, TcDBSrvException.E_ErrorType ErrType,
                               int ErrID, HRESULT hResult, string Msg, string Stack)
        {
            try
            {
                if (!string.IsNullOrEmpty(Path.Combine(_LogPath, "TcDBSrvErrorLog.log")))
                {
                    if (!(IsOpen))
                    {
                        // A log that was never opened, or was closed after an earlier failure, is
                        // reopened here.
                        Open();
                    }
                    // The same lock guards InitLogFileBinary, ClearLog and download states 0 and
                    // 1, so writing a record does not overlap compaction, clearing or a block
                    // read.
                    lock (lockWrite)
                    {
                        using (BinaryWriter writer = new BinaryWriter(new MemoryStream()))
                        {
                            writer.Write(DateTime.Now.Ticks);  //Datum
                            writer.Write((int)LogType);        //Log Type
                            writer.Write((int)ErrType);        //Error type
                            // A null HRESULT is written as 0 so the record keeps its fixed layout.
                            if (hResult != null)
                            {
                                writer.Write(hResult.Value);
                            }
                            else
                            {
                                writer.Write(0);
                            }
                            writer.Write(ErrID);               //Error ids
                            // A null message leaves the 400-byte field all zero. Otherwise the
                            // text is encoded with the default encoding and zero-padded, or cut to
                            // 400 bytes when the string is 400 characters or longer.
                            byte[] Field = new byte[400];
                            try
                            {
                                if (Msg != null)
                                {
                                    if (Msg.Length < 400)
                                    {
                                        System.Text.Encoding.Default.GetBytes(Msg).CopyTo(Field, 0);
                                    }
                                    else
                                    {
                                        Array.Copy(System.Text.Encoding.Default.GetBytes(Msg), Field, Field.Length);
                                    }
                                }
                            }
                            catch
                            {
                            }
                            writer.Write(Field); //Massage
                            // The stack field follows the same rule with 750 bytes.
                            Field = new byte[750];
                            try
                            {
                                if (Stack != null)
                                {
                                    if (Stack.Length < 750)
                                    {
                                        System.Text.Encoding.Default.GetBytes(Stack).CopyTo(Field, 0);
                                    }
                                    else
                                    {
                                        Array.Copy(System.Text.Encoding.Default.GetBytes(Stack), Field, Field.Length);
                                    }
                                }
                            }
                            catch
                            {
                            }
                            writer.Write(Field); //Stack trace

                            // If opening failed, or LogMode is NoLog, the record is built but
                            // dropped.
                            if (LoggerBinary != null)
                            {
                                // An empty stream gets its first record at offset 128, past the
                                // header area.
                                if (LoggerBinary.BaseStream.Length == 0)
                                {
                                    LoggerBinary.BaseStream.Position = cHeaderLength;
                                }
                                LoggerBinary.Write(((MemoryStream)(writer.BaseStream)).ToArray());
                                // Example: a file of 128 + 8931 * 1174 bytes counts 8931 records.
                                // With the default MaxEntryCount of 8931 and the writer at the
                                // end, the next record goes to offset 128 and overwrites the
                                // oldest slot. From then on Position stays below Length until the
                                // writer reaches the end again.
                                CurrentEntryCount = (int)((LogBinaryStream.Length - cHeaderLength) / cEntryLength);
                                if (CurrentEntryCount >= MaxEntryCount && LogBinaryStream.Position == LogBinaryStream.Length)
                                {
                                    LogBinaryStream.Position = cHeaderLength;
                                }
                                LoggerBinary.Flush();
                            }
                        } // end of Using
                    }
                }
            }
            catch
            {
                // Any failure closes the log; the next message reopens it through Open.
                try
                {
                    Close();
                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Opens the file if needed and rewrites the header, then places the writer. While there is
        /// room it goes to the end. Otherwise the file is first compacted to the last MaxEntryCount
        /// records ending with the newest one.
        /// </summary>
        private void InitLogFileBinary()
        {
            lock (lockWrite)
            {
                //Logging mode omt. Create the LoggerBinary for the first time if it is not already available.
                if (_LogMode != E_LogMode.NoLog)
                {
                    // If the directory cannot be created, the method returns with no file open,
                    // and LogBinary drops records until a later call succeeds.
                    if (LoggerBinary == null)
                    {
                        try
                        {
                            if (!Directory.Exists(_LogPath))
                            {
                                Directory.CreateDirectory(_LogPath);
                            }
                        }
                        catch
                        {
                            return;
                        }
                        // FileShare.ReadWrite lets the compaction reader below open the same file
                        // while this handle stays open.
                        LogBinaryStream = File.Open(LogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                        // The access rule is added only on Windows, and only when this instance
                        // first opens the file.
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            SetFileAccessControl_Windows();
                        }

                        LoggerBinary = new BinaryWriter(LogBinaryStream);
                        LoggerBinary.Flush();
                    }
                    // The header is rewritten on every call, for new and existing files alike,
                    // then padded with zeros up to 128 bytes.
                    LogBinaryStream.Seek(0, SeekOrigin.Begin);
                    byte[] head = ASCIIEncoding.Default.GetBytes(string.Format("##HEADER#TWINCAT DATABASE SERVER V{0}#TCDBSRVERRORLOG##", AppVersion));
                    LoggerBinary.Write(head, 0, head.Length);
                    while (LoggerBinary.BaseStream.Position < cHeaderLength)
                    {
                        LoggerBinary.Write((byte)0x00);
                    }
                    // With the default 10 MB, MaxEntryCount is (10485760 - 128) / 1174 = 8931 by
                    // integer division; a partial record at the end of the file is not counted.
                    CurrentEntryCount = (int)((LogBinaryStream.Length - cHeaderLength) / cEntryLength);
                    MaxEntryCount = (MaxLength_Bytes - cHeaderLength) / cEntryLength;
                    if (CurrentEntryCount < MaxEntryCount)
                    {
                        LogBinaryStream.Seek(0, SeekOrigin.End);
                        return;
                    }
                    long TimeStamp, PositionStamp;
                    int EntryCount = 0;
                    long LastTimestampTicks = 0;
                    long LastTimestampPosition = 0;

                    // A second handle reads the records while the writer's handle keeps its
                    // position. The scan starts right after the header, where the padding loop
                    // left the writer, and remembers the offset of the largest tick value.
                    using (BinaryReader LogReader = new BinaryReader(File.Open(LogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)))
                    {
                        LogReader.BaseStream.Seek(LogBinaryStream.Position, SeekOrigin.Begin);
                        while (LogReader.BaseStream.Position < LogReader.BaseStream.Length)
                        {
                            EntryCount++;
                            TimeStamp = LogReader.ReadInt64();
                            PositionStamp = LogReader.BaseStream.Position - 8;

                            if (LastTimestampTicks < TimeStamp)
                            {
                                LastTimestampTicks = TimeStamp;
                                LastTimestampPosition = PositionStamp;
                            }
                            // Moves to the next record start, skipping the 1166 bytes that follow
                            // the timestamp.
                            LogReader.BaseStream.Seek(PositionStamp + cEntryLength, SeekOrigin.Begin);

                        }
                    }

                    // Start of the MaxEntryCount-entry block that ends with the newest entry.
                    // If it would begin inside the header the block wraps: one part comes
                    // from the slots after the header, the rest from the end of the file. The int
                    // casts limit this to files under 2 GB.
                    int PositionBackLog = (int)LastTimestampPosition + cEntryLength - (MaxEntryCount * cEntryLength);
                    // 8931 * 1174 = 10484994 bytes with the default size.
                    byte[] LogBlockData = new byte[MaxEntryCount * cEntryLength];

                    // Example with 8931 records kept and the newest in the tenth slot, at 10694:
                    // PositionBackLog is 10694 + 1174 - 10484994 = -10473126. The first read
                    // copies those 10 records (11740 bytes) to block offset 10473254. The second
                    // read copies the file's last 10473254 bytes, 8921 records, to the start of
                    // the block.
                    if (PositionBackLog < cHeaderLength)
                    {
                        LogBinaryStream.Seek(cHeaderLength, SeekOrigin.Begin);
                        LogBinaryStream.Read(LogBlockData, cHeaderLength - PositionBackLog, (int)(LastTimestampPosition) + cEntryLength - cHeaderLength);
                        LogBinaryStream.Seek(LogBinaryStream.Length + (PositionBackLog) - cHeaderLength, SeekOrigin.Begin);
                        LogBinaryStream.Read(LogBlockData, 0,
                                              (int)LogBinaryStream.Length - (int)LogBinaryStream.Position);
                        // The assembled block then overwrites everything from the header on,
                        // oldest record first.
                        LoggerBinary.Seek(cHeaderLength, SeekOrigin.Begin);
                        LoggerBinary.Write(LogBlockData, 0, LogBlockData.Length);
                    }
                    else
                    {
                        // Example: newest entry at 128 + 9000 * 1174 with 8931 entries kept starts
                        // the block at 128 + 70 * 1174.
                        LogBinaryStream.Seek(PositionBackLog, SeekOrigin.Begin);
                        LogBinaryStream.Read(LogBlockData, 0, LogBlockData.Length);
                        LoggerBinary.Seek(cHeaderLength, SeekOrigin.Begin);
                        LoggerBinary.Write(LogBlockData, 0, LogBlockData.Length);
                    }

                    // Cuts the file to the header plus the kept records, 128 + 10484994 = 10485122
                    // bytes by default, and leaves the writer at the end, after the newest record.
                    LogBinaryStream.SetLength(cHeaderLength + LogBlockData.Length);
                    LogBinaryStream.Seek(0, SeekOrigin.End);
                    LoggerBinary.Flush();
                    LogBinaryStream.Seek(0, SeekOrigin.End);
                }
            }
        }

        /// <summary>
        /// Returns false on success and true if an exception occurred. The length is set to zero
        /// before Close, so the next InitLogFileBinary reopens an emptied file.
        /// </summary>
        private bool ClearLog()
        {
            try
            {

                lock (lockWrite)
                {
                    if (LogBinaryStream != null)
                    {
                        LogBinaryStream.Seek(0, SeekOrigin.Begin);
                        LogBinaryStream.SetLength(0);
                    }
                    Close();
                }
                return false;
            }
            catch
            {
                return true;
            }

        }

        /// <summary>
        /// Adds an Allow rule for the built-in Users group with the listed rights to the log file's
        /// existing rules.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void SetFileAccessControl_Windows()
        {
            //### set access rights
            FileInfo fileInfo = new FileInfo(LogFilePath);
            var fileSecurity = fileInfo.GetAccessControl();
            FileSystemAccessRule accessControlEntry = new FileSystemAccessRule(
                                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                    FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                                    FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                                    FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                                    FileSystemRights.ReadPermissions,
                                    AccessControlType.Allow);

            fileSecurity.AddAccessRule(accessControlEntry);
            fileInfo.SetAccessControl(fileSecurity);
        }

        #region Log_operations

        /// <summary>
        /// Setup the stream and get the length and intialize the file to download
        /// </summary>
        /// <param name="downLoadState">State for the download machine 0 init, 1 get, 2 reset</param>
        /// <param name="output">Buffer to get the stream content output</param>
        /// <returns>Success of file download</returns>
        private bool DownLoadFile(uint downLoadState, ref byte[] output)
        {
            // An unknown state leaves error false, so it reports success without touching output.
            bool error = false;
            switch (downLoadState)
            {
                // State 0 accepts only an 8-byte buffer. Bytes 0-3 stay free for the status, and
                // bytes 4-7 receive the current file length cast to uint.
                case 0:
                    //Initialize the download from log via stream
                    if (output.Length == 8)
                    {
                        lock (lockWrite)
                        {
                            logDownloadLength = LogBinaryStream.Length;
                            logDownloadPosition = 0;
                        }
                        BitConverter.GetBytes((uint)logDownloadLength).CopyTo(output, 4);
                    }
                    else
                    {
                        error = true;
                    }
                    break;

                // State 1 reads the next output.Length - 4 bytes from logDownloadPosition into
                // output from index 4 and advances the position by that amount. It fails while
                // logDownloadLength is 0, which means no state 0 has run or the file was empty.
                case 1:
                    //Download the next block of the file
                    lock (lockWrite)
                    {
                        long prevPosition = 0;

                        if (logDownloadLength > 0)
                        {
                            try
                            {
                                // The writer's position is saved here and restored in the finally,
                                // so logging resumes at the same place after the read.
                                prevPosition = LogBinaryStream.Position;

                                LogBinaryStream.Seek(logDownloadPosition, SeekOrigin.Begin);
                                LogBinaryStream.Read(output, 4, output.Length - 4);

                                logDownloadPosition += output.Length - 4;
                            }
                            catch
                            {
                                error = true;
                            }
                            finally
                            {
                                LogBinaryStream.Seek(prevPosition, SeekOrigin.Begin);
                            }
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;

                // State 2 runs outside the lock and only clears the download bookkeeping.
                case 2:
                    //Reset the state
                    logDownloadLength = 0;
                    logDownloadPosition = 0;
                    break;
            }

            return error;
        }
        #endregion

        #endregion

        #region IDisposable Member
        #region Fields

        private Object lockWrite = new Object();
        private bool disposed = false;
        #endregion

        #region Methods

        public void Dispose()
        {
            // Dispose of the managed and unmanaged resources.
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose closes the file; the finalizer path just marks the instance as
        /// disposed, and repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    Close();
                }

                this.disposed = true;
            }
        }

        ~ErrorLogger()
        {
            Dispose(false);
        }
        #endregion
        #endregion
    }
    #endregion
}
