namespace TF6420DBSrv.DatabaseTypes.Core
{
}
