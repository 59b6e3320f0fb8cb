namespace TF6420DBSrv.Core.Server.Autolog;

/// <summary>
/// Special exception implementation for a fail over condition which prevents further execution.
/// </summary>
public class FailOverException(string msg) : Exception(msg)
{
}
