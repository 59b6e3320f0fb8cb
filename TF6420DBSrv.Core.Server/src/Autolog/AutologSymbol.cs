/*
 * Holds one symbol's address metadata together with a current and a previous raw value buffer and
 * the last ADS error code, and raises PropertyChanged when those three are set. Both buffers are
 * allocated lazily as Size zeroed bytes the first time they are read while empty. Instances are
 * created from a Symbol through the explicit conversion, which copies only metadata, as Copy does
 * in the other direction.
 */
using System.ComponentModel;
using TF6420DBSrv.Configuration.BaseObjects;

namespace TF6420DBSrv.Core.Server.Autolog;

public class AutologSymbol : ISymbol, I_DBSrvObject, INotifyPropertyChanged
{
    private Memory<byte> _Value_OLD;
    private Memory<byte> _Value;
    private uint _ADSErrorCode;

    public  Memory<byte> Value_OLD
    {
        get
        {
            // If the buffer is empty, a new Size-byte array is allocated. Size is at least 1, so
            // this getter never returns an empty buffer. Assigning empty memory makes the next
            // read allocate again.
            if (_Value_OLD.IsEmpty)
            {
                _Value_OLD = new byte[Size];
                return _Value_OLD;
            }

            return _Value_OLD;
        }
      set
        {
            _Value_OLD  = value;
            NotifyPropertyChanged("_Value_OLD");
        }
    }

    public Memory<byte> Value
    {
        get
        {
            // Same lazy allocation as Value_OLD. The allocation here raises no PropertyChanged.
            if (_Value.IsEmpty)
            {
                _Value = new byte[Size];
                return _Value;
            }
            return _Value;
        }
        set
        {
            _Value = value;
            NotifyPropertyChanged("Value");
        }
    }

    public uint ADSErrorCode
    {
      get
        {
            return _ADSErrorCode;
        }
        set { _ADSErrorCode = value; 
            NotifyPropertyChanged("ADSErrorCode");
        }
    }

    public uint Size { 
      get { 
            // Whole bytes, with a minimum of one: BitSize 1 gives 0, which becomes 1; 16 gives 2;
            // 12 truncates to 1.
            return (BitSize / 8) >= 1 ?(BitSize / 8):1;
        } }

    public string? Name { get; set; }
    public string? AllocationName { get; set; }
    public string? DataType { get; set; }
    public uint IndexGroup { get; set; }
    public uint IndexOffset { get; set; }
    public uint BitSize { get; set; }

    /// <summary>
    /// Copies the identity and address fields only; Value, Value_OLD and ADSErrorCode stay
    /// unchanged on the target.
    /// </summary>
    public void Copy(ISymbol sym)
    {
        sym.ID = ID;
        sym.AllocationName = AllocationName;
        sym.BitSize = BitSize;
        sym.DataType = DataType;
        sym.IndexGroup = IndexGroup;
        sym.IndexOffset = IndexOffset;
        sym.Name = Name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // This method is called by the Set accessor of each property.  
    private void NotifyPropertyChanged(String propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    }

    public static explicit operator AutologSymbol(Symbol sym)
    {
        return new AutologSymbol()
        {
            ID = sym.ID,
            AllocationName = sym.AllocationName,
            BitSize = sym.BitSize,
            DataType = sym.DataType,
            IndexGroup = sym.IndexGroup,
            IndexOffset = sym.IndexOffset,
            Name = sym.Name
        };
    }

    public uint ID { get; set; }
    public E_DBSrvObjType Type => E_DBSrvObjType.Symbol;
}
