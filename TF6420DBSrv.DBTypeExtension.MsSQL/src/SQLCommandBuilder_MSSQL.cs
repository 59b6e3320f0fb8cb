/*
 * Builds SQL Server statements as plain text and hands each finished string to CreateCommand.
 * Every identifier is wrapped in square brackets, with an optional "[namespace].[table]" prefix,
 * and the inherited TabStops and LineBreaks flags only add tabs and "\n" for layout. The overloads
 * that take ICommandParameter arrays first call GetColumnsAndValues, which turns typed data into
 * SQL literal text, and then pass the results to the string-array overloads.
 * CreateCmdParameterType maps abstract parameter types to the column type names and lengths that
 * CREATE TABLE later prints. Conditions, values, orderType and extra configuration are inserted
 * into the SQL exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.MsSQL
{
    public class SQLCommandBuilder_MsSQL : SQLCommandBuilder
    {
        /// <summary>
        /// Column type names that pair by index with DBTypes: both arrays have 18 entries, so
        /// "integer" at index 1 goes with SqlDbType.Int and "text" at index 9 goes with
        /// SqlDbType.VarChar.
        /// </summary>
        public readonly string[] ColumnTypes = { "bigint", "integer", "smallint", "tinyint", "bit", "money",
                                               "float", "real", "datetime", "text", "char", "image",
                                               "varchar", "binary", "varbinary", "ntext", "nchar", "nvarchar" };

        /// <summary>
        /// Provider types in the same order as ColumnTypes; any entry added to one array must be
        /// added at the same index in the other, or the pairing shifts.
        /// </summary>
        public readonly SqlDbType[] DBTypes = { SqlDbType.BigInt, SqlDbType.Int, SqlDbType.SmallInt, SqlDbType.TinyInt, SqlDbType.Bit, SqlDbType.Money,
                                          SqlDbType.Float, SqlDbType.Real, SqlDbType.DateTime, SqlDbType.VarChar, SqlDbType.Char, SqlDbType.Image,
                                          SqlDbType.VarChar, SqlDbType.Binary, SqlDbType.VarBinary, SqlDbType.NVarChar, SqlDbType.NChar, SqlDbType.NVarChar };

        /// <summary>
        /// Maps each ParameterType to a SQL Server column type name. Only ByteArray,
        /// VariableByteArray, String, WString and Pointer pass the caller's length on; every other
        /// case goes through the two-argument overload, which uses length 0. In CREATE TABLE, a
        /// length of 0 prints the bare type name, so a String with length 50 becomes "varchar(50)"
        /// while an Int32 always stays "integer".
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, int length = 0)
        {
            switch (type)
            {
                case ParameterType.Boolean:
                    return CreateCmdParameterType(type, "bit");

                case ParameterType.Byte:
                    return CreateCmdParameterType(type, "tinyint");

                case ParameterType.SByte:
                    return CreateCmdParameterType(type, "tinyint");

                case ParameterType.Int16:
                    return CreateCmdParameterType(type, "smallint");

                case ParameterType.Int32:
                    return CreateCmdParameterType(type, "integer");

                case ParameterType.Int64:
                    return CreateCmdParameterType(type, "bigint");

                case ParameterType.UInt16:
                    return CreateCmdParameterType(type, "smallint");

                case ParameterType.UInt32:
                    return CreateCmdParameterType(type, "integer");

                case ParameterType.UInt64:
                    return CreateCmdParameterType(type, "bigint");

                case ParameterType.DateTime:
                    return CreateCmdParameterType(type, "datetime");

                case ParameterType.DateTime2:
                    return CreateCmdParameterType(type, "datetime");

                case ParameterType.Double64:
                    return CreateCmdParameterType(type, "float");

                case ParameterType.Single32:
                    return CreateCmdParameterType(type, "real");

                case ParameterType.ByteArray:
                    return CreateCmdParameterType(type, "binary", length);

                case ParameterType.VariableByteArray:
                    return CreateCmdParameterType(type, "varbinary", length);

                case ParameterType.String:
                    return CreateCmdParameterType(type, "varchar", length);

                case ParameterType.Text:
                    return CreateCmdParameterType(type, "ntext");

                case ParameterType.Char:
                    return CreateCmdParameterType(type, "nchar");

                case ParameterType.WString:
                    return CreateCmdParameterType(type, "nvarchar", length);

                // Pointer, Structure and unknown types get an empty column type name, so a CREATE
                // TABLE built from them prints no type word.
                case ParameterType.Pointer:
                    return CreateCmdParameterType(type, "", length);

                case ParameterType.Structure:
                    return CreateCmdParameterType(type, "");

                default:
                    return CreateCmdParameterType(type, "");
            }
        }

        /// <summary>
        /// Passes a length of 0 so that callers which have no meaningful size produce a type
        /// without a "(n)" suffix.
        /// </summary>
        private ICommandParameterType CreateCmdParameterType(ParameterType type, string columnType)
        {
            return CreateCmdParameterType(type, columnType, 0);
        }

        /// <summary>
        /// A maxRowCount of -1 or less leaves out TOP, and 0 gives "TOP(0)". A null or empty
        /// columns array selects "*". With layout off, columns {"a","b"}, namespace "dbo", table
        /// "t" and maxRowCount 10 give "SELECT TOP(10) [a], [b] FROM [dbo].[t] ".
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy, string orderType, int maxRowCount)
        {
            string tab = (TabStops) ? "\t" : "";
            string newLine = (LineBreaks) ? "\n" : "";

            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("SELECT ");
            if (maxRowCount > -1)
            {
                sql.AppendFormat("TOP({0}) ", maxRowCount.ToString());
            }
            sql.Append(newLine);

            if (columns != null && columns.Length > 0)
            {
                for (int idx = 0; idx < columns.Length; idx++)
                {
                    sql.Append(tab);
                    // Every column except the last gets a trailing comma, so the list ends cleanly
                    // before FROM.
                    if (idx + 1 < columns.Length)
                    {
                        sql.AppendFormat("[{0}], ", columns[idx]);
                    }
                    else
                    {
                        sql.AppendFormat("[{0}] ", columns[idx]);
                    }
                    sql.Append(newLine);
                }
            }
            else
            {
                sql.Append(tab);
                sql.Append("* ");
                sql.Append(newLine);
            }

            sql.Append("FROM ");
            sql.Append(newLine);
            sql.Append(tab);
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sql.AppendFormat("[{0}].[{1}] ", nameSpace, table);
            }
            else
            {
                sql.AppendFormat("[{0}] ", table);
            }
            sql.Append(newLine);

            if (!string.IsNullOrEmpty(condition))
            {
                sql.Append(tab);
                sql.Append(tab);
                // A condition that already begins with "WHERE " (any case, current culture) is
                // used unchanged, so callers may pass either "id=1" or "WHERE id=1".
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sql.Append(condition);
                }
                else
                {
                    sql.AppendFormat("WHERE {0} ", condition);
                }
            }
            // This newline is appended whether or not there was a condition, so ORDER BY always
            // starts on its own line when LineBreaks is on.
            sql.Append(newLine);

            if (!string.IsNullOrEmpty(orderBy))
            {
                sql.Append(tab);
                sql.Append(tab);
                sql.Append(tab);
                // The leading space keeps ORDER BY apart from the preceding text when layout is
                // off. orderType is appended raw, so an empty value leaves only the column.
                sql.AppendFormat(" ORDER BY [{0}] {1}", orderBy, orderType);
            }
            return CreateCommand(sql.ToString());
        }

        /// <summary>
        /// values are placed into the statement as they are, so they must already be SQL literals,
        /// such as those built by GetColumnsAndValues. Columns {"a","b"} with values {"1","'x'"}
        /// and table "t" give "INSERT INTO [t] ([a], [b]) VALUES (1, 'x') ".
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns, string[] values)
        {
            string tab = (TabStops) ? "\t" : "";
            string newLine = (LineBreaks) ? "\n" : "";

            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("INSERT INTO ");
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sql.AppendFormat("[{0}].[{1}] (", nameSpace, table);
            }
            else
            {
                sql.AppendFormat("[{0}] (", table);
            }
            sql.Append(newLine);

            if (columns != null && columns.Length > 0)
            {
                for (int idx = 0; idx < columns.Length; idx++)
                {
                    sql.Append(tab);
                    if (idx + 1 < columns.Length)
                    {
                        sql.AppendFormat("[{0}], ", columns[idx]);
                    }
                    else
                    {
                        // The last column closes the parenthesis that was opened after the table
                        // name.
                        sql.AppendFormat("[{0}]) ", columns[idx]);
                    }
                    sql.Append(newLine);
                }
            }

            if (values != null && values.Length > 0)
            {
                sql.Append("VALUES (");
                sql.Append(newLine);
                for (int idx = 0; idx < values.Length; idx++)
                {
                    sql.Append(tab);
                    if (idx + 1 < values.Length)
                    {
                        sql.AppendFormat("{0}, ", values[idx]);
                    }
                    else
                    {
                        sql.AppendFormat("{0}) ", values[idx]);
                    }
                    sql.Append(newLine);
                }
            }
            return CreateCommand(sql.ToString());
        }

        /// <summary>
        /// Converts the parameters into bracketed column names and literal values, and the two
        /// arrays stay aligned by index.
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns)
        {
            GetColumnsAndValues(columns, out string[] cols, out string[] vals);
            return CreateCommand_INSERT(nameSpace, table, cols, vals);
        }

        /// <summary>
        /// Each column is paired with values at the same index, so values needs at least as many
        /// entries as columns, or the indexer throws IndexOutOfRangeException. With layout off,
        /// column "a", value "1", table "t" and condition "id=2" give "UPDATE [t]SET [a]=1 WHERE
        /// id=2".
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns, string[] values, string condition)
        {
            string tab = (TabStops) ? "\t" : "";
            string newLine = (LineBreaks) ? "\n" : "";

            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("UPDATE ");
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sql.AppendFormat("[{0}].[{1}]", nameSpace, table);
            }
            else
            {
                sql.AppendFormat("[{0}]", table);
            }
            sql.Append(newLine);

            if (columns != null && columns.Length > 0)
            {
                sql.Append(tab);
                sql.Append("SET ");
                sql.Append(newLine);
                for (int idx = 0; idx < columns.Length; idx++)
                {
                    sql.Append(tab);
                    if (idx + 1 < columns.Length)
                    {
                        sql.AppendFormat("[{0}]={1}, ", columns[idx], values?[idx]);
                    }
                    else
                    {
                        sql.AppendFormat("[{0}]={1} ", columns[idx], values?[idx]);
                    }
                    sql.Append(newLine);
                }
            }

            // The condition follows the space left after the last assignment, so no extra space is
            // written before WHERE.
            if (!string.IsNullOrEmpty(condition))
            {
                sql.Append(newLine);
                sql.Append(tab);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sql.Append(condition);
                }
                else
                {
                    sql.AppendFormat("WHERE {0}", condition);
                }
            }
            return CreateCommand(sql.ToString());
        }

        /// <summary>
        /// Converts the parameters first, so the column names and literal values reach the string
        /// overload already aligned.
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns, string condition)
        {
            GetColumnsAndValues(columns, out string[] cols, out string[] vals);
            return CreateCommand_UPDATE(nameSpace, table, cols, vals, condition);
        }

        /// <summary>
        /// With no condition, the statement deletes every row of the table.
        /// </summary>
        public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition)
        {
            string tab = (TabStops) ? "\t" : "";
            string newLine = (LineBreaks) ? "\n" : "";

            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sql.AppendFormat("DELETE FROM [{0}].[{1}]", nameSpace, table);
            }
            else
            {
                sql.AppendFormat("DELETE FROM [{0}]", table);
            }
            if (!string.IsNullOrEmpty(condition))
            {
                sql.Append(newLine);
                sql.Append(tab);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sql.Append(condition);
                }
                else
                {
                    // The table text has no trailing space here, so the space before WHERE is
                    // written explicitly.
                    sql.AppendFormat(" WHERE {0}", condition);
                }
            }
            return CreateCommand(sql.ToString());
        }

        public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sql.AppendFormat("DROP TABLE [{0}].[{1}]", nameSpace, table);
            }
            else
            {
                sql.AppendFormat("DROP TABLE [{0}]", table);
            }
            return CreateCommand(sql.ToString());
        }

        /// <summary>
        /// additionalConfig is appended verbatim after the bracketed name. With layout on, it is
        /// first preceded by a newline and a tab, following format slots {2}{3}{1}.
        /// </summary>
        public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig)
        {
            string tab = (TabStops) ? "\t" : "";
            string newLine = (LineBreaks) ? "\n" : "";

            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(additionalConfig))
            {
                sql.AppendFormat("CREATE DATABASE [{0}] {2}{3}{1}", database, additionalConfig, newLine, tab);
            }
            else
            {
                sql.AppendFormat("CREATE DATABASE [{0}]", database);
            }
            return CreateCommand(sql.ToString());
        }

        public override ICommand CreateCommand_DROP_DB(string database)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.AppendFormat("DROP DATABASE [{0}]", database);
            return CreateCommand(sql.ToString());
        }

        /// <summary>
        /// parameters must not be null, because its Length is read without a check. An empty array
        /// gives "CREATE TABLE [t] ()". Each column prints as " [Name] type", or " [Name] type(n)"
        /// when DataLength is not 0, for example " [Label] varchar(50)".
        /// </summary>
        public override ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
        {
            string tab = (TabStops) ? "\t" : "";
            string newLine = (LineBreaks) ? "\n" : "";

            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("CREATE TABLE ");
            if (string.IsNullOrEmpty(nameSpace))
            {
                sql.AppendFormat("[{0}] ", table);
            }
            else
            {
                sql.AppendFormat("[{0}].[{1}] ", nameSpace, table);
            }
            sql.Append(newLine);
            sql.Append("(");
            for (int idx = 0; idx < parameters.Length; idx++)
            {
                ICommandParameter param = parameters[idx];

                // The comma comes before every column except the first, so the list never ends
                // with a stray separator.
                if (idx > 0)
                {
                    sql.Append(", ");
                }
                sql.Append(newLine);
                sql.Append(tab);
                sql.AppendFormat(" [{0}] ", param.Name);
                if (param.Type.DataLength == 0)
                {
                    sql.Append(param.Type.ColumnTypeName);
                }
                else
                {
                    sql.AppendFormat("{0}({1})", param.Type.ColumnTypeName, param.Type.DataLength);
                }

                // Any non-empty text form of Data is appended after the type as extra column
                // definition text.
                if (!string.IsNullOrEmpty(param.Data?.ToString()))
                {
                    sql.Append(" " + param.Data.ToString());
                }
            }
            sql.Append(newLine);
            sql.Append(")");
            return CreateCommand(sql.ToString());
        }

        /// <summary>
        /// Uses the base class formatting for date values without change.
        /// </summary>
        public override string GetDateTimeString(DateTime dt) => base.GetDateTimeString(dt);

        /// <summary>
        /// The bracket pair and the "0x{0}" pattern match the identifier quoting and the
        /// hexadecimal binary literal form that this class writes.
        /// </summary>
        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            return new SQLCmdSyntaxItems("[", "]", "", "0x{0}");
        }

        /// <summary>
        /// Builds two lists in step: one column name per parameter and, in most branches, one SQL
        /// literal. The branch is chosen by the string in param.Type.DataType, so nameof(Char)
        /// matches "Char", and the byte array case must be matched by the literal "Byte[]".
        /// </summary>
        protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
        {
            List<string> values_ = new List<string>();
            List<string> columns_ = new List<string>();
            foreach (ICommandParameter param in parameter)
            {
                columns_.Add(param.Name);

                switch (param.Type.DataType)
                {
                    case nameof(Char):
                    case nameof(String):
                        // Text types are always quoted, and a null Data value becomes the empty
                        // literal ''.
                        values_.Add(QuoteLiteral(param.Data as string));
                        break;

                    case nameof(DateTime):
                        if (param.Data == null)
                        {
                            values_.Add("NULL");
                        }
                        else if (param.Data.GetType() == typeof(string))
                        {
                            // These two keywords are only recognised as an exact, case-sensitive
                            // match. They are written unquoted so that SQL Server evaluates them,
                            // while any other string is quoted as a literal.
                            if (((param.Data as string) == "CURRENT_TIMESTAMP") || ((param.Data as string) == "CURRENT_DATE"))
                            {
                                values_.Add((param.Data as string) ?? "");
                            }
                            else
                            {
                                values_.Add(QuoteLiteral(param.Data as string));
                            }
                        }
                        else if (param.Data is DateTime?)
                        {
                            DateTime value = (DateTime)(param.Data as DateTime?);
                            // The format keeps only whole seconds, so any fractional part of the
                            // DateTime is dropped.
                            values_.Add("'" + value.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                        break;

                    case "Byte[]":
                        if (param.Data == null)
                        {
                            values_.Add("NULL");
                        }
                        else if (param.Data.GetType() == typeof(string))
                        {
                            // In dashed form, each segment that is exactly two characters long is
                            // copied as it is, and other segments are skipped. "0A-FF-1" becomes
                            // "0x0AFF".
                            if ((param.Data as string)?.Contains("-") == true)
                            {
                                string hexString = string.Empty;
                                string[] valueArray = (param.Data as string).Split('-');
                                for (int tmpIdx = 0; tmpIdx < valueArray.Length; tmpIdx++)
                                {
                                    string tmpValue = valueArray[tmpIdx];
                                    if (tmpValue.Length == 2)
                                    {
                                        hexString += tmpValue.Substring(0, 2);
                                    }
                                }
                                values_.Add(string.Format("0x{0}", hexString));
                            }
                            else
                            {
                                string hexString = string.Empty;
                                // Without dashes, the string is read in pairs of hex digits. Pairs
                                // that do not parse are skipped and an odd last character is
                                // ignored, so "0aZZf" becomes "0x0A" in upper case.
                                for (int n = 0; n + 1 < (param.Data as string).Length; n += 2)
                                {
                                    if (byte.TryParse((param.Data as string).Substring(n, 2), System.Globalization.NumberStyles.HexNumber, null, out byte hexValue))
                                    {
                                        hexString += hexValue.ToString("X2");
                                    }
                                }
                                values_.Add(string.Format("0x{0}", hexString));
                            }
                        }
                        else if (param.Data is Byte[])
                        {
                            // BitConverter.ToString gives dash-separated upper-case pairs such as
                            // "0A-FF", which become "0x0AFF". An empty array gives just "0x".
                            values_.Add("0x" + BitConverter.ToString(param.Data as Byte[]).Replace("-", ""));
                        }
                        else
                        {
                            continue;
                        }
                        break;

                    case nameof(Boolean):
                        // A bool false becomes "False", which upper-cases to "FALSE" and gives 0.
                        // Null or empty text also gives 0. Any other text, including "0", gives 1.
                        if (param.Data == null
                            || string.IsNullOrEmpty(param.Data.ToString())
                            || (param.Data.ToString().ToUpper() == "FALSE"))
                        {
                            values_.Add("0");
                        }
                        else
                        {
                            values_.Add("1");
                        }
                        break;

                    default:
                        // A missing value becomes the number 0 instead of NULL.
                        if (string.IsNullOrEmpty(param.Data?.ToString()))
                        {
                            values_.Add("0");
                            break;
                        }
                        else
                        {
                            // The invariant culture keeps the decimal point fixed, so 1.5 is
                            // written as "1.5" on every machine locale.
                            values_.Add(Convert.ToString(param.Data, System.Globalization.CultureInfo.InvariantCulture));
                            break;
                        }
                }
            }

            columns = columns_.ToArray();
            values = values_.ToArray();
        }

        /// <summary>
        /// Doubles every single quote and then wraps the text in quotes, so it's becomes 'it''s'
        /// and null becomes ''.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
