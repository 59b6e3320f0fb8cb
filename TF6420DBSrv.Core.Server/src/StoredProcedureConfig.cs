using static TF6420DBSrv.DBFunctions;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// A stored procedure a client registered with SQLSPNEWCONFIG: its name, the handle of the open
/// connection it runs on (the UInt32 after the name) and its parameters.
/// </summary>
public class StoredProcedureConfig
{
    public StoredProcedureConfig(string procedureName, uint dbConnHandle, List<ST_StoredProcedureParameter> parameterList)
    {
        ProcedureName = procedureName;
        DBConnHandle = dbConnHandle;
        SPParameterList = parameterList;
    }

    public string ProcedureName { get; }

    public uint DBConnHandle { get; }

    public List<ST_StoredProcedureParameter> SPParameterList { get; }
}
