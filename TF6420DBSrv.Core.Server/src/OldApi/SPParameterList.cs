/*
 * Describes one stored procedure call: procedure, server and database names, an optional target
 * net ID and port, and list items that are named parameters holding raw bytes or null.
 */
namespace TF6420DBSrv.Core.Server.OldApi;

sealed class SPParameterValueList(string procedure, string server, string database) : List<SPParameterValue>
{
    public string ProcedureName { get; set; } = procedure;
    public string ServerName { get; set; } = server;
    public string DatabaseName { get; set; } = database;
    public string? TargetNetID { get; set; }
    public int TargetPort { get; set; }
}


sealed class SPParameterValue(string name, byte[]? value)
{
    public string ParameterName { get; } = name;
    public byte[]? ParameterValue { get; } = value;
}
