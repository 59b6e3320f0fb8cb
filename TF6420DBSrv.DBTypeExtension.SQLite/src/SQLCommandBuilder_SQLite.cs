/*
 * Turns generic parameter kinds, table layouts, queries and values into SQLite SQL text on top of
 * the SQLCommandBuilder base. A ParameterType first goes through CreateCmdParameterType, whose two
 * overloads choose a SQLite column type name, a DbType, a type name string and a length. Those
 * type descriptions then drive the CREATE TABLE column definitions and the per-type literal
 * formatting in GetColumnsAndValues. The finished strings are handed to the base CreateCommand.
 * The inherited TabStops and LineBreaks settings only add tabs and newlines for readability.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;

using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.SQLite
{
    /// <summary>
    /// SQLite specialisation of SQLCommandBuilder. It overrides type mapping, CREATE TABLE, SELECT,
    /// value literal formatting and syntax items, and leaves date formatting to the base class.
    /// </summary>
    public class SQLCommandBuilder_SQLite : SQLCommandBuilder
    {
        /// <summary>
        /// Eighteen SQLite column type names. The array has the same length as DBTypes, and each
        /// entry sits at the same index as its SqliteType storage class: for example "TINYINT" at
        /// index 3 pairs with Integer, and "DATETIME" at index 8 pairs with Text. VARCHAR and BLOB
        /// each appear more than once.
        /// </summary>
        public readonly string[] ColumnTypes = new string[]{
            "INTEGER", "INT", "SMALLINT", "TINYINT", "BOOLEAN",
            "DOUBLE", "FLOAT", "REAL",
            "DATETIME", "VARCHAR", "CHAR", "BLOB", "VARCHAR", "BLOB", "BLOB",
            "NVARCHAR", "NCHAR", "NVARCHAR",
        };

        /// <summary>
        /// Storage classes paired by position with ColumnTypes: integer-like names map to Integer,
        /// floating names to Real, date and character names to Text, and BLOB to Blob. Inserting or
        /// removing an entry in one array without the other shifts every later pair.
        /// </summary>
        public readonly SqliteType[] DBTypes = new SqliteType[]{
            SqliteType.Integer, SqliteType.Integer, SqliteType.Integer, SqliteType.Integer, SqliteType.Integer,
            SqliteType.Real, SqliteType.Real, SqliteType.Real,
            SqliteType.Text, SqliteType.Text, SqliteType.Text, SqliteType.Blob, SqliteType.Text, SqliteType.Blob, SqliteType.Blob,
            SqliteType.Text, SqliteType.Text, SqliteType.Text,
        };

        /// <summary>
        /// Chooses the SQLite column type name for a kind and forwards it to the three-argument
        /// overload. The length is kept only for ByteArray, VariableByteArray, String, WString and
        /// Structure, and every other kind gets 0. So Text becomes a plain VARCHAR, while String
        /// with length 50 later renders as VARCHAR(50) in CREATE TABLE.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, int length = 0)
        {
            switch (type)
            {
                case ParameterType.Boolean: return CreateCmdParameterType(type, "BOOLEAN", 0);

                case ParameterType.Byte: return CreateCmdParameterType(type, "TINYINT", 0);
                case ParameterType.SByte: return CreateCmdParameterType(type, "TINYINT", 0);

                case ParameterType.Int16: return CreateCmdParameterType(type, "SMALLINT", 0);
                case ParameterType.Int32: return CreateCmdParameterType(type, "INT", 0);
                case ParameterType.Int64: return CreateCmdParameterType(type, "INTEGER", 0);

                case ParameterType.UInt16: return CreateCmdParameterType(type, "SMALLINT", 0);
                case ParameterType.UInt32: return CreateCmdParameterType(type, "INT", 0);
                case ParameterType.UInt64: return CreateCmdParameterType(type, "INTEGER", 0);

                case ParameterType.DateTime: return CreateCmdParameterType(type, "DATETIME", 0);
                case ParameterType.DateTime2: return CreateCmdParameterType(type, "DATETIME", 0);

                case ParameterType.Double64: return CreateCmdParameterType(type, "FLOAT", 0);
                case ParameterType.Single32: return CreateCmdParameterType(type, "REAL", 0);

                case ParameterType.ByteArray: return CreateCmdParameterType(type, "BLOB", length);
                case ParameterType.VariableByteArray: return CreateCmdParameterType(type, "BLOB", length);

                case ParameterType.String: return CreateCmdParameterType(type, "VARCHAR", length);
                case ParameterType.Text: return CreateCmdParameterType(type, "VARCHAR", 0);
                case ParameterType.Char: return CreateCmdParameterType(type, "CHAR", 0);

                case ParameterType.WString: return CreateCmdParameterType(type, "NVARCHAR", length);
                // Structure, Pointer and unknown kinds get an empty column type name.
                case ParameterType.Structure: return CreateCmdParameterType(type, "", length);
                case ParameterType.Pointer: return CreateCmdParameterType(type, "", 0);
                default: return CreateCmdParameterType(type, "", 0);
            }
        }
        /// <summary>
        /// Builds the CommandParameterType from a kind, a caller-chosen column type name and a
        /// length. The first argument is the .NET type name from typeof, such as "String", "Char",
        /// "DateTime" or "Byte[]"; these are the same strings GetColumnsAndValues switches on.
        /// Fixed-size numeric, boolean and date kinds always get length 0, whatever length is
        /// passed.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, string columnType, int length)
        {
            switch (type)
            {
                case ParameterType.Boolean: return new CommandParameterType(typeof(bool).Name, DbType.Boolean, columnType, 0);

                case ParameterType.Byte: return new CommandParameterType(typeof(byte).Name, DbType.Byte, columnType, 0);
                case ParameterType.SByte: return new CommandParameterType(typeof(sbyte).Name, DbType.SByte, columnType, 0);

                case ParameterType.Int16: return new CommandParameterType(typeof(short).Name, DbType.Int16, columnType, 0);
                case ParameterType.Int32: return new CommandParameterType(typeof(int).Name, DbType.Int32, columnType, 0);
                case ParameterType.Int64: return new CommandParameterType(typeof(long).Name, DbType.Int64, columnType, 0);

                // Unsigned kinds keep their own .NET type name but use the signed DbType of the
                // same width.
                case ParameterType.UInt16: return new CommandParameterType(typeof(ushort).Name, DbType.Int16, columnType, 0);
                case ParameterType.UInt32: return new CommandParameterType(typeof(uint).Name, DbType.Int32, columnType, 0);
                case ParameterType.UInt64: return new CommandParameterType(typeof(ulong).Name, DbType.Int64, columnType, 0);

                case ParameterType.DateTime: return new CommandParameterType(typeof(DateTime).Name, DbType.DateTime, columnType, 0);
                case ParameterType.DateTime2: return new CommandParameterType(typeof(DateTime).Name, DbType.DateTime2, columnType, 0);

                case ParameterType.Double64: return new CommandParameterType(typeof(double).Name, DbType.Double, columnType, 0);
                case ParameterType.Single32: return new CommandParameterType(typeof(float).Name, DbType.Single, columnType, 0);

                case ParameterType.ByteArray: return new CommandParameterType(typeof(byte[]).Name, DbType.Binary, columnType, length);
                case ParameterType.VariableByteArray: return new CommandParameterType(typeof(byte[]).Name, DbType.Binary, columnType, length);

                // String, Text and Char use DbType.AnsiString, while WString uses DbType.String,
                // and all four forward the length. Char forwards it here even though the
                // one-argument overload passes 0 for Char.
                case ParameterType.String: return new CommandParameterType(typeof(string).Name, DbType.AnsiString, columnType, length);
                case ParameterType.Text: return new CommandParameterType(typeof(string).Name, DbType.AnsiString, columnType, length);
                case ParameterType.Char: return new CommandParameterType(typeof(char).Name, DbType.AnsiString, columnType, length);

                case ParameterType.WString: return new CommandParameterType(typeof(string).Name, DbType.String, columnType, length);
                // Structure and Pointer get the fixed names "Struct" and "Pointer" rather than a
                // typeof name.
                case ParameterType.Structure: return new CommandParameterType("Struct", DbType.Xml, columnType, length);
                case ParameterType.Pointer: return new CommandParameterType("Pointer", DbType.Object, columnType, 0);
                default: return new CommandParameterType("", DbType.Object, columnType, 0);
            }
        }

        /// <summary>
        /// Emits CREATE TABLE "table" (...) with one column definition per parameter, in array
        /// order. A comma goes before every column after the first, so the list never ends with a
        /// trailing comma. An empty parameters array yields an empty column list "()".
        /// </summary>
        public override ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
        {
            var tabs = this.TabStops ? "\t" : "";
            var breaks = this.LineBreaks ? "\n" : "";
            StringBuilder cmd = new StringBuilder();
            cmd.AppendFormat("CREATE TABLE \"{0}\" ", table);
            cmd.Append(breaks);
            cmd.Append("(");
            for (int n = 0; n < parameters.Length; n++)
            {
                var param = parameters[n];
                if (n > 0) cmd.Append(", ");
                cmd.Append(breaks);
                cmd.Append(tabs);
                // Data text containing IDENTITY in any letter case marks an auto-increment key:
                // Name "id" with column type INTEGER gives "id" INTEGER PRIMARY KEY AUTOINCREMENT
                // NOT NULL. The length and the rest of the Data text are not written for such a
                // column. SQLite allows AUTOINCREMENT only on an INTEGER PRIMARY KEY, so the
                // parameter must carry the INTEGER column type, which the one-argument overload
                // gives only to Int64 and UInt64.
                if (!string.IsNullOrEmpty(param.Data?.ToString()) && ((string)param.Data).ToUpper().IndexOf("IDENTITY") > -1)
                {
                    cmd.AppendFormat("\"{0}\" {1} PRIMARY KEY AUTOINCREMENT NOT NULL", param.Name, param.Type.ColumnTypeName);
                }
                else
                {
                    cmd.AppendFormat(" \"{0}\" ", param.Name);

                    // A DataLength of 0 writes the bare type name; otherwise the length goes in
                    // parentheses, so VARCHAR with length 20 gives VARCHAR(20).
                    if (param.Type.DataLength == 0)
                    {
                        cmd.Append(param.Type.ColumnTypeName);
                    }
                    else
                    {
                        cmd.AppendFormat("{0}({1})", param.Type.ColumnTypeName, param.Type.DataLength);
                    }

                    // Any other non-empty Data text is appended verbatim after the type as column
                    // constraints, so Data "NOT NULL DEFAULT 0" on an INT column "count" gives
                    // "count" INT NOT NULL DEFAULT 0.
                    if (!string.IsNullOrEmpty(param.Data?.ToString()))
                    {
                        cmd.Append(" " + param.Data.ToString());
                    }
                }
            }
            cmd.Append(breaks);
            cmd.Append(")");
            return CreateCommand(cmd.ToString());
        }

        /// <summary>
        /// Builds SELECT … FROM … with optional WHERE, ORDER BY and LIMIT clauses, inserting column
        /// names, table, condition, orderBy and orderType as given. Without tabs and breaks,
        /// columns ["a","b"], table "t", condition "x&gt;1", orderBy "a", orderType "DESC" and
        /// maxRowCount 10 give SELECT a, b FROM t WHERE x&gt;1  ORDER BY a DESC LIMIT 10.
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy, string orderType, int maxRowCount)
        {
            var tabs = this.TabStops ? "\t" : "";
            var breaks = this.LineBreaks ? "\n" : "";
            StringBuilder cmd = new StringBuilder();
            cmd.Append("SELECT ");
            cmd.Append(breaks);

            // A null or empty columns array selects every column with *.
            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    cmd.Append(tabs);
                    // The last column gets a trailing space instead of a comma, so FROM follows
                    // without a dangling separator.
                    if (i + 1 < columns.Length)
                    {
                        cmd.AppendFormat("{0}, ", columns[i]);
                    }
                    else
                    {
                        cmd.AppendFormat("{0} ", columns[i]);
                    }
                    cmd.Append(breaks);
                }
            }
            else
            {
                cmd.Append(tabs);
                cmd.Append("* ");
                cmd.Append(breaks);
            }

            cmd.Append("FROM ");
            cmd.Append(breaks);
            cmd.Append(tabs);
            // A non-empty nameSpace is written as a prefix, giving nameSpace.table.
            if (!string.IsNullOrEmpty(nameSpace))
            {
                cmd.AppendFormat("{0}.{1} ", nameSpace, table);
            }
            else
            {
                cmd.AppendFormat("{0} ", table);
            }
            cmd.Append(breaks);
            if (!string.IsNullOrEmpty(condition))
            {
                cmd.Append(tabs);
                cmd.Append(tabs);
                {
                    // A condition that already starts with "WHERE " in any case is used unchanged;
                    // otherwise the keyword is added, so both "x>1" and "where x>1" produce a
                    // valid clause.
                    if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    {
                        cmd.Append(condition);
                    }
                    else
                    {
                        cmd.AppendFormat("WHERE {0} ", condition);
                    }

                }
            }
            cmd.Append(breaks);

            {
                if (!string.IsNullOrEmpty(orderBy))
                {
                    cmd.Append(tabs);
                    cmd.Append(tabs);
                    cmd.Append(tabs);
                    // ORDER BY carries its own leading space because a condition taken unchanged
                    // has no trailing space. orderType is written even when it is empty.
                    cmd.AppendFormat(" ORDER BY {0} {1}", orderBy, orderType);
                }
                // A maxRowCount of -1 or lower leaves out LIMIT. A value of 0 is kept and gives
                // LIMIT 0, which returns no rows.
                if (maxRowCount > -1)
                {
                    cmd.AppendFormat(" LIMIT {0}", maxRowCount.ToString());
                }
            }
            // The command is tagged with the SELECT command type.
            return CreateCommand(cmd.ToString(), SQLCommandType.SELECT);
        }

        public override string GetDateTimeString(DateTime dt)
        {
            // Only delegates, so SQLite date text comes from the base format.
            return base.GetDateTimeString(dt);
        }

        /// <summary>
        /// Turns each parameter into a column name and a SQL literal string, collected in two lists
        /// in parameter order. The branch is chosen by the type name string in p.Type.DataType.
        /// </summary>
        protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
        {
            List<string> cols = new List<string>();
            List<string> vals = new List<string>();

            foreach (var p in parameter)
            {
                cols.Add(p.Name);

                switch (p.Type.DataType)
                {
                    case "Char":
                    case "String":
                        // Text is wrapped in single quotes with embedded quotes doubled, so it's
                        // becomes 'it''s'. Null Data gives the empty literal ''.
                        vals.Add("'" + (p.Data as string)?.Replace("'", "''") + "'");
                        continue;
                    case "DateTime":
                        if (p.Data == null)
                        {
                            vals.Add("NULL");
                        }
                        else if (p.Data.GetType() == typeof(string))
                        {
                            // The SQL keywords CURRENT_TIMESTAMP and CURRENT_DATE are written
                            // without quotes, so SQLite evaluates them when the statement runs.
                            // Any other string is quoted and escaped as literal date text.
                            if ((p.Data as string) != "CURRENT_TIMESTAMP" && (p.Data as string) != "CURRENT_DATE")
                            {
                                vals.Add("'" + (p.Data as string).Replace("'", "''") + "'");
                            }
                            else
                            {
                                vals.Add("" + ((string)p.Data) + "");
                            }
                        }
                        else if (p.Data is DateTime?)
                        {
                            var dt = (DateTime?)p.Data;
                            // DateTime values are written with the fixed pattern yyyy-MM-dd
                            // HH:mm:ss inside quotes, which drops fractions of a second.
                            vals.Add("'" + dt.Value.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                        continue;
                    case "Byte[]":

                        if (p.Data == null)
                        {
                            vals.Add("NULL");
                        }
                        else if (p.Data.GetType() == typeof(string))
                        {
                            // Dash-separated hex text, as BitConverter writes it, is rebuilt pair
                            // by pair. Parts that are not exactly two hex digits are skipped, so
                            // "0a-FF-1" becomes X'0AFF'.
                            if ((p.Data as string).Contains("-"))
                            {
                                string hex_string = string.Empty;
                                var strdata = (p.Data as string).Split("-", StringSplitOptions.RemoveEmptyEntries);
                                for (int n = 0; n < strdata.Length; n++)
                                {
                                    var item = strdata[n];
                                    byte b;
                                    if (item.Length == 2 && byte.TryParse(item, System.Globalization.NumberStyles.HexNumber, null, out b))
                                    {
                                        hex_string += b.ToString("X2");
                                    }
                                }

                                vals.Add(string.Format("X'{0}'", hex_string));
                            }
                            else
                            {
                                {
                                    string hex_string = string.Empty;
                                    // Otherwise the string is read two characters at a time from
                                    // the start. An odd last character and pairs that do not parse
                                    // as hex are dropped, so "0aff1" becomes X'0AFF'. An empty
                                    // string gives X''.
                                    for (int n = 0; n + 1 < (p.Data as string).Length; n += 2)
                                    {
                                        byte v;
                                        if (byte.TryParse((p.Data as string).Substring(n, 2), System.Globalization.NumberStyles.HexNumber, null, out v))
                                        {
                                            hex_string += v.ToString("X2");
                                        }
                                    }
                                    vals.Add(string.Format("X'{0}'", hex_string));
                                }
                            }
                        }
                        else if (p.Data is byte[])
                        {
                            // A byte array becomes SQLite's hex blob literal: bytes 0x0A and 0xFF
                            // give "0A-FF" from BitConverter, then X'0AFF' once the dashes are
                            // removed.
                            var hex_data = BitConverter.ToString(p.Data as byte[]).Replace("-", "");
                            vals.Add(string.Format("X'{0}'", hex_data));
                        }
                        continue;
                    default:
                        // Other types use "0" when Data is null or prints as empty. Otherwise they
                        // use invariant-culture text, so 1.5 stays 1.5 rather than 1,5 under a
                        // culture with a decimal comma.
                        if (string.IsNullOrEmpty(p.Data?.ToString()))
                        {
                            vals.Add("0");
                        }
                        else
                        {
                            vals.Add(Convert.ToString(p.Data, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        continue;
                }
            }

            columns = cols.ToArray();
            values = vals.ToArray();
        }

        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            // The double-quote pair matches the identifier quoting used in CREATE_TABLE, and
            // "x'{0}'" is the same hex blob literal form that GetColumnsAndValues writes.
            return new SQLCmdSyntaxItems("\"", "\"", "", "x'{0}'");
        }
    }
}
