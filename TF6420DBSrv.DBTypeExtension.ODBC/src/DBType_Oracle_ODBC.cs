/*
 * Connects to Oracle through ODBC, with type ID 6 and builders specific to Oracle. The constructor
 * wires the connection-string builder, the command builder, the SQL character set and a map from
 * class roles to type names. getTableSchema turns the reader's schema table into DataSchema items.
 * It maps ODBC's Decimal to Double or Int64 by scale and derives the server column type from the
 * provider type. WStringSupport runs the base step first and then widens Unicode string columns to
 * WString with doubled length.
 */
using TF6420DBSrv.DBTypeDefinition;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class DBType_Oracle_ODBC : DBType_ODBC
    {
        private ConnectionStringBuilder_Oracle_ODBC connStrBuilder;

        public DBType_Oracle_ODBC()
        {
            connStrBuilder = new ConnectionStringBuilder_Oracle_ODBC();
            commandBuilder = new SQLCommandBuilder_Oracle_ODBC();
            // The row-limit clause uses Oracle's ROWNUM pseudo-column; the quote character is a
            // double quote.
            SQLCmdCharSet = new OdbcCharSet('"', "LIKE", "WHERE ROWNUM <= 1", true);
            // The connector entry uses GetType().Name, so a subclass reports its own type name
            // rather than this one.
            ClassNames = new ClassDictionary(
                new KeyValuePair<ClassType, string>(ClassType.Connector, this.GetType().Name),
                new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_Oracle_ODBC).Name),
                new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_Oracle_ODBC).Name));
        }

        public override int DBTypeID { get { return 6; } }

        public override string Name
        {
            get
            {
                return "ODBC Oracle";
            }
        }

        public override string Description
        {
            get
            {
                return "TF6420 Database Server Connector (\"ODBC Oracle\")";
            }
        }

        /// <summary>
        /// Reads the result-set layout by column position in the schema table: 0 name, 2 size, 4
        /// scale, 5 data type, 6 provider type, 9 read-only.
        /// </summary>
        protected override DataSchema getTableSchema(OdbcDataReader dr)
        {
            // If any step throws, including a failed cast, the catch below swallows it and the
            // columns added so far are returned.
            DataSchema schema = new DataSchema();
            try
            {
                using (DataTable dt = dr.GetSchemaTable())
                {
                    if (dt != null)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            DataSchemaItem column = new DataSchemaItem();
                            // A null or DBNull cell leaves that property at the item's default;
                            // DBNull is detected by type name.
                            if (row.ItemArray[0] != null && row.ItemArray[0].GetType().Name != "DBNull")
                            {   // Column Name
                                column.ColumnName = row.ItemArray[0].ToString();
                            }
                            if (row.ItemArray[5] != null && row.ItemArray[5].GetType().Name != "DBNull")
                            {   // Type
                                column.TypeName = ((System.Type)row.ItemArray[5]).Name;
                            }
                            if (row.ItemArray[2] != null && row.ItemArray[2].GetType().Name != "DBNull")
                            {   // Length
                                // The cast assumes the size cell holds an int, and the scale cast
                                // below assumes a short; a boxed value of another type throws into
                                // the catch.
                                column.Length = (int)row.ItemArray[2];
                            }
                            if (row.ItemArray[4] != null && row.ItemArray[4].GetType().Name != "DBNull")
                            {   // Precetion
                                column.Decimalplaces = (short)row.ItemArray[4];
                            }
                            else
                            {
                                // -1 marks "no scale reported", so the Decimal check below sends
                                // such columns to Int64.
                                column.Decimalplaces = -1;
                            }
                            if (row.ItemArray[9] != null && row.ItemArray[9].GetType().Name != "DBNull")
                            {   //read-only
                                column.IsReadOnly = (bool)row.ItemArray[9];
                            }
                            if (row.ItemArray[6] != null && row.ItemArray[6].GetType().Name != "DBNull")
                            {   //native-Type
                                column.DriverType = (OdbcType)row.ItemArray[6];
                            }
                        
                            // Example: a Decimal column with scale 2 becomes Double, while scale 0
                            // or -1 becomes Int64.
                            if (column.TypeName == "Decimal")
                            {   //From ODBC instead of double it returns Decimal. Convert to original Type
                                if(column.Decimalplaces > 0)
                                {
                                    column.TypeName = "Double";
                                }
                                else
                                {
                                    column.TypeName = "Int64";
                                }
                            }
                            // Without a provider type, TcDBSrvColumnType is left unset.
                            if(column.DriverType != null)
                            {
                                column.TcDBSrvColumnType = this.GetColumnType((OdbcType)column.DriverType);
                            }
                            schema.Add(column);
                        }
                    }
                }
            }
            catch { }
            return schema;
        }

        public override void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
            // The base step runs first, so the Unicode widening below applies on top of whatever
            // the base has set.
            base.WStringSupport(schema, withSizeCheck, MaxStringLength);

            if (schema != null) { GetColumnEncodings(schema, Settings.GetSetting<string>("Connection_Database"), withSizeCheck, MaxStringLength); }
        }

        /// <summary>
        /// Keys are lower-case character-set names, each mapped to a .NET encoding.
        /// </summary>
        Dictionary<string, Encoding> OracleEncodingDict = new Dictionary<string, Encoding>
        {
            { @"utf8", System.Text.Encoding.UTF8 },
            { @"utf16", System.Text.Encoding.Unicode },
            { @"utf32", System.Text.Encoding.UTF32 },
            { @"ucs2", System.Text.Encoding.Unicode },
            { @"gbk", System.Text.Encoding.Unicode },
        };
        
        /// <summary>
        /// Converts unicode string columns (NChar, NText, NVarChar) to a 2-byte type (except binary fields, and chars!)
        /// </summary>
        private void GetColumnEncodings(DataSchema schema, string database, bool withSizeCheck, int MaxStringLength)
        {
            // Returns without change when there are no string columns or no schema.
            if (this.StringColumnList == null || this.StringColumnList.Count == 0 || schema == null)
                return; // No strings

            try
            {
                for (int i = 0; i < this.StringColumnList.Count; i++)
                {
                    // Each StringColumnList item gives an Index into the schema; only NChar, NText
                    // and NVarChar columns are widened, and others keep their type and length.
                    if (schema[this.StringColumnList[i].Index].DriverType != null && 
                        ((OdbcType)schema[this.StringColumnList[i].Index].DriverType == OdbcType.NChar
                        || (OdbcType)schema[this.StringColumnList[i].Index].DriverType == OdbcType.NText
                        || (OdbcType)schema[this.StringColumnList[i].Index].DriverType == OdbcType.NVarChar))
                    {
                        schema[this.StringColumnList[i].Index].TypeName = @"WString";
                        // Doubles the length for 2-byte characters. Example: NVarChar of 50
                        // becomes 100, and with withSizeCheck set and MaxStringLength 80 it is
                        // capped at 80.
                        schema[this.StringColumnList[i].Index].Length = schema[this.StringColumnList[i].Index].Length * 2;
                        if (withSizeCheck && schema[this.StringColumnList[i].Index].Length > MaxStringLength)
                        {
                            schema[this.StringColumnList[i].Index].Length = MaxStringLength;
                        }
                    }
                }
            }
            catch(OdbcException ex) 
            {
                // Uses the SQLState of the first ODBC error when one exists; otherwise the error
                // code's text fills that field.
                if(ex.Errors != null && ex.Errors.Count > 0)
                {
                    throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
                }
                throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
            }
        }
    }
}
