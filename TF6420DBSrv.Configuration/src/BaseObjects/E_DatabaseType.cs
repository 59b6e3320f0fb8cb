/*
 * Enumerations that classify database kinds, connection details, write and table modes, global
 * settings, start modes and log modes. Every member has an explicit number except those of
 * E_WriteDirection.
 */
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// Conversion of these values through TypeDescriptor goes through DatabaseTypeConverter rather
    /// than the default enum converter.
    /// </summary>
    [TypeConverter(typeof(DatabaseTypeConverter))]
    public enum E_DatabaseType
    {
        /// <summary>
        /// None is -1, so default(E_DatabaseType) and any unset field hold 0, which is
        /// MS_Compact_Server, not None.
        /// </summary>
        None = -1,
        MS_Compact_Server = 0,
        MS_Access = 1,
        MS_Server = 2,
        ASCII = 3,
        ODBC_MySQL = 4,
        ODBC_PostgreSQL = 5,
        ODBC_Oracle = 6,
        ODBC_DB2 = 7,
        ODBC_InterBase = 8,
        ODBC_Firebird = 9,
        XML = 10,
        OCI_Oracle = 11,
        NET_MySQL = 12,
        AzureSQL = 13,
        MS_Excel = 14,
        AS400ISeries = 15,
        Database_OleDB = 16,
        Database_Odbc = 17,
        SQLite = 18,
        ODP_Oracle = 19,
        TcCHD = 20,
        MongoDb = 21,
        NpgSql_Postgres = 22,
        InfluxDb = 23,
        InfluxDb2 = 24
    }

    public enum E_OdbcSubType
    {
        Unknown = 0,
        MySQL = 1,
        Oracle = 2,
        Postgre = 3,
        DB2 = 4,
        Firebird = 5,
    }

    public enum E_NoSQLDBType
    {
        Unknown = 0,
        DocumentDB = 1,
        Binary = 2,
        TimeSeriesDB = 3,
    }

    public enum E_ValueType
    {
        NONE = 0,
        Alphanumeric = 1,
        ByteStream = 2
    }

    public enum E_DriverType
    {
        Unknown = 0,
        OleDB = 1,
        SqlClient = 2
    }

    public enum E_WriteDirection
    {
        /// <summary>
        /// These members have no explicit values, so DeviceAsSource is 0 and DeviceAsTarget is 1.
        /// Reordering them swaps their numbers.
        /// </summary>
        DeviceAsSource,
        DeviceAsTarget
    }

    public enum E_WriteMode
    {
        UPDATE = 0,
        APPEND = 1,
        RINGBUFFER_TIME = 2,
        RINGBUFFER_COUNT = 3
    }

    public enum E_TableMode
    {
        STANDARD = 0,
        CUSTOM = 1
    }

    public enum E_GlobalConfigItem
    {
        LogMode = 0,
        LogPath = 1,
        MaxLogFileSize = 2,
        Impersonate = 3,
        DBNULLAllowed = 4,
        DBConnectionTimeout = 5,
        DBCommandTimeout = 6,
        MaxByteArrayLength = 7,
        MaxStringLength = 8,
        PwdInfos = 9,
        WSTRINGSupportActive = 10,
        AdsStringEncoding = 11
    }

    public enum E_StartMode
    {
        Manual = 0,
        AutoStart = 1,
        Invalid = 2
    }

    public enum E_LogMode
    {
        /// <summary>
        /// Values start at 3, so default(E_LogMode), which is 0, matches no named member.
        /// </summary>
        cyclic = 3,
        onChange = 4,
    }
}
