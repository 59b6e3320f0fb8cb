using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ASCII
{
    /// <summary>
    /// Command builder registered by DBType_ASCII. An ASCII file takes no SQL, so the builder
    /// only gives the server the common SQL command templates of its base class.
    /// </summary>
    public class SQLCommandBuilder_ASCII : SQLCommandBuilder
    {
    }
}
