namespace TF6420DBSrv.Core.Server;

// Codes of the server's own errors. They are turned into an HRESULT of the internal facility with
// ErrorConverter.InternalError_TO_HRESULT (E_Errors into the database facility); the numbers lie
// in the range the error texts of that facility cover and name no other error of the server
// (3: no connector interface, 25: no extension for the type).

public enum ErrorConstants : ushort
{
    C_INVALID_DATA_PARAMETER = 4,
    C_TIMEOUT_ERROR = 5,
    C_DBCONNECTOR_OBJECT_NULL = 6,
    C_READ_LENGTH_NOT_ACCEPT = 7,
    C_INVALID_EXECUTE_CALL = 8,
    C_INVALID_EXECUTE_CALL_PARM = 9,
    C_SEND_DATA_ERROR = 10,
    ERR_UNSUPPORTED_DB_TYPE = 25
}

public enum E_InternalTcDBSrvErrors : ushort
{
    InternalWrongArrayLengthOfData = 11,
    InternalDBConnectionIdNotKnown = 12,
    InternalDataPackageLengthIsToSmall = 13
}

public enum InternalError : ushort
{
    ADSWriteCode = 14,
    SchemaTableIDNotFound = 15,
    InvalidADSInfoReadWrite = 16,
    SymbolNotFoundByADS = 17,
    WriteStructError = 18
}

public enum TcDbSrvInternalErr : ushort
{
    COULD_NO_CONFIG_DB_DRV = 19
}

/// <summary>
/// Database facility: 255 is the "no match" code of ErrorConverter.
/// </summary>
public enum E_Errors : ushort
{
    UnknownError = 255
}

/// <summary>
/// Data type of a raw read value as the client sends it (Int16), numbered in the order the raw
/// read lists them.
/// </summary>
public enum DBDataTypes : short
{
    Default = 0,
    Byte = 1,
    SByte = 2,
    Int16 = 3,
    Int32 = 4,
    UInt16 = 5,
    UInt32 = 6,
    Bit = 7,
    UBit = 8,
    Double = 9,
    Single = 10,
    Int64 = 11,
    UInt64 = 12,
    BitN = 13
}
