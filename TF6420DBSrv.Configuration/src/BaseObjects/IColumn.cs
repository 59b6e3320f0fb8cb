/*
 * Contract for a table column with a name, a mode, a type and the ID of its mapped symbol.
 */
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    public interface IColumn : INotifyPropertyChanged
    {
        string Name { get; set; }
        E_ColumnMode Mode { get; set; }
        E_ColumnType Type { get; set; }
        uint MappedSymbolID { get; set; }
        void Copy(IColumn col);
    }
}
