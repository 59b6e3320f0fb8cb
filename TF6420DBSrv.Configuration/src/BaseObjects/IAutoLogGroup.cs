/*
 * Contract for an automatic logging group that refers by uint ID to a database, a table, a
 * failover table, an ADS device and a symbol list. Write, start and log modes set how it runs.
 */
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    public interface IAutoLogGroup : I_DBSrvObject, INotifyPropertyChanged
    {
        string Name { get; set; }
        E_WriteDirection WriteDirection { get; set; }
        E_WriteMode WriteMode { get; set; }
        E_StartMode StartMode { get; set; }
        E_LogMode LogMode { get; set; }
        uint RingBuffParameter { get; set; }
        uint CycleTime { get; set; }
        RingBuffParaUnit RingBuffParameterUnit { get; set; }
        uint DBID { get; set; }
        uint DBTableID { get; set; }
        uint FailOverDBTableID { get; set; }
        uint ADSDevID { get; set; }
        uint SymbolListID { get; set; }
        bool Temporary { get; set; }
        bool Disabled { get; set; }
        void Copy(IAutoLogGroup group);
    }

    /// <summary>
    /// Units for RingBuffParameter: four time units and a row count. Seconds is 0 and so is the
    /// default.
    /// </summary>
    public enum RingBuffParaUnit
    {
        Seconds = 0,
        Minutes = 1,
        Hours = 2,
        Days = 3,
        Rows = 4
    }
}
