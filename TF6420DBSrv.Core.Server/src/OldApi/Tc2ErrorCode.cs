/*
 * Encodes errors for the legacy interface as one 32-bit value. The database-kind overload picks an
 * error source and sends it, with detail 1, through the (type, code) overload, which ORs that
 * source's flag bit onto the detail code. The sixteen flag bits run from 0x00010000 to 0x80000000
 * and fill the upper half exactly, so the word has no free bit left.
 */
using TF6420DBSrv.Configuration.BaseObjects;

namespace TF6420DBSrv.Core.Server.OldApi
{
    /// <summary>
    /// Builds legacy 32-bit error codes: the high bits select the error source, the low 16 bits
    /// carry the detail code.
    /// </summary>
    static class Tc2ErrorCode
    {
        /// <summary>
        /// Member order is not bit order: InternalError is the second member but has bit
        /// 0x02000000. A flag therefore cannot be derived by shifting the ordinal, and a new member
        /// needs its own case.
        /// </summary>
        public enum ErrorTypes
        {
            E_ErrorTypes_ADSError,                      //Error from AdsApi
            E_ErrorTypes_InternalError,                 //Internal Error
            E_ErrorTypes_SQLCeError,
            E_ErrorTypes_MSSQLError,
            E_ErrorTypes_MSAccessError,
            E_ErrorTypes_MySQLError,
            E_ErrorTypes_OracleError,
            E_ErrorTypes_DB2Error,
            E_ErrorTypes_PostgreSQLError,
            E_ErrorTypes_FireBirdError,
            E_ErrorTypes_XMLError,
            E_ErrorTypes_ASCII,
            E_ErrorTypes_AzureSQL,
            E_ErrorTypes_MSExcel,
            E_ErrorTypes_OleDBError,
            E_ErrorTypes_OdbcError,
        };

        /// <summary>
        /// Each source owns one flag bit, ORed with the 16-bit code; for example MSSQL with code 5
        /// gives 0x00040005.
        /// </summary>
        public static uint ErrorCodeGenerator(ErrorTypes type, ushort nErrorCode)
        {
            // An unlisted type yields 0 with the detail code dropped.
            var retVal = (uint)0;
            // nErrorCode is a ushort, so the OR never reaches the flag bits, and detail 0 leaves
            // just the flag. For example, ADS with 0 gives 0x00010000.
            switch (type)
            {
                case ErrorTypes.E_ErrorTypes_ADSError:
                    // ADS detail 0xFFFF, the largest possible, gives 0x0001FFFF, still inside this
                    // source's range.
                    retVal = (uint)(0x00010000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_SQLCeError:
                    retVal = (uint)(0x00020000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_MSSQLError:
                    retVal = (uint)(0x00040000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_MSAccessError:
                    retVal = (uint)(0x00080000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_MySQLError:
                    retVal = (uint)(0x00100000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_OracleError:
                    retVal = (uint)(0x00200000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_DB2Error:
                    retVal = (uint)(0x00400000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_PostgreSQLError:
                    retVal = (uint)(0x00800000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_FireBirdError:
                    retVal = (uint)(0x01000000 | nErrorCode);
                    break;
                // InternalError's bit lies between Firebird and XML, so its codes read 0x02000000
                // plus detail.
                case ErrorTypes.E_ErrorTypes_InternalError:
                    retVal = (uint)(0x02000000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_XMLError:
                    retVal = (uint)(0x04000000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_ASCII:
                    retVal = (uint)(0x08000000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_AzureSQL:
                    retVal = (uint)(0x10000000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_MSExcel:
                    retVal = (uint)(0x20000000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_OleDBError:
                    retVal = (uint)(0x40000000 | nErrorCode);
                    break;
                case ErrorTypes.E_ErrorTypes_OdbcError:
                    // 0x80000000 is already a uint literal because it exceeds int. The result sets
                    // the top bit, so reading it as a signed int gives a negative number.
                    retVal = (uint)(0x80000000 | nErrorCode);
                    break;
            }

            // Reached with 0 only when the value matches no case, such as an integer cast to
            // ErrorTypes.
            return retVal;
        }

        /// <summary>
        /// Maps a database kind to its source code with detail 1; unknown kinds yield 0.
        /// </summary>
        public static uint ErrorCodeGenerator(E_DatabaseType type)
        {
            // Several database kinds share one source, so the code identifies the engine family
            // rather than the driver. For example, MS_Server gives 0x00040001.
            switch (type)
            {
                case E_DatabaseType.MS_Compact_Server:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_SQLCeError, 1);
                case E_DatabaseType.MS_Server:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_MSSQLError, 1);
                case E_DatabaseType.MS_Access:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_MSAccessError, 1);
                case E_DatabaseType.NET_MySQL:
                // MySQL over ODBC shares the MySQL code, so callers cannot tell the two apart by
                // error code.
                case E_DatabaseType.ODBC_MySQL:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_MySQLError, 1);
                case E_DatabaseType.OCI_Oracle:
                case E_DatabaseType.ODP_Oracle:
                    // Both Oracle kinds give 0x00200001.
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_OracleError, 1);
                case E_DatabaseType.AS400ISeries:
                case E_DatabaseType.ODBC_DB2:
                    // AS400ISeries and ODBC_DB2 both give 0x00400001.
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_DB2Error, 1);
                case E_DatabaseType.NpgSql_Postgres:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_PostgreSQLError, 1);
                case E_DatabaseType.SQLite:
                // SQLite reports the Firebird code.
                case E_DatabaseType.ODBC_Firebird:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_FireBirdError, 1);
                case E_DatabaseType.XML:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_XMLError, 1);
                case E_DatabaseType.ASCII:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_ASCII, 1);
                case E_DatabaseType.AzureSQL:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_AzureSQL, 1);
                case E_DatabaseType.MS_Excel:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_MSExcel, 1);
                case E_DatabaseType.Database_OleDB:
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_OleDBError, 1);
                case E_DatabaseType.Database_Odbc:
                    // Only the generic ODBC kind uses the top bit, giving 0x80000001. The
                    // engine-specific ODBC kinds above use their engine's bit instead.
                    return ErrorCodeGenerator(ErrorTypes.E_ErrorTypes_OdbcError, 1);
                default:
                    // 0 carries no source bit, the same value the other overload returns for an
                    // unlisted type.
                    return 0;
            }
        }
    }
}
