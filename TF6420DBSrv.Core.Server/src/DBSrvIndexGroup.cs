using TF6420DBSrv.ADSCommunication;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// Index groups of the ADS services of the server. The numbers are what a controller sends; they
/// are taken from ADSSrvConstants, whose names describe the same functions.
/// </summary>
public static class DBSrvIndexGroup
{
    public const uint SYMTAB = ADSSrvConstants.ADSREAD_RESETSTATISTIC;

    public const uint ConfigAdd = ADSSrvConstants.ADSRDWRT_CONFIGADD;
    public const uint ConfigDelete = ADSSrvConstants.ADSRDWRT_CONFIGDELETE;
    public const uint ConfigRead = ADSSrvConstants.ADSRDWRT_CONFIGREAD;
    public const uint ConfigSymbolRead = ADSSrvConstants.ADSRDWRT_CONFIGREADSYMLIST;
    public const uint ConfigLoad = ADSSrvConstants.ADSRDWRT_CONFIGACTIVATE;
    public const uint ConfigDownload = ADSSrvConstants.ADSRDWRT_CONFIGDOWNLOAD;
    public const uint ConfigDBRead = ADSSrvConstants.ADSRDWRT_CONFIGREADBYEDITOR;
    public const uint ConfigParaAdd = ADSSrvConstants.ADSRDWRT_CONFIGADDPARA;

    /// <summary>
    /// +1 configurator assemblies, +2 ODBC drivers, +3 OLE DB providers.
    /// </summary>
    public const uint DBTypeSupportInfos = ADSSrvConstants.ADSRDWRT_READEXECUTASSEMBLY;

    public const uint DBConOpen = ADSSrvConstants.ADSRDWRT_SQLDBCONOPEN;
    public const uint DBConClose = ADSSrvConstants.ADSRDWRT_SQLDBCONCLOSE;
    public const uint SQLCMDSIMPLEONLY = ADSSrvConstants.ADSRDWRT_SQLDBCMD;
    public const uint SQLCMDPARAONLY = ADSSrvConstants.ADSRDWRT_SQLDBCMDNODATARETURN;
    public const uint SQLSTOREDPROC = ADSSrvConstants.ADSRDWRT_SQLDBSP;
    public const uint SQLEXEC = ADSSrvConstants.ADSRDWRT_SQLDBSPPARA;
    public const uint SQLGETSTOREDPROCVAL = ADSSrvConstants.ADSRDWRT_SQLDBSPRETURNVALUES;
    public const uint SQLSTOREDPROCONLY = ADSSrvConstants.ADSRDWRT_SQLDBSP_CONFIGURATOR;
    public const uint SQLSTOREDPROCVOID = ADSSrvConstants.ADSRDWRT_SQLDBSPNODATARETURN;
    public const uint ClearData = ADSSrvConstants.ADSRDWRT_SQLDBCLEARDATA;
    public const uint SQLDBVERIFYSTRC = ADSSrvConstants.ADSRDWRT_SQLDBVERIFYSTRCT;
    public const uint DBINFO = ADSSrvConstants.ADSRDWRT_SQLGETTABLESCHEMA;

    public const uint PLCDBWrite = ADSSrvConstants.ADSRDWRT_PLCDBWRITE;
    public const uint PLCDBRead = ADSSrvConstants.ADSRDWRT_PLCDBREAD;
    /// <summary>
    /// Its handler creates one database from a description, the job of 0x10002302.
    /// </summary>
    public const uint PLCDBSchemaCreate = ADSSrvConstants.ADSRDWRT_PLCDBCREATEDATABASE;
    public const uint PLCDBTableCreate = ADSSrvConstants.ADSRDWRT_PLCDBCREATETABLE;
    public const uint PLCAutolog = ADSSrvConstants.ADSRDWRT_PLCDBAUTOLOG;
    public const uint PLCAutologStatus = ADSSrvConstants.ADSRDWRT_PLCDBAUTOLOGSTATUS;
    public const uint PLCDBCommandPara = ADSSrvConstants.ADSRDWRT_PLCDBCOMMAND;
    public const uint PLCDBCommand = ADSSrvConstants.ADSRDWRT_PLCDBCMDEXECUTE;

    public const uint ErrorLogUpload = ADSSrvConstants.ADSRDWRT_ERRLOGDOWNLOAD;
    public const uint ErrorLogClear = ADSSrvConstants.ADSRDWRT_ERRLOGCLEAR;

    public const uint RECONNECT = ADSSrvConstants.ADSRDWRT_SELECTNotification;

    public const uint SQLCREATEJIT = ADSSrvConstants.ADSRDWRT_CREATESQLCMD;
}

public static class AdsPublicIndexGroup
{
    public const uint SQLSELECT = ADSSrvConstants.ADSRDWRT_SQLDBREADDATA;
}

public static class NoSQLIndexGroup
{
    public const uint CMD = ADSSrvConstants.ADSRDWRT_NOSQLCMD;
    public const uint CREATECOLLECTION = ADSSrvConstants.ADSRDWRT_NOSQLCREATECOLLECTION;
    public const uint INFO = ADSSrvConstants.ADSRDWRT_NOSQLGETCOLLECTIONSCHEMA;
    public const uint READ = ADSSrvConstants.ADSRDWRT_READDATAASSTRING;
    public const uint READSCALAR = ADSSrvConstants.ADSRDWRT_NOSQLDBREADDATA;
}

/// <summary>
/// Index offsets of DBINFO. No source gives their numbers; they count from 0 in this order.
/// </summary>
public static class SQLDBInfoIndexTable
{
    public const uint DBInfo_GetTableXYSchema = 0;
    public const uint DBInfo_GetStoredProcedureXYSchema = 1;
    public const uint DBInfo_GetTableNameSchema = 2;
    public const uint DBInfo_GetStoredProcedureNameSchema = 3;
}

/// <summary>
/// Index offsets of SQLEXEC: register or release a stored procedure definition.
/// </summary>
public static class StoredProceduresOperationIndexTable
{
    public const uint SQLSPNEWCONFIG = 0;
    public const uint SQLSPRELEASECONFIG = 1;
}

/// <summary>
/// Index offsets of PLCDBWrite and PLCDBRead.
/// </summary>
public static class PLCDBIndexOffset
{
    public const uint ADDITEM = 0;
    public const uint ADDALLBYVAR = 1;
    public const uint ADDALLBYSTRUCT = 2;
    public const uint ADDITEMS = 3;
}

/// <summary>
/// Index offsets of RECONNECT (SQL change notification).
/// </summary>
public static class FunctionCode
{
    public const uint SQLDEPENDENCYCONNECT = 0;
    public const uint SQLDEPENDENCYSTART = 1;
    public const uint SQLDEPENDENCYSTOP = 2;
}

/// <summary>
/// Index groups answered by OnReadAsync and the handle-only notifications. Groups below
/// CONIDX_FROM belong to the TC2 interface.
/// </summary>
public enum E_AdsServiceIndexGroups : uint
{
    CONIDX_FROM = 0x10000000,
    USERIDX_READ_TC2_DEVICE_VERSION = ADSSrvConstants.ADSREAD_VERSION,
    USERIDX_READ_DBEXTENDS = ADSSrvConstants.ADSREAD_DBTYPEEXTENSIONS,
    USERIDX_READ_CONNECTION_SCRIPT = ADSSrvConstants.ADSREAD_CONNSTRINGSCRIPT,
    USERIDX_READ_CONFIGFILE = ADSSrvConstants.ADSREAD_GLOBALCONFIG,
    USERIDX_READ_DEVICE_INFO = ADSSrvConstants.ADSREAD_DBTYPESUPPORTINFO,
    /// <summary>
    /// The three groups below have no number in ADSSrvConstants; they lie outside every group
    /// listed there.
    /// </summary>
    USER_OFFSET = 0x10010000,
    CONIDX_TE7000_READER_EXE = 0x10020000,
    USERIDX_PRINTER_SCRIPT = 0x10030000
}

/// <summary>
/// Notification index groups served by timers: the statistics on the statistics group, the
/// connection count on the connection-open group (index offset = DBID) and the autolog errors on
/// the autolog status group.
/// </summary>
public enum ReservedIndexGroups : uint
{
    TcDbSrvStatisticNotificationTimer = ADSSrvConstants.ADSREAD_RESETSTATISTIC,
    TcDbSrvConnectionNotificationTimer = ADSSrvConstants.ADSRDWRT_SQLDBCONOPEN,
    TcDbSrvAutologErrorNotificationTimer = ADSSrvConstants.ADSRDWRT_PLCDBAUTOLOGSTATUS
}

/// <summary>
/// TC2 read/write index groups (DBADS_IGR_*).
/// </summary>
public enum E_Tc2Api_ADSReadWrite : uint
{
    ADSIOID_RELOAD_XMLCONFIGURATION = ADSSrvConstants.DBADS_IGR_RELOADXML,
    ADSIOID_WRITE_XMLCONFIGURATION = ADSSrvConstants.DBADS_IGR_WRITEXML,
    ADSIOID_READ_XMLCONFIGURATION = ADSSrvConstants.DBADS_IGR_READXML,
    ADSIOID_STORED_PROCEDURE = ADSSrvConstants.DBADS_IGR_DBSTOREDPROCEDURES,
    ADSIOID_STORED_PROCEDURE_RECORDRETURN = ADSSrvConstants.DBADS_IGR_DBSTOREDPROCEDURES_RETURNRECORD,
    ADSIOID_STORED_PROCEDURE_MULTIRECORDRETURN = ADSSrvConstants.DBADS_IGR_DBSTOREDPROCEDURES_RETURNRECORDARRAY,
    ADSIOID_AUTOLOG_START = ADSSrvConstants.DBADS_IGR_START,
    ADSIOID_AUTOLOG_STOP = ADSSrvConstants.DBADS_IGR_STOP,
    ADSIOID_ADD_DATABASE = ADSSrvConstants.DBADS_IGR_DBCONNADD,
    ADSIOID_ADD_ADSDEV = ADSSrvConstants.DBADS_IGR_ADSDEVCONNADD,
    ADSIOID_ADD_ODBCDB = ADSSrvConstants.DBADS_IGR_ODBC_DBCONNADD,
    ADSIOID_WRITE_DB = ADSSrvConstants.DBADS_IGR_DBWRITE,
    ADSIOID_READ_DB = ADSSrvConstants.DBADS_IGR_DBREAD,
    ADSIOID_CREATE_TABLE = ADSSrvConstants.DBADS_IGR_DBTABLECREATE,
    ADSIOID_CREATE_DB = ADSSrvConstants.DBADS_IGR_DBCREATE,
    ADSIOID_READ_DB_RECORDSELECT = ADSSrvConstants.DBADS_IGR_DBRECORDSELECT,
    ADSIOID_INSERTVALUES = ADSSrvConstants.DBADS_IGR_DBRECORDINSERT,
    ADSIOID_DELETEVALUES = ADSSrvConstants.DBADS_IGR_DBRECORDDELETE,
    ADSIOID_GET_TABLE_SCHEMA = ADSSrvConstants.DBADS_IGR_DBGETTABLESCHEMA
}

/// <summary>
/// TC2 read index groups (DBADS_IGR_*).
/// </summary>
public enum E_Tc2Api_ADSRead : uint
{
    ADSIOID_READ_AUTOLOG_STATUS = ADSSrvConstants.DBADS_IGR_GETSTATE,
    ADSIOID_DB_OPEN_NEW_CONNECTION = ADSSrvConstants.DBADS_IGR_DBCONNOPEN,
    ADSIOID_DB_CLOSE_CONNECTION = ADSSrvConstants.DBADS_IGR_DBCONNCLOSE,
    ADSIOID_ADSDEV_OPEN_NEW_CONNECTION = ADSSrvConstants.DBADS_IGR_ADSDEVCONNOPEN,
    ADSIOID_ADSDEV_CLOSE_CONNECTION = ADSSrvConstants.DBADS_IGR_ADSDEVCONNCLOSE,
    ADSIOID_STORED_PROCEDURE_RETURN = ADSSrvConstants.DBADS_IGR_DBSTOREDPROCEDURES,
    ADSIOID_UPLOAD_DB_XML_CONFIGURATION = ADSSrvConstants.DBADS_IGR_GETDBXMLCONFIG,
    ADSIOID_UPLOAD_DB_XML_BREADTH_CONFIGURATION = ADSSrvConstants.DBADS_IGR_GETDBXMLCONFIG_NEW,
    ADSIOID_UPLOAD_ADSDEV_XML_CONFIGURATION = ADSSrvConstants.DBADS_IGR_GETADSDEVXMLCONFIG
}

/// <summary>
/// TC2 write index groups. The byte alignment has no DBADS_IGR number; it takes the free
/// 0x30002 next to the connection-add groups.
/// </summary>
public enum E_Tc2Api_ADSWrite : uint
{
    ADSIOID_WRITE_AUTOLOG_START = ADSSrvConstants.DBADS_IGR_START,
    ADSIOID_WRITE_BYTE_ALIGNMENT = 0x30002
}

/// <summary>
/// DBINFO index offset whose reply carries the status header.
/// </summary>
public enum E_ResultedWithStatus : uint
{
    Sync_FullTableSchema = SQLDBInfoIndexTable.DBInfo_GetStoredProcedureXYSchema
}

/// <summary>
/// Write length of a SQLSELECT request: handle, index, count (4 bytes each), byte alignment and
/// release flag (1 byte each).
/// </summary>
public enum E_RequestDataLength : uint
{
    ReadDataLength = 14
}

/// <summary>
/// Index offset of ClearData: the stored result or its validation info.
/// </summary>
public enum E_RequestGroup : uint
{
    DataProvisioning = 0,
    DataValidation = 1
}
