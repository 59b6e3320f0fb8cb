/*
 * Names the kinds of JSON command as numbered values, with Unknown as zero.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
    public enum JsonCommandType
    {
        Unknown = 0,
        Find = 1,
        Insert = 2,
        Delete = 3,
        Drop = 4,
        Update = 5
    }
}
