/*
 * Names the time-series query kinds; no member is zero, so a default value matches neither.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
    public enum TimeSeriesDbQueryType
    {
        Insert = 1,
        Select = 2
    }
}
