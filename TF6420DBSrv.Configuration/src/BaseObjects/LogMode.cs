/*
 * Three logging levels. None is 0 and so is the default value.
 */
namespace TF6420DBSrv.Configuration.BaseObjects
{
    public enum LogMode
    {
        None = 0,
        Information = 1,
        Debug = 2
    }
}
