/*
 * Exercises the error logging and error texts. ErrorLogger and TextFileLogger write a binary file:
 * a 128-byte header, then fixed 1174-byte entry slots whose message field starts 24 bytes into the
 * slot and is read here as 400 bytes. The tests download that file through DownloadLog in chunks
 * and check how a full log wraps when it is reopened. They also check the filtering by log mode
 * and level, and how HRESULT values turn into facility/code text and TcDBSrvException error types.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using TF6420DBSrv.Errors;
using TF6420DBSrv.Errors.Core;
using Xunit;

namespace TF6420DBSrv.Tests
{
    public class ErrorsTests
    {
        /// <summary>
        /// Returns an exception that has really been thrown, so it has a stack trace, unlike the
        /// unthrown one logged in TextFileLogger_WritesEntries.
        /// </summary>
        private static Exception Thrown(string message)
        {
            try { throw new InvalidOperationException(message); }
            catch (Exception ex) { return ex; }
        }

        [Fact]
        public void ErrorLog_LogsDownloadsInChunksAndClears()
        {
            string dir = TestPaths.NewTempDir();
            // DebugLog mode records informational entries as well as errors; each test logs into
            // its own temp directory.
            using var logger = new ErrorLogger("1.0") { LogMode = ErrorLogger.E_LogMode.DebugLog, LogPath = dir };
            logger.Open();
            logger.LogMessage(this, new ErrorLogger.TcDBSrvMsgArgs("first entry", "stack"));
            // The second entry is an error built from an HRESULT of the DB facility with code 61.
            logger.LogMessage(this, new ErrorLogger.TcDBSrvMsgArgs(ErrorLogger.E_LogType.Error, new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 61))));

            // Mode 0 starts a download: the reply holds a uint32 status, 0 here, and at byte 4 the
            // log length.
            byte[] init = logger.DownloadLog(0, 8);
            Assert.Equal(0u, BitConverter.ToUInt32(init, 0));
            uint length = BitConverter.ToUInt32(init, 4);
            // The header plus two slots: 128 + 2 × 1174 = 2476 bytes.
            Assert.Equal(128u + 2 * 1174u, length);

            var file = new List<byte>();
            while (file.Count < length)
            {
                // Mode 1 fetches the next chunk, and everything after its 4-byte status is
                // appended. If each reply carries 1000 data bytes, 2476 bytes take three rounds,
                // and the surplus is cut off by the Take below.
                byte[] chunk = logger.DownloadLog(1, 1004);
                Assert.Equal(0u, BitConverter.ToUInt32(chunk, 0));
                file.AddRange(chunk.Skip(4));
            }
            byte[] log = file.Take((int)length).ToArray();
            Assert.StartsWith("##HEADER#", Encoding.ASCII.GetString(log, 0, 9));
            // The first slot starts at byte 128, and its message field at 128 + 24.
            Assert.Contains("first entry", Encoding.UTF8.GetString(log, 128 + 24, 400));
            // The second slot stores the HRESULT as an int32 at slot offset 16, that is at byte
            // 128 + 1174 + 16 = 1318.
            Assert.Equal(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 61).Value, BitConverter.ToInt32(log, 128 + 1174 + 16));
            // The error entry's message is the facility/code text, with the facility as its
            // number.
            Assert.Contains("Facility 1892, code 61", Encoding.UTF8.GetString(log, 128 + 1174 + 24, 400));

            // Clear returns status 0 and cuts the file back to its bare header.
            Assert.Equal(0u, BitConverter.ToUInt32(logger.Clear(4), 0));
            Assert.Equal(128L, new FileInfo(logger.LogFilePath).Length);
        }

        [Fact]
        public void ErrorLog_ReopenedFullLogKeepsTheNewestEntries()
        {
            // 1 MB holds 893 entries; the log wraps, is reopened, and two more entries follow.
            string dir = TestPaths.NewTempDir();
            // The 1 MB cap gives (1 048 576 − 128) / 1174 = 893 slots. So 900 writes overwrite the
            // oldest seven, m0–m6, and after reopening a0 and a1 overwrite m7 and m8; m9–m899
            // survive.
            var logger = new ErrorLogger("1.0") { LogMode = ErrorLogger.E_LogMode.DebugLog, LogPath = dir, MaxLength_MB = 1 };
            logger.Open();
            for (int i = 0; i < 900; i++)
                logger.LogMessage(this, new ErrorLogger.TcDBSrvMsgArgs("m" + i + ";", ""));
            // Closing and reopening makes the logger read the existing file; it must resume after
            // the newest entry rather than at the first slot.
            logger.Close();
            logger.Open();
            logger.LogMessage(this, new ErrorLogger.TcDBSrvMsgArgs("a0;", ""));
            logger.LogMessage(this, new ErrorLogger.TcDBSrvMsgArgs("a1;", ""));
            logger.Dispose();

            byte[] log = File.ReadAllBytes(logger.LogFilePath);
            // The slot count comes from the file length; each message is read from its 400-byte
            // field.
            var messages = Enumerable.Range(0, (log.Length - 128) / 1174)
                .Select(k => Encoding.UTF8.GetString(log, 128 + k * 1174 + 24, 400)).ToList();
            // Range(9, 891) yields m9 through m899.
            foreach (string expected in Enumerable.Range(9, 891).Select(i => "m" + i + ";").Append("a0;").Append("a1;"))
                Assert.Contains(messages, m => m.Contains(expected));
        }

        [Fact]
        public void ErrorLog_ErrorModeSkipsInfo()
        {
            string dir = TestPaths.NewTempDir();
            // ErrorLog mode drops informational entries, so the file keeps only its header.
            using var logger = new ErrorLogger("1.0") { LogMode = ErrorLogger.E_LogMode.ErrorLog, LogPath = dir };
            logger.Open();
            logger.LogMessage(this, new ErrorLogger.TcDBSrvMsgArgs("info only", ""));
            Assert.Equal(128u, BitConverter.ToUInt32(logger.DownloadLog(0, 8), 4));
            // A start request with a 12-byte reply size gets status 1 instead of 0.
            Assert.Equal(1u, BitConverter.ToUInt32(logger.DownloadLog(0, 12), 0));
        }

        [Fact]
        public void ErrorMessage_FindsTextByFacilityAndCode()
        {
            // The true flag makes the value negative, as asserted below; facility and code read
            // back unchanged.
            var hr = new HRESULT(HRESULT.E_Facility.eTcDBSrv_ADSDev, true, 1808);
            Assert.Equal(HRESULT.E_Facility.eTcDBSrv_ADSDev, hr.Facility);
            Assert.Equal(1808, hr.Code);
            Assert.True(hr.Value < 0);
            // GetErrorMsg renders this HRESULT as facility number 1811 and code 1808.
            Assert.Equal("Facility 1811, code 1808", new ErrorMessage().GetErrorMsg(hr));
            // An unknown code such as 9999 yields an empty string.
            Assert.Equal(string.Empty, new ErrorMessage().GetErrorMsg(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, 9999)));
            // Built from the raw int, the exception recovers its facility as the NoSqlDBError type
            // and its code as BaseError.ErrCode.
            var ex = new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDbSrv_NoSqlDB, true, 3).Value);
            Assert.Equal(TcDBSrvException.E_ErrorType.NoSqlDBError, ex.ErrorType);
            Assert.Equal(3, ex.BaseError.ErrCode);
        }

        [Fact]
        public void TextFileLogger_WritesEntries()
        {
            string dir = TestPaths.NewTempDir();
            using (var logger = new TextFileLogger("test") { LogPath = dir, AppVersion = "1.0" })
            {
                // Prepares TcDBSrvErrorLog.log in LogPath before any entry is logged.
                logger.InitLogFileBinary();
                logger.Log(LogLevel.Error, new EventId(7, "cat"), "state", Thrown("broken"), (s, e) => s);
                // Debug lies below what this logger records, so "dropped" never reaches the file.
                logger.Log(LogLevel.Debug, new EventId(8, "cat"), "state", Thrown("dropped"), (s, e) => s);
                // an event id without a name, an exception never thrown (no stack trace), and a
                // message of fewer than 400 characters but more than 400 bytes
                logger.Log(LogLevel.Warning, new EventId(9), "state", new InvalidOperationException("unthrown"), (s, e) => s);
                // 'ä' is two bytes in UTF-8, so 300 characters make 600 bytes, more than the
                // 400-byte message field.
                logger.Log(LogLevel.Error, new EventId(10, "category"), "state", Thrown(new string('ä', 300)), (s, e) => s);
            }
            byte[] log = File.ReadAllBytes(Path.Combine(dir, "TcDBSrvErrorLog.log"));
            // every entry fills its 1174-byte slot; the message starts 24 bytes into it
            Assert.Equal(128 + 3 * 1174, log.Length);
            // The warning sits in the second slot, and its field holds exactly the message, padded
            // with NUL bytes.
            Assert.Equal("unthrown", Encoding.UTF8.GetString(log, 128 + 1174 + 24, 400).TrimEnd('\0'));
            // The level is stored as an int32 at offset 8 of the first slot.
            Assert.Equal((int)LogLevel.Error, BitConverter.ToInt32(log, 128 + 8));
            Assert.Contains("broken", Encoding.UTF8.GetString(log));
            Assert.DoesNotContain("dropped", Encoding.UTF8.GetString(log));

            // a log path that cannot be created drops the entries
            using (var blocked = new TextFileLogger("test") { LogPath = Path.Combine(dir, "TcDBSrvErrorLog.log", "sub") })
            {
                // The path runs through an existing file, so its directory cannot be made; neither
                // init nor logging may throw.
                blocked.InitLogFileBinary();
                blocked.Log(LogLevel.Error, new EventId(7, "cat"), "state", Thrown("lost"), (s, e) => s);
            }
        }

        [Fact]
        public void TextFileLogger_OverwritesTheFirstEntryOfAFullLogWhoseNewestEntryIsTheLast()
        {
            string dir = TestPaths.NewTempDir();
            string file = Path.Combine(dir, "TcDBSrvErrorLog.log");
            // a full 10 MB log whose entries are numbered by their ticks, the newest in the last slot
            const int entries = (10 * 1024 * 1024 - 128) / 1174;
            byte[] full = new byte[128 + entries * 1174];
            for (int i = 0; i < entries; i++)
                BitConverter.GetBytes((long)i + 1).CopyTo(full, 128 + i * 1174);
            File.WriteAllBytes(file, full);

            using (var logger = new TextFileLogger("test") { LogPath = dir, AppVersion = "1.0" })
            {
                logger.InitLogFileBinary();
                // Because the newest entry is in the last slot, the next write wraps to the first
                // slot instead of growing the file.
                logger.Log(LogLevel.Error, new EventId(7, "cat"), "state", Thrown("wrapped"), (s, e) => s);
            }
            byte[] log = File.ReadAllBytes(file);
            Assert.Equal(full.Length, log.Length);
            Assert.Equal("wrapped", Encoding.UTF8.GetString(log, 128 + 24, 400).TrimEnd('\0'));
        }
    }
}
