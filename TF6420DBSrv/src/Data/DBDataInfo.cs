/*
 * Holds a table of results as a column schema plus rows of boxed cell values, and turns those rows
 * into ST_RecordInfo lists of fixed-size byte blocks for the ADS client. The constructors either
 * take a ready ST_SchemaValue list or build one from a DataSchema's items, and the data kind
 * defaults to Relational. GetRecordInfoList walks the rows from a start index and works out a byte
 * length for each column. That length comes from VerifyInfo, or from the schema's type name and
 * length capped by caller limits, and each cell is then handed to GetValueInfo. GetValueInfo
 * chooses the encoding from the cell's runtime type and uses the declared type name, normalized
 * through the alias table, to pick the target width in ConvertValue or ConvertDecimal.
 */
namespace TF6420DBSrv.Data
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;

  using System.Xml.Serialization;

  using TF6420DBSrv.Errors;
  using TwinCAT.PlcOpen;
  using static TF6420DBSrv.DBFunctions;
  using DBTypeDefinition;

  /// <summary>
  /// Schema and Data are set only by the constructors. VerifyInfo is optional, but when it is set
  /// it needs an entry for every column index that GetRecordInfoList reads, or the list indexer
  /// throws.
  /// </summary>
  public class DBDataInfo
  {
    /// <summary>
    /// Creates a relational data info object with the given schema and no data
    /// </summary>
    /// <param name="schema"></param>
    public DBDataInfo(List<ST_SchemaValue> schema)
    {
      Schema = schema;
      // Data starts as an empty list, so the record conversions return an empty list instead of
      // failing.
      Data = new List<object[]>();
      DataInfoType = E_DataInfoType.Relational;
    }

    public DBDataInfo(List<ST_SchemaValue> schema, E_DataInfoType dataInfoType)
    {
      Schema = schema;
      Data = new List<object[]>();
      DataInfoType = dataInfoType;
    }

    public DBDataInfo(List<ST_SchemaValue> schema, List<object[]> data)
    {
      Schema = schema;
      Data = data;
      DataInfoType = E_DataInfoType.Relational;
    }

    public DBDataInfo(List<ST_SchemaValue> schema, List<object[]> data, E_DataInfoType dataInfoType)
    {
      Schema = schema;
      Data = data;
      DataInfoType = dataInfoType;
    }

    public DBDataInfo(DataSchema schema)
    {
      Schema = new List<ST_SchemaValue>();
      // A null DataSchema yields an empty Schema rather than an exception. Each DataSchemaItem
      // becomes one ST_SchemaValue in enumeration order, so column j of every Data row pairs with
      // Schema[j].
      if (schema != null)
      {
        foreach (DataSchemaItem valueInfo in schema)
        {
          Schema.Add(new ST_SchemaValue(valueInfo));
        }
      }
      Data = new List<object[]>();
      DataInfoType = E_DataInfoType.Relational;
    }

    public DBDataInfo(DataSchema schema, E_DataInfoType dataInfoType)
    {
      Schema = new List<ST_SchemaValue>();
      if (schema != null)
      {
        foreach (DataSchemaItem valueInfo in schema)
        {
          Schema.Add(new ST_SchemaValue(valueInfo));
        }
      }
      Data = new List<object[]>();
      DataInfoType = dataInfoType;
    }

    public DBDataInfo(DataSchema schema, List<object[]> data)
    {
      Schema = new List<ST_SchemaValue>();
      if (schema != null)
      {
        foreach (DataSchemaItem valueInfo in schema)
        {
          Schema.Add(new ST_SchemaValue(valueInfo));
        }
      }
      Data = data;
      DataInfoType = E_DataInfoType.Relational;
    }

    public DBDataInfo(DataSchema schema, List<object[]> data, E_DataInfoType dataInfoType)
    {
      Schema = new List<ST_SchemaValue>();
      if (schema != null)
      {
        foreach (DataSchemaItem valueInfo in schema)
        {
          Schema.Add(new ST_SchemaValue(valueInfo));
        }
      }
      Data = data;
      DataInfoType = dataInfoType;
    }

    /// <summary>
    /// Scheme Informationen of Data
    /// </summary>
    public List<ST_SchemaValue> Schema { get; private set; }

    /// <summary>
    /// Additional Verification information about DataInfo
    /// </summary>
    public List<ST_VerifyDataInfo> VerifyInfo {  get; set; }

    /// <summary>
    /// Data informatoin 
    /// //ROW
    /// //Columns ((type) value)
    /// </summary>
    public List<object[]> Data { get; private set; }

    /// <summary>
    /// Type of stored Data
    /// </summary>
    public E_DataInfoType DataInfoType { get; private set; }

    /// <summary>
    /// Creates a list of ST_RecordInfo objects from the Data 
    /// </summary>
    /// <param name="startIndex"></param>
    /// <param name="recordCount"></param>
    /// <returns></returns>
    public List<ST_RecordInfo> GetRecordInfoList(uint startIndex, uint recordCount, int MaxStringLength, int MaxByteArrayLength, bool DBNullAllowed)
    {
      return GetRecordInfoList(Data, startIndex, recordCount, MaxStringLength, MaxByteArrayLength, DBNullAllowed);
    }

    /// <summary>
    /// Creates a list of ST_RecordInfo objects from the Data 
    /// </summary>
    /// <param name="data">data to convert</param>
    /// <param name="startIndex"></param>
    /// <param name="recordCount"></param>
    /// <returns></returns>
    public List<ST_RecordInfo> GetRecordInfoList(List<object[]> data, uint startIndex, uint recordCount, int MaxStringLength, int MaxByteArrayLength, bool DBNullAllowed)
    {
      // rowsLeft is negative when startIndex lies past the end, and it is clamped to zero so the
      // capacity is never negative. Example: 10 rows, startIndex 12 and recordCount 5 give
      // capacity 0, and the loop body never runs.
      int rowsLeft = data.Count - (int)startIndex;
      List<ST_RecordInfo> records = new List<ST_RecordInfo>((int)Math.Min(recordCount, Math.Max(rowsLeft, 0)));

      uint nCount = 0;
      // Fill every row into a Record Info struct
      for (int i = (int)startIndex; i < data.Count; i++)
      {
        // Stops after recordCount records. Example: 10 rows, startIndex 3 and recordCount 4 yield
        // rows 3 to 6; a recordCount of 0 leaves the list empty.
        if (nCount >= recordCount)
        {
          break;
        }
        // Value info of a record
        List<ST_ValueInfo> valueList = new List<ST_ValueInfo>(data[i].Length);
        // iterating over values of database entry
        for (int j = 0; j < data[i].Length; j++)
        {
          // The first null cell ends the row, so the later columns are dropped and the record
          // holds fewer values than the schema has columns.
          if (data[i][j] == null)
          {
            break;
          }

          // When verification data exists, it supplies the size, the decimal places and the type
          // name for each column, and the caller's caps are only passed on to GetValueInfo.
          if (VerifyInfo != null)
          {
            valueList.Add(GetValueInfo(data[i][j], VerifyInfo[j].Size, VerifyInfo[j].Decimalplaces, VerifyInfo[j].Type, MaxStringLength, MaxByteArrayLength, DBNullAllowed));
          }
          else
          {
            int len = 0;
            // Type names are matched case-sensitively against the listed spellings. Any other
            // name, numeric types included, is handled under the byte-array cap.
            switch (Schema[j].sType)
            {
              case "WString":
              case "wstring":
                // A wide string keeps its schema length only when that length lies from 0 up to,
                // but not including, MaxStringLength; otherwise the cap is used. Example: nLength
                // 300 or -1 with a cap of 255 gives 255.
                if (Schema[j].nLength >= 0 && Schema[j].nLength < MaxStringLength)
                {
                  len = Schema[j].nLength;
                }
                else
                {
                  len = MaxStringLength;
                }
                break;
              case "tag":
              case "string":
              case "String":
                // A negative (unknown) length or one over MaxStringLength falls back to the cap.
                // The name "tag" is treated like a narrow string here.
                if (Schema[j].nLength < 0 || Schema[j].nLength > MaxStringLength)
                {
                  len = MaxStringLength;
                }
                else
                {
                  len = Schema[j].nLength;
                }
                break;
              default:
                // len matters later only for array, string, DBNull and unknown-type cells, because
                // scalar numbers take their width from ConvertValue or ConvertDecimal.
                if (Schema[j].nLength < 0 || Schema[j].nLength > MaxByteArrayLength)
                {
                  len = MaxByteArrayLength;
                }
                else
                {
                  len = Schema[j].nLength;
                }
                break;
            }
            valueList.Add(GetValueInfo(data[i][j], len, Schema[j].nDecimalplaces, Schema[j].sType, MaxStringLength, MaxByteArrayLength, DBNullAllowed));
          }
        }

        // ST_RecordInfo sums the sizes of the byte arrays GetValueInfo produced, so the record
        // size follows the encoded values and not the schema.
        records.Add(new ST_RecordInfo(valueList));

        nCount++;
      }
      return records;
    }

    /// <summary>
    /// Gets a list of record info of current data object 
    /// </summary>
    /// <returns></returns>
    public List<ST_RecordInfo> GetRecordInfoList()
    {
      // Converts every row with fixed fallbacks instead of caller caps: 256 for strings without a
      // length and 255 for other types. Only the exact spellings "WString" and "String" get the
      // string rules; lowercase names fall to the default case.
      List<ST_RecordInfo> ret = new List<ST_RecordInfo>();

      // Fill every row into a Record Info struct
      for (int i = 0; i < Data.Count; i++)
      {
        // Value info of a record
        List<ST_ValueInfo> valueList = new List<ST_ValueInfo>();
        // iterating over fields of database entry
        for (int j = 0; j < Data[i].Length; j++)
        {
          if (Data[i][j] == null)
          {
            break;
          }
          int len = 0;
          switch (Schema[j].sType)
          {
            case "WString":
              if (Schema[j].nLength >= 0)
              {
                len = Schema[j].nLength;
              }
              else
              {
                len = 256;
              }
              break;
            case "String":
              if (Schema[j].nLength < 0)
              {
                len = 256;
              }
              else
              {
                len = Schema[j].nLength;
              }
              break;
            default:
              if (Schema[j].nLength < 0)
              {
                len = 255;
              }
              else
              {
                len = Schema[j].nLength;
              }
              break;
          }
          // len serves as both the string cap and the byte-array cap, and DBNull is always
          // allowed, so missing database values become zero-filled blocks instead of an exception.
          valueList.Add(GetValueInfo(Data[i][j], len, Schema[j].nDecimalplaces, Schema[j].sType, len, len, true));
        }

        ret.Add(new ST_RecordInfo(valueList));
      }

      return ret;
    }


    /// <summary>
    /// Converts only row i into a one-element list, using the same length rules as the
    /// parameterless overload. i must be a valid row index, or the Data indexer throws.
    /// </summary>
    public List<ST_RecordInfo> GetRecordInfoList(int i)
    {
      List<ST_RecordInfo> ret = new List<ST_RecordInfo>();


      // Value info of a record
      List<ST_ValueInfo> valueList = new List<ST_ValueInfo>();
      // iterating over fields of database entry
      for (int j = 0; j < Data[i].Length; j++)
      {
        if (Data[i][j] == null)
        {
          break;
        }
        int len = 0;
        switch (Schema[j].sType)
        {
          case "WString":
            if (Schema[j].nLength >= 0)
            {
              len = Schema[j].nLength;
            }
            else
            {
              len = 256;
            }
            break;
          case "String":
            if (Schema[j].nLength < 0)
            {
              len = 256;
            }
            else
            {
              len = Schema[j].nLength;
            }
            break;
          default:
            if (Schema[j].nLength < 0)
            {
              len = 255;
            }
            else
            {
              len = Schema[j].nLength;
            }
            break;
        }
        valueList.Add(GetValueInfo(Data[i][j], len, Schema[j].nDecimalplaces, Schema[j].sType, len, len, true));
      }

      ret.Add(new ST_RecordInfo(valueList));
      return ret;
    }

    /// <summary>
    /// Clears complete dbdata info object
    /// </summary>
    public void Clear()
    {
      // Schema and Data are emptied in place, so lists passed in through a constructor are also
      // emptied for anyone else holding them. VerifyInfo is cleared and then dropped.
      if (Schema != null)
        Schema.Clear();
      if (Data != null)
        Data.Clear();
      if (VerifyInfo != null)
      {
        VerifyInfo.Clear();
        VerifyInfo = null;
      }
    }

    /// <summary>
    /// mapping aliases to types
    /// </summary>
    private static Dictionary<string, string> TypeAliasMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      // Standard NET Typen
      { "boolean", "bool" },
      { "byte", "Byte" },
      { "sbyte", "SByte" },
      { "short", "Int16" },
      { "ushort", "UInt16" },
      { "int", "Int32" },
      { "uint", "UInt32" },
      { "long", "Int64" },
      { "ulong", "UInt64" },
      { "float", "Single" },
      { "double", "Double" },
      { "decimal", "Decimal" },
      { "string", "String" },
      // Twincat NET Typen
      { "wstring", "WString" },
    };

    /// <summary>
    /// valid types for typenames in xml
    /// </summary>
    private static List<string> ValidNetDataTypes = new List<string>()
    {
      "Int64",
      "Int32",
      "Int16",
      "UInt64",
      "UInt32",
      "UInt16",
      "SByte",
      "Byte",
      "Double",
      "Single",
      "Decimal",
      "Bool",
      "String",
      "WString",
      "DateTime"
    };

    /// <summary>
    /// Generate a ValueInfo struct object from an object value. Only useful for copy to ads client. 
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static ST_ValueInfo GetValueInfo(object obj, int maxSize, short nDecimalplaces, string sTypeName, int MaxStringLength, int MaxByteArrayLength, bool DBNullAllowed)
    {
      // etracts the data of an object so the server can know how long strings should be regarding padding
      int retSize;

      // obj must not be null, because GetType is called on it before any check.
      Type type = obj.GetType();
      byte[] ret = null;

      // The default kind is standard datatype; the one-byte, byte-stream and string branches
      // override it.
      E_RecordValueType retType = E_RecordValueType.e_StandardDatatype;

      // check if IArray with ConvertToByteStream is needed
      if (type.Name.EndsWith("[]"))
      {
        // Arrays are matched by the runtime Type.Name, so a string array arrives here as
        // "String[]".
        switch (type.Name)
        {
          case "String[]":
            {
              // String elements are joined with ';' into a zero-filled buffer of maxSize bytes,
              // and index advances by each element's character count plus one. Example: {"ab","c"}
              // with maxSize 10 writes "ab;c;", and the last ';' at index 4 is then zeroed.
              ret = new byte[maxSize];
              int index = 0;
              foreach (string value in (string[])obj)
              {
                byte[] arrayElementInBytes = AdsProtocolEncoding.Encoding.GetBytes(value + ";");
                if (index < ret.Length)
                  Array.Copy(arrayElementInBytes, 0, ret, index, Math.Min(arrayElementInBytes.Length, ret.Length - index));
                index += value.Length + 1;
              }
              //delete the too much semicolon
              if (index > 0 && ret.Length > 0)
                ret[Math.Min(index, ret.Length) - 1] = 0;
              break;
            }
          case "Byte[]":
            {
              byte[] buffer = (byte[])obj;
              // A negative maxSize means no declared length, so MaxByteArrayLength is used
              // instead.
              if (maxSize < 0) { maxSize = MaxByteArrayLength; }
              // A buffer of exactly maxSize bytes is passed on as is; any other length is cut or
              // zero-padded to maxSize. Example: 3 bytes with maxSize 5 gives those 3 bytes
              // followed by two zeros.
              if (buffer.Length == maxSize)
              {
                ret = buffer;
              }
              else
              {
                ret = new byte[maxSize];
                Buffer.BlockCopy(buffer, 0, ret, 0, Math.Min(buffer.Length, maxSize));
              }
              retType = E_RecordValueType.e_ByteStreamValue;
              break;
            }
          case "Int32[]":
            {
              // Ints are packed as consecutive 4-byte values until the next one would not fit, and
              // the unused tail stays zero. Example: maxSize 10 and {1,2,3} stores 1 and 2 in 8
              // bytes and drops 3.
              ret = new byte[maxSize];
              int index = 0;
              foreach (int value in (int[])obj)
              {
                if (index + 4 > ret.Length)
                  break;
                BitConverter.GetBytes(value).CopyTo(ret, index);
                index += 4;
              }
              retSize = index;
              break;
            }
          case "Object[]":
            {
              // Object arrays are not serialized; a zero-filled byte stream of maxSize bytes is
              // produced.
              ret = new byte[maxSize];
              retSize = ret.Length;
              retType = E_RecordValueType.e_ByteStreamValue;
              break;
            }
          default:
            break;
        }
      }
      else
      {
        // A declared name outside the valid list, such as "int" or "boolean", is mapped through
        // the alias table. An unknown or empty name falls back to the runtime type name.
        if(!ValidNetDataTypes.Contains(sTypeName))
        {
          // Normalize or use campare type name
          sTypeName = NormalizeTypeName(sTypeName, type.Name);
        }

        switch (type.Name)
        {
          // Booleans always take one byte, whatever type is declared.
          case "Boolean":
            ret = new byte[1];
            BitConverter.GetBytes((bool)obj).CopyTo(ret, 0);
            retSize = 1;
            retType = E_RecordValueType.e_OneByteValue;
            break;
          case "Decimal":
            // Decimal cells are narrowed to the declared numeric type, and double is used when no
            // numeric type is declared.
            ConvertDecimal((decimal)obj, sTypeName, out ret,out retSize);
            break;
          case "Byte":
            ret = new byte[1];
            ret[0] = (byte)obj;
            retSize = 1;
            retType = E_RecordValueType.e_OneByteValue;
            break;
          case "SByte":
            ret = new byte[1];
            // The cast keeps the two's-complement bit pattern, so -1 is sent as 255.
            ret[0] = (byte)Convert.ToSByte(obj);
            retSize = 1;
            retType = E_RecordValueType.e_OneByteValue;
            break;
          case "Int16":
            // Numbers are converted to the declared type's width, not their own; for example, an
            // Int64 cell declared Int32 becomes 4 bytes. Convert throws OverflowException when the
            // value does not fit, and a non-numeric declared name yields an empty array.
            ConvertValue<short>((short)obj, sTypeName, out ret, out retSize);
            break;
          case "Int32":
            ConvertValue<int>((int)obj, sTypeName, out ret, out retSize);
            break;
          case "Int64":
            ConvertValue<long>((long)obj, sTypeName, out ret, out retSize);
            break;
          case "UInt16":
            ConvertValue<ushort>((ushort)obj, sTypeName, out ret, out retSize);
            break;
          case "UInt32":
            ConvertValue<uint>((uint)obj, sTypeName, out ret, out retSize);
            break;
          case "UInt64":
            ConvertValue<ulong>((ulong)obj, sTypeName, out ret, out retSize);
            break;
          case "DateTime":
            {
              // The ticks value from PlcOpenDateConverterBase.ToTicks, without the optional flag,
              // is copied into a 4-byte block.
              ret = new byte[4];
              BitConverter.GetBytes(
                PlcOpenDateConverterBase.ToTicks(((DateTime)obj),false)
                ).CopyTo(ret, 0);
              retSize = 4;
              break;
            }
          case "String":
            {
              // Strings are zero-padded to maxSize bytes, WString as UTF-16 and everything else in
              // the ADS protocol encoding. Longer text is cut so that the last two bytes (wide) or
              // the last byte (narrow) stay zero. Example: "hello" as a narrow string with maxSize
              // 4 keeps "hel" plus a zero byte.
              ret = new byte[maxSize];
              if (sTypeName == "WString")
              {
                byte[] temp = Encoding.Unicode.GetBytes((string)obj);
                if (ret.Length < temp.Length)
                {
                  // buffer too small
                  Array.Copy(temp, ret, ret.Length - 2);
                }
                else
                {
                  Array.Copy(temp, ret, temp.Length);
                }
              }
              else
              {
                byte[] temp = AdsProtocolEncoding.Encoding.GetBytes((string)obj);
                if (ret.Length < temp.Length)
                {
                  // buffer too small
                  Array.Copy(temp, ret, ret.Length - 1);
                }
                else
                {
                  Array.Copy(temp, ret, temp.Length);
                }
              }
              retSize = ret.Length;
              // The value's size is the full padded buffer, not the length of the text.
              retType = E_RecordValueType.e_StringValue;
              break;
            }
          case "Double":
            ConvertValue<double>((double)obj, sTypeName, out ret, out retSize);
            break;
          case "Single":
            ConvertValue<float>((float)obj, sTypeName, out ret, out retSize);
            break;
          case "DBNull":
            // A missing value becomes a zero-filled block sized by the declared type. Example:
            // Int32 gives 4 zero bytes, while String, WString and unknown names give maxSize. When
            // DBNull is not allowed, TcDBSrvException is thrown instead.
            if (DBNullAllowed)
            {
              switch (sTypeName)
              {
                // Bool names appear as "Bool" from the valid list or "bool" from the alias table.
                case "Boolean":
                case "Bool":
                case "bool":
                case "Byte":
                case "SByte":
                  retSize = 1;
                  retType = E_RecordValueType.e_OneByteValue;
                  break;
                case "Int16":
                case "UInt16":
                  retSize = 2;
                  break;
                case "Int32":
                case "UInt32":
                case "Single":
                case "DateTime":
                  retSize = 4;
                  break;
                case "Decimal":
                case "Int64":
                case "Double":
                case "UInt64":
                  retSize = 8;
                  break;
                case "String":
                  retSize = maxSize;
                  retType = E_RecordValueType.e_StringValue;
                  break;
                case "WString":
                  retSize = maxSize;
                  retType = E_RecordValueType.e_StringValue;
                  break;
                default:
                  retType = E_RecordValueType.e_ByteStreamValue;
                  retSize = maxSize;
                  break;
              }
              ret = new byte[retSize];
              break;
            }
            else
            {
              throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDBSrv_Internal, true, 1));
            }
          default:
            {
              // an unknown type, such as Guid or TimeSpan, goes as the bytes of its text
              byte[] buffer = AdsProtocolEncoding.Encoding.GetBytes(Convert.ToString(obj, System.Globalization.CultureInfo.InvariantCulture));
              // As with byte arrays, a negative maxSize takes MaxByteArrayLength, and the text
              // bytes are then cut or zero-padded to that size.
              if (maxSize < 0) {
                maxSize = MaxByteArrayLength;
              }
              if (buffer.Length == maxSize)
              {
                ret = buffer;
              }
              else
              {
                ret = new byte[maxSize];
                Buffer.BlockCopy(buffer, 0, ret, 0, Math.Min(buffer.Length, maxSize));
              }
              retType = E_RecordValueType.e_ByteStreamValue;
              break;
            }
        }
      }
      // ST_ValueInfo takes its Size from the array's length, so any padding to maxSize counts
      // toward the record size.
      return new ST_ValueInfo(ret, retType);
    }

    /// <summary>
    /// Since C# and TwinCAT do not match in some types mapping and improved data types together with missing semantics this function shoud help.
    /// "LREAL" => double
    /// If, for example, double value, which should be a float value in TwinCAT, to be converted into Network AdsByteStream, a conversion should be done before, which casts the actual data object double (in c#) into an float (in c#) value.
    /// This function does serves in these cirumstances.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="typeName"></param>
    /// <returns></returns>
    private static void ConvertDecimal(decimal value, string typeName, out byte[] output , out int size)
    {
      // decimal.ToInt32 and its siblings drop the fraction (2.7m becomes 2) and throw
      // OverflowException when the value is out of range, for example 3000000000m declared Int32.
      // Any unlisted name produces an 8-byte double.
      switch (typeName)
      {
        case "Int64":
          output = BitConverter.GetBytes(decimal.ToInt64(value));
          size = 8;
          break;
        case "Int32":
          output = BitConverter.GetBytes(decimal.ToInt32(value));
          size = 4;
          break;
        case "Int16":
          output = BitConverter.GetBytes(decimal.ToInt16(value));
          size = 2;
          break;
        case "UInt64":
          output = BitConverter.GetBytes(decimal.ToUInt64(value));
          size = 8;
          break;
        case "UInt32":
          output = BitConverter.GetBytes(decimal.ToUInt32(value));
          size = 4;
          break;
        case "UInt16":
          output = BitConverter.GetBytes(decimal.ToUInt16(value));
          size = 2;
          break;
        case "Single":
          output = BitConverter.GetBytes(decimal.ToSingle(value));
          size = 4;
          break;
        case "Double":
        default:
          output = BitConverter.GetBytes(decimal.ToDouble(value));
          size = 8;
          break;
      }
    }

    /// <summary>
    /// Some generalization method for value types.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="value"></param>
    /// <param name="typeName"></param>
    /// <param name="output"></param>
    /// <param name="size"></param>
    private static void ConvertValue<T>(T value, string typeName, out byte[] output, out int size)
    {
      // Convert rounds floating values to the nearest integer, with ties to even, so 2.5 declared
      // Int32 becomes 2 and 3.5 becomes 4. Names not listed, such as "Bool", "Decimal" or
      // "String", yield an empty array and size 0.
      switch (typeName)
      {
        case "Int64":
          output = BitConverter.GetBytes(Convert.ToInt64(value));
          size = 8;
          break;
        case "Int32":
          output = BitConverter.GetBytes(Convert.ToInt32(value));
          size = 4;
          break;
        case "Int16":
          output = BitConverter.GetBytes(Convert.ToInt16(value));
          size = 2;
          break;
        case "UInt64":
          output = BitConverter.GetBytes(Convert.ToUInt64(value));
          size = 8;
          break;
        case "UInt32":
          output = BitConverter.GetBytes(Convert.ToUInt32(value));
          size = 4;
          break;
        case "UInt16":
          output = BitConverter.GetBytes(Convert.ToUInt16(value));
          size = 2;
          break;
        case "SByte":
          output = new byte[1];
          output[0] = (byte)Convert.ToSByte(value);
          size = 1;
          break;
        case "Byte":
          output = new byte[] { Convert.ToByte(value) };
          size = 1;
          break;
        case "Double":
          output = BitConverter.GetBytes(Convert.ToDouble(value));
          size = 8;
          break;
        case "Single":
          output = BitConverter.GetBytes(Convert.ToSingle(value));
          size = 4;
          break;
        default:
          output = new byte[0];
          size = 0;
          break;
      }
    }

    /// <summary>
    /// Sometimes c# type names are just Int32 or bool or DateTime, with this method normalization would be possible....
    /// </summary>
    /// <param name="typeName"></param>
    /// <param name="fallback"></param>
    /// <returns></returns>
    private static string NormalizeTypeName(string typeName, string fallback)
    {
      // A null or empty name returns the runtime type name. The lookup ignores case, so "INT" maps
      // to Int32, and a name found nowhere is replaced as well: "LREAL" with a Double cell becomes
      // Double.
      if (string.IsNullOrEmpty(typeName))
        return fallback;

      // Mapping-Tabelle zwischen C#-Typen und Twincat-Typen, Case Insensitiv
      if(TypeAliasMapping.TryGetValue(typeName.ToLower(), out string typeNameNormalized))
      { 
        return typeNameNormalized; 
      }
      return fallback;
    }
  }
}
