namespace TF6420DBSrv.Data
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using TF6420DBSrv.DBTypeDefinition;

  /// <summary>
  /// Parameter list of a PLC DB command (FB_PLCDBCmd) as sent by the controller: the database,
  /// the handle of the stored value buffer and one entry per command parameter.
  /// </summary>
  public class PLCDBCmdParameterValues
  {
    /// <summary>
    /// Parameter types as sent by the controller (Int16); same numbering as
    /// PLCDBCmdParameterItem.PLCDBCmdParameterType.
    /// </summary>
    public enum E_PLCDBCmdParameterType
    {
      NULL = 0,
      Boolean = 1,
      Byte = 2,
      Int16 = 3,
      Int32 = 4,
      Int64 = 5,
      UInt16 = 6,
      UInt32 = 7,
      UInt64 = 8,
      DateTime = 9,
      Float32 = 10,
      Double64 = 11,
      String = 12,
      ByteArray = 13,
      Struct = 14,
      XMLTAGName = 15,
      WString = 16,
      Money = 17,
      SByte = 18,
    }

    public class PLCDBCmdParameter
    {
      public string ParameterName;
      public uint ParameterSize;
      public E_PLCDBCmdParameterType ParameterType;
      public object ParameterValue;

      public PLCDBCmdParameter(string name, uint size, E_PLCDBCmdParameterType type)
      {
        ParameterName = name;
        ParameterSize = size;
        ParameterType = type;
        ParameterValue = null;
      }

      /// <summary>
      /// .NET type name of a parameter type, as PLCDBCmdParameterItem.ParseCmdParameterType.
      /// </summary>
      public static string ParseCmdParameterType(E_PLCDBCmdParameterType type)
      {
        return PLCDBCmdParameterItem.ParseCmdParameterType((PLCDBCmdParameterItem.PLCDBCmdParameterType)type);
      }
    }

    public PLCDBCmdParameterValues(uint dbId, uint valueHandle)
    {
      DBID = dbId;
      ValueHandle = valueHandle;
      XMLTAGName = string.Empty;
      ParameterList = new List<PLCDBCmdParameter>();
    }

    public uint DBID { get; private set; }

    public uint ValueHandle { get; private set; }

    public string XMLTAGName { get; set; }

    public List<PLCDBCmdParameter> ParameterList { get; private set; }

    /// <summary>
    /// Orders the parameters by the position of their placeholder {Name} in the expression;
    /// parameters without a placeholder keep their order at the end.
    /// </summary>
    public void SortParameterList(string sExpression)
    {
      ParameterList = ParameterList.OrderBy(p =>
      {
        int index = sExpression.IndexOf("{" + p.ParameterName + "}", StringComparison.Ordinal);
        return index < 0 ? int.MaxValue : index;
      }).ToList();
    }
  }
}
