/*
 * Holds SQL-side helper types: a schema-qualified object name, a schema value that forwards its
 * constructors to DBFunctions.ST_SchemaValue, an enum of command kinds and a struct of syntax
 * strings; the outer class only groups them.
 */
using System;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;

namespace TF6420DBSrv.ADSCommunication
{
  public class TF6420_SQL
  {
    #region Constructor
    public TF6420_SQL()
    { }
    #endregion

    /// <summary>
    /// definition of Schema and Object
    /// </summary>
    public struct ST_ObjSchema
    {
      /// <summary>
      /// When false, ToString returns only the object name and Schema is ignored; for example,
      /// schema "dbo" with object "T1" gives "dbo.T1" with the flag set and "T1" without it.
      /// </summary>
      public Boolean withSchema;
      public String Schema;
      public String ObjName;

      public override String ToString()
      {
        if (withSchema)
          return String.Format("{0}.{1}", Schema, ObjName);
        else
          return ObjName;
      }
      public ST_ObjSchema(String obj)
      {
        withSchema = false;
        Schema = String.Empty;
        ObjName = obj;
      }
      public ST_ObjSchema(String schema, String obj)
      {
        withSchema = true;
        Schema = schema;
        ObjName = obj;
      }
    }

    /// <summary>
    /// Adds no state of its own; each constructor passes its arguments on to
    /// DBFunctions.ST_SchemaValue.
    /// </summary>
    public class ST_SchemaValue : DBFunctions.ST_SchemaValue
    {
      #region Constructor
      public ST_SchemaValue()
      { }

      public ST_SchemaValue(DataSchemaItem schemaItem)
        :base(schemaItem)
      { }

      public ST_SchemaValue(Byte[] schemaStream)
        :base(schemaStream)
      { }

      /// <summary>
      /// Shorthand that sets decimal places to 0 and the column type object to null; the type
      /// defaults to empty and the length to 0.
      /// </summary>
      public ST_SchemaValue(String column, String type="", Int32 len = 0, Boolean readOnly = false)
        :base(column, type, len, 0, readOnly, null)
      { }

      public ST_SchemaValue(String column, String type, Int32 len, Int16 decimalplaces, Boolean readOnly, Object dbcolumntype)
       :base(column, type, len, decimalplaces, readOnly, dbcolumntype)
      { }
      #endregion

      public static Int32 SizeOf
      {
        // Builds a fresh default base instance on every read and asks it for its SQLSchemaSize, so
        // the result does not depend on any particular value.
        get { return new DBFunctions.ST_SchemaValue().SQLSchemaSize(); }
      }
    }

    /// <summary>
    /// types of SQL commands
    /// </summary>
    public enum E_SQLCmdType
    {
      SELECT = 0,
      INSERT = 1,
      DELETE_ROWS = 2,
      DELETE_TABLE = 3
    }

    public struct ST_SQLCmdSyntaxItems
    {
      public String sStartChar;
      public String sEndChar;
      public String sTableChar;
      public String sBinaryCmd;
    }
  }
}
