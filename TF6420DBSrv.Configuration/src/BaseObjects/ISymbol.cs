/*
 * Contract for a symbol addressed over ADS by index group and offset, with a data type name and a
 * size in bits.
 */
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    public interface ISymbol : I_DBSrvObject, INotifyPropertyChanged
    {
        string Name { get; set; }
        string AllocationName { get; set; }
        string DataType { get; set; }
        uint IndexGroup { get; set; }
        uint IndexOffset { get; set; }
        uint BitSize { get; set; }
        void Copy(ISymbol sym);
    }
}
