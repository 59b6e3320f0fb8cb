/*
 * Names the kinds of NoSQL database, with Unknown as the zero default.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
    public enum NoSQLDBType
    {
        Unknown = 0,
        DocumentDB = 1,
        Binary = 2,
        TimeSeriesDB = 3
    }
}
