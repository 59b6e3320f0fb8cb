/*
 * Two plain settings classes with public get and set properties, defaults or checks; any value
 * never set stays null for strings, zero for numbers and false for the flag.
 */
namespace TF6420DBSrv.Configuration
{
    public class AppSettings
    {
        public string DbExtensionPath { get; set; }
        public string DbExtensionPathTcOs { get; set; }
        public string JsonWriterSettings { get; set; }
    }

    public class GlobalConfiguration
    {
        public int MaxByteArrayLength { get; set; }
        public int MaxStringLength { get; set; }
        public bool DBNullAllowed { get; set; }
        public int DBCommandTimeout { get; set; }
        public int DBConnectionTimeout { get; set; }
    }
}
