namespace TF6420DBSrv.Data
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;

  using TF6420DBSrv.Errors;
  using TwinCAT.PlcOpen;

  using static TF6420DBSrv.DBFunctions;

    /// <summary>
    /// Complete information for one database record with all values
    /// </summary>
    public struct ST_RecordInfo
    {
      /// <summary>
      /// maximum allowd size of a value
      /// </summary>
      public int MaxValueSize;
      /// <summary>
      /// Informationen about the record data
      /// </summary>
      public List<ST_ValueInfo> Values;
      /// <summary>
      /// size of full record
      /// </summary>
      private int size;

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="v">record values</param>
      public ST_RecordInfo(List<ST_ValueInfo> v)
      {
        // Values keeps the caller's list itself, so later changes to that list show up here while
        // size stays as computed.
        Values = v;
        size = 0;
        MaxValueSize = 0;
        foreach (ST_ValueInfo val in v)
        {
          // MaxValueSize only counts scalar and one-byte values; byte streams and strings add to
          // the record size but never raise it.
          if (val.Size > MaxValueSize)
          {
            // Max value size is for byte streams use actual max buffer size (255 < n > 65536)
            if (val.Type == E_RecordValueType.e_StandardDatatype || val.Type == E_RecordValueType.e_OneByteValue)
            {
              MaxValueSize = val.Size;
            }
          }
          // Every value counts toward size, whatever its type.
          size += val.Size;
        }
      }

      /// <summary>
      /// Get the size of record in Bytes
      /// </summary>
      public int Size
      {
        // 1 Int32 for Size count + Sum of used Values
        get { return (4 + size); }
      }
  }

    /// <summary>
    /// Infos of a single value from record
    /// </summary>
    public struct ST_ValueInfo
    {
      /// <summary>
      /// Bytes data array from datatable
      /// </summary>
      public byte[] Value;
      /// <summary>
      /// Size of value in Byte
      /// </summary>
      public int Size;
      /// <summary>
      /// Type which is specified in DataSet - Used as max length or direct data representation in scalar data types
      /// </summary>
      public E_RecordValueType Type;
      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="v">value</param>
      /// <param name="t">type from enum</param>
      public ST_ValueInfo(byte[] v, E_RecordValueType t)
      {
        Value = v;
        // Size is taken from the buffer length; a null buffer throws here.
        Size = v.Length;
        Type = t;
      }

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="val"></param>
      public ST_ValueInfo(DBTypeDefinition.ParameterValueInfo val)
      {
        Value = val.Value;
        Size = val.Size;
        switch (val.Type)
        {
          //E_RecordValueType imitate ParameterValueInfo.ValueType
          case DBTypeDefinition.ParameterValueInfo.ValueType.e_ByteStreamValue: Type = E_RecordValueType.e_ByteStreamValue; break;
          case DBTypeDefinition.ParameterValueInfo.ValueType.e_OneByteValue: Type = E_RecordValueType.e_OneByteValue; break;
          case DBTypeDefinition.ParameterValueInfo.ValueType.e_StandardDatatype: Type = E_RecordValueType.e_StandardDatatype; break;
          case DBTypeDefinition.ParameterValueInfo.ValueType.e_StringValue: Type = E_RecordValueType.e_StringValue; break;
          case DBTypeDefinition.ParameterValueInfo.ValueType.e_StructValue: Type = E_RecordValueType.e_StructValue; break;
          // Any value type not listed maps to a standard datatype rather than throwing.
          default: Type = E_RecordValueType.e_StandardDatatype; break;
        }
      }
    }

    /// <summary>
    /// Data with which further data sets of query can be queried at the PLC
    /// </summary>
    public struct T_HSQLData
    {
      private uint hDataHandle;
      private uint nRecordCount;

      /// <summary>
      /// Constructor with given data
      /// </summary>
      /// <param name="dataHandle">stmt handle or reader handle</param>
      /// <param name="recordCount">current reached record count</param>
      public T_HSQLData(uint dataHandle, uint recordCount)
      {
        hDataHandle = dataHandle;
        nRecordCount = recordCount;
      }

      /// <summary>
      /// Get byte stream from T_HSQLData struct
      /// </summary>
      public byte[] ByteStream
      {
        get
        {
          // Layout is handle at bytes 0-3, then record count at bytes 4-7, in machine byte order.
          byte[] ret = new byte[8];
          BitConverter.GetBytes(hDataHandle).CopyTo(ret, 0);
          BitConverter.GetBytes(nRecordCount).CopyTo(ret, 4);
          return ret;
        }
        }

    }
}
