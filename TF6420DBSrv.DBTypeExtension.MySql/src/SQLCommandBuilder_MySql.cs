/*
 * Turns table, column and value descriptions into MySQL statement text, and hands each finished
 * string to the inherited CreateCommand. CreateCmdParameterType maps an abstract ParameterType to
 * a MySQL column type, a .NET type name and a MySqlDbType. GetColumnsAndValues later uses that
 * type name to decide how each value is written as a literal for INSERT and UPDATE. Condition
 * lists become WHERE clauses through CreateCondition, which recurses for nested conditions. The
 * inherited TabStops and LineBreaks flags only change whitespace, and identifiers are wrapped in
 * backticks.
 */
using MySqlConnector;
using System;
using System.Linq;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TF6420DBSrv.DBTypeDefinition;


namespace TF6420DBSrv.DBTypeExtension.MySql
{
    /// <summary>
    /// MySQL flavour of SQLCommandBuilder. Its only state is the two readonly arrays below, so the
    /// builder methods can be called in any order and do not affect each other.
    /// </summary>
    public class SQLCommandBuilder_MySql : SQLCommandBuilder
    {

        /// <summary>
        /// Parallel to DBTypes: entry i here is the column type text and DBTypes[i] is the matching
        /// MySqlDbType. Both arrays have 18 entries, indexes 0 to 17.
        /// </summary>
        public readonly string[] ColumnTypes =
        {   // Index Typenname
            "BIGINT",           // 0 Int64
            "INT",           // 1 Int32
            "SMALLINT",           // 2 Int16
            "TINYINT",           // 3 SByte
            "TINYINT(1)",         // 4 Boolean
            "DECIMAL(18, 4)",            // 5 Decimal
            "DOUBLE",            // 6 Double
            "FLOAT",            // 7 Single
            "DATETIME",         // 8   DATETIME
            "TEXT",            // 9 String
            "CHAR",            // 10 Char
            "BLOB",            // 11 Byte[]
            "VARCHAR",       // 12 String utf8
            "BINARY",       // 13 Byte[]
            "VARBINARY",       // 14 Byte[]
            "TEXT",       // 15 String utf16
            "CHAR",       // 16 Char
            "VARCHAR",       // 17 String utf8
        };

        /// <summary>
        /// Must keep the same length and order as ColumnTypes, because the two arrays are read
        /// index by index.
        /// </summary>
        public readonly MySqlDbType[] DBTypes =
        {   // Index Typenname
            MySqlDbType.Int64,
            MySqlDbType.Int32,
            MySqlDbType.Int16,
            MySqlDbType.Byte,         // SByte
            MySqlDbType.Bit,
            MySqlDbType.Decimal,
            MySqlDbType.Double,
            MySqlDbType.Float,
            MySqlDbType.DateTime,
            MySqlDbType.Text,       // String
            MySqlDbType.VarChar,   // Char
            MySqlDbType.Blob,       // Byte[]
            MySqlDbType.VarChar,   // String, utf8
            MySqlDbType.Binary,       // Byte[]
            MySqlDbType.VarBinary,     // Byte[]
            MySqlDbType.Text,       // String, utf16
            MySqlDbType.VarChar,   // Char
            MySqlDbType.VarChar,   // String, utf8
        };


        /// <summary>
        /// Picks the MySQL column type text for a ParameterType and delegates to the overload
        /// below. Only ByteArray, VariableByteArray, String, WString and Structure forward the
        /// length; every other type drops it, so for example Int32 with length 10 still gives plain
        /// INT.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, int length = 0)
        {
            switch (type)
            {
                case ParameterType.Boolean:
                    // TINYINT(1) is the usual MySQL column for a boolean flag.
                    return CreateCmdParameterType(type, "TINYINT(1)");

                case ParameterType.Byte:
                    return CreateCmdParameterType(type, "TINYINT UNSIGNED");

                case ParameterType.SByte:
                    return CreateCmdParameterType(type, "TINYINT");

                case ParameterType.Int16:
                    return CreateCmdParameterType(type, "SMALLINT");

                case ParameterType.Int32:
                    return CreateCmdParameterType(type, "INT");

                case ParameterType.Int64:
                    return CreateCmdParameterType(type, "BIGINT");

                case ParameterType.UInt16:
                    return CreateCmdParameterType(type, "SMALLINT UNSIGNED");

                case ParameterType.UInt32:
                    return CreateCmdParameterType(type, "INT UNSIGNED");

                case ParameterType.UInt64:
                    return CreateCmdParameterType(type, "BIGINT UNSIGNED");

                case ParameterType.DateTime:
                    return CreateCmdParameterType(type, "DATETIME");

                case ParameterType.DateTime2:
                    // DateTime2 also gets a DATETIME column, but the overload below gives it the
                    // Timestamp db type.
                    return CreateCmdParameterType(type, "DATETIME");

                case ParameterType.Double64:
                    return CreateCmdParameterType(type, "DOUBLE");

                case ParameterType.Single32:
                    return CreateCmdParameterType(type, "FLOAT");

                case ParameterType.ByteArray:
                    return CreateCmdParameterType(type, "BINARY", length);

                case ParameterType.VariableByteArray:
                    return CreateCmdParameterType(type, "VARBINARY", length);

                case ParameterType.String:
                    return CreateCmdParameterType(type, "VARCHAR", length);

                case ParameterType.Text:
                    return CreateCmdParameterType(type, "TEXT");

                case ParameterType.Char:
                    return CreateCmdParameterType(type, "CHAR");

                case ParameterType.WString:
                    return CreateCmdParameterType(type, "VARCHAR", length);

                case ParameterType.Structure:
                    // Structure and Pointer get an empty column type; the overload below builds
                    // them without a column type string at all.
                    return CreateCmdParameterType(type, "", length);

                case ParameterType.Pointer:
                    return CreateCmdParameterType(type, "", 0);

                default:
                    return CreateCmdParameterType(type, "");
            }
        }
        /// <summary>
        /// Builds the CommandParameterType from the .NET type name, the MySqlDbType and the given
        /// column text. The .NET names produced here, such as "String", "Char", "DateTime" and
        /// "Byte[]", are the exact strings that GetColumnsAndValues switches on to quote values. A
        /// Boolean gives "Boolean", which falls to that method's default branch.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, string columntype, int length = 0)
        {
            switch (type)
            {
                case ParameterType.Boolean: return new CommandParameterType(typeof(bool).Name, MySqlDbType.Bool, columntype, 0);
                case ParameterType.Byte: return new CommandParameterType(typeof(byte).Name, MySqlDbType.UByte, columntype, 0);
                case ParameterType.SByte: return new CommandParameterType(typeof(sbyte).Name, MySqlDbType.Byte, columntype, 0);
                case ParameterType.Int16: return new CommandParameterType(typeof(short).Name, MySqlDbType.Int16, columntype, 0);
                case ParameterType.Int32: return new CommandParameterType(typeof(int).Name, MySqlDbType.Int32, columntype, 0);
                case ParameterType.Int64: return new CommandParameterType(typeof(long).Name, MySqlDbType.Int64, columntype, 0);
                case ParameterType.UInt16: return new CommandParameterType(typeof(ushort).Name, MySqlDbType.UInt16, columntype, 0);
                case ParameterType.UInt32: return new CommandParameterType(typeof(uint).Name, MySqlDbType.UInt32, columntype, 0);
                case ParameterType.UInt64: return new CommandParameterType(typeof(ulong).Name, MySqlDbType.UInt64, columntype, 0);
                case ParameterType.DateTime: return new CommandParameterType(typeof(DateTime).Name, MySqlDbType.DateTime, columntype, 0);
                case ParameterType.DateTime2: return new CommandParameterType(typeof(DateTime).Name, MySqlDbType.Timestamp, columntype, 0);
                case ParameterType.Double64: return new CommandParameterType(typeof(double).Name, MySqlDbType.Double, columntype, 0);
                case ParameterType.Single32: return new CommandParameterType(typeof(float).Name, MySqlDbType.Float, columntype, 0);
                // ByteArray uses the LongBlob db type even though its column text is BINARY.
                case ParameterType.ByteArray: return new CommandParameterType(typeof(byte[]).Name, MySqlDbType.LongBlob, columntype, length);
                case ParameterType.VariableByteArray: return new CommandParameterType(typeof(byte[]).Name, MySqlDbType.VarBinary, columntype, length);
                case ParameterType.String: return new CommandParameterType(typeof(string).Name, MySqlDbType.VarChar, columntype, length);
                // Text forwards length here. The first overload always calls with length 0 for
                // Text, and CREATE TABLE does not add a length to TEXT columns in any case.
                case ParameterType.Text: return new CommandParameterType(typeof(string).Name, MySqlDbType.LongText, columntype, length);
                case ParameterType.Char: return new CommandParameterType(typeof(char).Name, MySqlDbType.VarChar, columntype, length);
                // The utf16 character set is kept in AdditionalInfo, and CREATE TABLE appends it
                // after the column type, for example "VARCHAR(80) CHARACTER SET 'utf16'".
                case ParameterType.WString: return new CommandParameterType(typeof(string).Name, MySqlDbType.VarString, columntype, length) { AdditionalInfo = "CHARACTER SET 'utf16'" };

                // Structure and Pointer call a three-argument constructor, so the columntype
                // argument is not used for them.
                case ParameterType.Structure: return new CommandParameterType("Struct", MySqlDbType.JSON, length);
                case ParameterType.Pointer: return new CommandParameterType("Pointer", MySqlDbType.Set, 0);

                // Unknown types get an empty name and MySqlDbType.Null.
                default: return new CommandParameterType("", MySqlDbType.Null, 0);
            }
        }

        /// <summary>
        /// Builds a SELECT statement piece by piece. With LineBreaks and TabStops off, columns
        /// {"a","b"}, table "t", condition "x&gt;1", orderBy "a", orderType "DESC" and maxRowCount
        /// 10 give "SELECT `a`, `b` FROM `t` WHERE x&gt;1  ORDER BY `a` DESC LIMIT 10".
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
        {
            string tab = TabStops ? "\t" : "";
            string br = LineBreaks ? "\n" : "";
            System.Text.StringBuilder strB = new System.Text.StringBuilder();
            strB.Append("SELECT ");
            strB.Append(br);
            // A null or empty column list selects every column with *.
            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    strB.Append(tab);
                    // Every column except the last gets a trailing comma, so the list ends without
                    // a dangling separator.
                    if (i + 1 < columns.Length)
                        strB.AppendFormat("`{0}`, ", columns[i]);
                    else
                        strB.AppendFormat("`{0}` ", columns[i]);
                    strB.Append(br);
                }
            }
            else
            {
                strB.Append(tab);
                strB.Append("* ");
                strB.Append(br);
            }
            strB.Append("FROM ");
            strB.Append(br);
            strB.Append(tab);
            // The namespace, when given, becomes the schema qualifier, as in `db`.`t`.
            if (string.IsNullOrEmpty(nameSpace))
                strB.AppendFormat("`{0}` ", table);
            else
                strB.AppendFormat("`{0}`.`{1}` ", nameSpace, table);
            strB.Append(br);
            if (!string.IsNullOrEmpty(condition))
            {
                strB.Append(tab);
                strB.Append(tab);
                // A condition that already starts with "WHERE " (in any letter case) is used as
                // is. Otherwise the keyword is added, so callers may pass either form.
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    strB.Append(condition);
                else
                    strB.AppendFormat("WHERE {0} ", condition);
            }
            strB.Append(br);
            if (!string.IsNullOrEmpty(orderBy))
            {
                strB.Append(tab);
                strB.Append(tab);
                strB.Append(tab);
                // The leading space keeps ORDER BY apart from the condition when line breaks are
                // off. orderType is inserted raw, and a null orderType leaves just the column
                // name.
                strB.AppendFormat(" ORDER BY `{0}` {1}", orderBy, orderType);
            }
            // The default of -1 means no LIMIT. A value of 0 still writes "LIMIT 0", which returns
            // no rows.
            if (maxRowCount > -1)
            {
                strB.AppendFormat(" LIMIT {0}", maxRowCount.ToString());
            }
            return CreateCommand(strB.ToString());
        }

        /// <summary>
        /// Renders a structured condition list into a WHERE string and reuses the string overload.
        /// A null or empty list produces an empty string, so the query has no WHERE clause.
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
        {
            StringBuilder strCond = new StringBuilder();
            if (condition != null && condition.Count > 0)
            {
                CreateCondition("WHERE ", condition, strCond);
            }
            return CreateCommand_SELECT(nameSpace, table, columns, strCond.ToString(), orderBy, orderType, maxRowCount);
        }
        /// <summary>
        /// Appends the conditions in the list joined by OR. A condition's nested SQLConditions are
        /// joined to it with AND through a recursive call. Two flat conditions x &gt; 5 and y = 'a'
        /// give "WHERE (`x` &gt; 5 OR `y` = 'a')". A condition x &gt; 5 with one nested z = 1 gives
        /// "WHERE (`x` &gt; 5 AND `z` = 1)".
        /// </summary>
        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
        {
            bool first = true;
            // Parentheses are added when there is more than one condition or any condition has
            // nested ones. A single flat condition is written without them, as in " AND `z` = 1".
            bool bWrap = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());
            sb.Append(begin);
            if (bWrap) sb.Append("(");
            foreach (SQLConditionParameter c in conditions)
            {
                if (first)
                    first = false;
                else
                    sb.Append(" OR ");

                sb.Append($"`{c.Name}`");
                // An operator value not listed here adds nothing between the name and the value.
                switch (c.Operator)
                {
                    case SQLConditionParameter.ConditionOperator.GT:
                        sb.Append(" > ");
                        break;
                    case SQLConditionParameter.ConditionOperator.LT:
                        sb.Append(" < ");
                        break;
                    case SQLConditionParameter.ConditionOperator.EQ:
                        sb.Append(" = ");
                        break;
                    case SQLConditionParameter.ConditionOperator.GE:
                        sb.Append(" >= ");
                        break;
                    case SQLConditionParameter.ConditionOperator.LE:
                        sb.Append(" <= ");
                        break;
                    case SQLConditionParameter.ConditionOperator.Like:
                        sb.Append(" Like ");
                        break;
                }
                // TypeID decides how the value is written. Types 0 to 3 must already be plain
                // numbers, types 4 to 7 accept a decimal comma, and the listed text and date types
                // are escaped and quoted. Type IDs with no case, and 18 to 21, append nothing
                // after the operator.
                switch (c.TypeID)
                {
                    case  0:
                    case  1:
                    case  2:
                    case  3:
                        // With a null Value the ?. chain yields null, which ToNumericLiteral turns
                        // into an empty string and rejects. For these types "1,5" throws, while
                        // "15" passes.
                        sb.Append(ToNumericLiteral(c.Value?.ToString()));
                        break;
                    case  4:
                    case  5:
                    case  6:
                    case  7:
                        // The comma becomes a point first, so "1,5" becomes "1.5" and is accepted.
                        // "True" and "False" also pass through unchanged.
                        sb.Append(ToNumericLiteral(c.Value?.ToString().Replace(",", ".")));
                        break;
                    case  8:
                    case  9:
                    case 10:
                    case 12:
                    case 15:
                    case 16:
                    case 17:
                        // Convert.ToString turns a null Value into an empty string, giving ''.
                        // MySqlHelper.EscapeString escapes special characters before the single
                        // quotes are added.
                        sb.Append($"'{MySqlHelper.EscapeString(Convert.ToString(c.Value) ?? "")}'");
                        break;
                    case 18:
                        break;
                    case 19:
                        break;
                    case 20:
                        break;
                    case 21:
                        break;
                }
                // Nested conditions are joined to this one with AND, and wrapped in their own
                // parentheses when the wrap rule above applies to them.
                if (c.SQLConditions.Count > 0)
                    CreateCondition(" AND ", c.SQLConditions, sb);
            }
            if (bWrap) sb.Append(")");
        }

        /// <summary>
        /// Returns the trimmed text if it is a boolean word or a plain decimal number, otherwise
        /// throws ArgumentException. The pattern accepts an optional sign, digits with an optional
        /// fraction or a leading-point fraction, and an optional exponent: "-3", "2.", ".5" and
        /// "1e-3" pass, while "1,5", "0x1F" and "" throw.
        /// </summary>
        private static string ToNumericLiteral(string text)
        {
            string s = text?.Trim() ?? "";
            // The comparison ignores case, so "true", "TRUE" and "False" are all returned as
            // written.
            if (string.Equals(s, bool.TrueString, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, bool.FalseString, StringComparison.OrdinalIgnoreCase))
                return s;
            if (Regex.IsMatch(s, @"^[+-]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][+-]?[0-9]+)?$", RegexOptions.CultureInvariant))
                return s;
            throw new ArgumentException("Condition value is not a valid numeric value.");
        }


        /// <summary>
        /// Builds "INSERT INTO `t` (`a`, `b`) VALUES (1, 'x') " from parallel arrays. Values are
        /// inserted exactly as given, so they must already be SQL literals, such as those produced
        /// by GetColumnsAndValues.
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
        {
            string tab = TabStops ? "\t" : "";
            string br = LineBreaks ? "\n" : "";
            System.Text.StringBuilder strB = new System.Text.StringBuilder();
            strB.Append("INSERT INTO ");
            if (string.IsNullOrEmpty(nameSpace))
                strB.AppendFormat("`{0}` (", table);
            else
                strB.AppendFormat("`{0}`.`{1}` (", nameSpace, table);
            strB.Append(br);
            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    strB.Append(tab);
                    // The closing parenthesis of the column list is written only after the last
                    // column.
                    if (i + 1 < columns.Length)
                        strB.AppendFormat("`{0}`, ", columns[i]);
                    else
                        strB.AppendFormat("`{0}`) ", columns[i]);
                    strB.Append(br);
                }
            }
            if (values != null && values.Length > 0)
            {
                strB.Append("VALUES (");
                strB.Append(br);
                for (int i = 0; i < values.Length; i++)
                {
                    strB.Append(tab);
                    if (i + 1 < values.Length)
                        strB.AppendFormat("{0}, ", values[i]);
                    else
                        strB.AppendFormat("{0}) ", values[i]);
                    strB.Append(br);
                }
            }
            return CreateCommand(strB.ToString());
        }

        /// <summary>
        /// Converts the parameters into a column name array and a literal value array, then builds
        /// the INSERT from them.
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
        {
            GetColumnsAndValues(columns, out string[] cols, out string[] vals);
            return CreateCommand_INSERT(nameSpace, table, cols, vals);
        }

        /// <summary>
        /// Builds "UPDATE `t` SET `a`=1, `b`='x' WHERE ..." by pairing columns[i] with values[i],
        /// so values needs at least as many entries as columns. The condition is handled the same
        /// way as in SELECT.
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
        {
            string tab = TabStops ? "\t" : "";
            string br = LineBreaks ? "\n" : "";
            System.Text.StringBuilder strB = new System.Text.StringBuilder();
            strB.Append("UPDATE ");
            if (string.IsNullOrEmpty(nameSpace))
                strB.AppendFormat("`{0}` ", table);
            else
                strB.AppendFormat("`{0}`.`{1}` ", nameSpace, table);
            strB.Append(br);
            if (columns != null && columns.Length > 0)
            {
                strB.Append(tab);
                strB.Append("SET ");
                strB.Append(br);
                for (int i = 0; i < columns.Length; i++)
                {
                    strB.Append(tab);
                    if (i + 1 < columns.Length)
                        strB.AppendFormat("`{0}`={1}, ", columns[i], values?[i]);
                    else
                        strB.AppendFormat("`{0}`={1} ", columns[i], values?[i]);
                    strB.Append(br);
                }
            }
            if (!string.IsNullOrEmpty(condition))
            {
                strB.Append(br);
                strB.Append(tab);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    strB.Append(condition);
                else
                    strB.AppendFormat("WHERE {0}", condition);
            }
            return CreateCommand(strB.ToString());
        }

        /// <summary>
        /// Uses the same literal conversion as the INSERT overload, then builds the UPDATE.
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
        {
            GetColumnsAndValues(columns, out string[] cols, out string[] vals);
            return CreateCommand_UPDATE(nameSpace, table, cols, vals, condition);
        }

        /// <summary>
        /// Without a condition this deletes every row of the table. The condition follows the same
        /// rule as SELECT and UPDATE: a "WHERE " prefix is kept, otherwise one is added.
        /// </summary>
        public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
        {
            string tab = TabStops ? "\t" : "";
            string br = LineBreaks ? "\n" : "";
            System.Text.StringBuilder strB = new System.Text.StringBuilder();
            if (string.IsNullOrEmpty(nameSpace))
                strB.AppendFormat("DELETE FROM `{0}`", table);
            else
                strB.AppendFormat("DELETE FROM `{0}`.`{1}`", nameSpace, table);
            if (!string.IsNullOrEmpty(condition))
            {
                strB.Append(br);
                strB.Append(tab);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    strB.Append(condition);
                else
                    strB.AppendFormat(" WHERE {0}", condition);
            }
            return CreateCommand(strB.ToString());
        }

        public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            StringBuilder strB = new StringBuilder();
            if (string.IsNullOrEmpty(nameSpace))
                strB.AppendFormat("DROP TABLE `{0}`", table);
            else
                strB.AppendFormat("DROP TABLE `{0}`.`{1}`", nameSpace, table);
            return CreateCommand(strB.ToString());
        }

        /// <summary>
        /// additionalConfig is appended raw after the database name. For example, "CHARACTER SET
        /// utf8mb4" with formatting off gives "CREATE DATABASE `db` CHARACTER SET utf8mb4".
        /// </summary>
        public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig = null)
        {
            string tab = TabStops ? "\t" : "";
            string br = LineBreaks ? "\n" : "";
            string cmd;

            if (!string.IsNullOrEmpty(additionalConfig))
                cmd = $"CREATE DATABASE `{database}` {br}{tab}{additionalConfig}";
            else cmd = $"CREATE DATABASE `{database}`";
            return CreateCommand(cmd);
        }

        public override ICommand CreateCommand_DROP_DB(string database)
        {
            System.Text.StringBuilder strB = new System.Text.StringBuilder();
            strB.AppendFormat("DROP DATABASE `{0}`", database);
            return CreateCommand(strB.ToString());
        }

        /// <summary>
        /// Reports whether a column type takes a "(n)" length suffix. The check trims the text and
        /// ignores case, and only the six names listed count. "varchar" returns true, while "TEXT"
        /// and "TINYINT UNSIGNED" return false.
        /// </summary>
        private static bool MySqlTypeAcceptsLength(string columnTypeName)
        {
            if (string.IsNullOrEmpty(columnTypeName))
                return false;
            string t = columnTypeName.Trim().ToUpperInvariant();
            if (t == "CHAR" || t == "VARCHAR" || t == "BINARY" || t == "VARBINARY" || t == "NCHAR" || t == "NVARCHAR")
                return true;
            return false;
        }

        /// <summary>
        /// Writes one column definition per parameter. A parameter whose Data contains "IDENTITY"
        /// (in any case) becomes an AUTO_INCREMENT column, and adds a PRIMARY KEY clause that is
        /// appended after the last column.
        /// </summary>
        public override ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
        {
            string tab = TabStops ? "\t" : "";
            string br = LineBreaks ? "\n" : "";
            System.Text.StringBuilder strB = new System.Text.StringBuilder();
            strB.Append("CREATE TABLE ");
            if (string.IsNullOrEmpty(nameSpace))
                strB.AppendFormat("`{0}` ", table);
            else
                strB.AppendFormat("`{0}`.`{1}` ", nameSpace, table);

            strB.Append(br);
            strB.Append("(");
            string primaryKey = string.Empty;
            for (int i = 0; i < parameters.Length; i++)
            {
                ICommandParameter parameter = parameters[i];
                if (i > 0)
                    strB.Append(", ");

                strB.Append(br);
                strB.Append(tab);
                // The cast to string is only reached when Data's ToString is non-empty.
                if (!string.IsNullOrEmpty(parameter.Data?.ToString()) && ((string)parameter.Data).ToUpper().IndexOf("IDENTITY") > -1)
                {
                    strB.AppendFormat("`{0}` {1} NOT NULL AUTO_INCREMENT",
                        parameter.Name, parameter.Type.ColumnTypeName);
                    // This clause always uses a fixed "\n\n\t" layout, whatever LineBreaks and
                    // TabStops are set to, and the column name here is not backtick-quoted.
                    primaryKey += string.Format(",\n\n\t PRIMARY KEY ({0})", parameter.Name);
                }
                else
                {
                    strB.AppendFormat(" `{0}` ", parameter.Name);
                    // A length is written only when it is non-zero and the type accepts one.
                    // String with length 80 gives VARCHAR(80), while Text with length 80 stays
                    // TEXT.
                    if (parameter.Type.DataLength == 0
                        || !MySqlTypeAcceptsLength(parameter.Type.ColumnTypeName))
                        strB.Append(parameter.Type.ColumnTypeName);
                    else
                        strB.AppendFormat("{0}({1})", parameter.Type.ColumnTypeName, parameter.Type.DataLength);
                    if (!string.IsNullOrEmpty(parameter.Type.AdditionalInfo))
                        strB.Append(" " + parameter.Type.AdditionalInfo);
                    // Any non-identity Data text, such as "NOT NULL" or "DEFAULT 0", is appended
                    // verbatim as a column option.
                    if (!string.IsNullOrEmpty(parameter.Data?.ToString()))
                        strB.Append(" " + parameter.Data.ToString());
                }
            }
            if (!string.IsNullOrEmpty(primaryKey))
                strB.Append(primaryKey);
            strB.Append(br);
            strB.Append(")");
            return CreateCommand(strB.ToString());
        }

        /// <summary>
        /// Returns the base class result unchanged, with no MySQL-specific formatting.
        /// </summary>
        public override string GetDateTimeString(DateTime dt)
        {
            return base.GetDateTimeString(dt);
        }

        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            // Backtick is the opening and closing identifier quote, and "0x{0}" matches the hex
            // form that GetColumnsAndValues writes for binary values.
            return new SQLCmdSyntaxItems("`", "`", "", "0x{0}");
        }

        /// <summary>
        /// Turns each parameter into its column name and a SQL literal, keeping the two arrays in
        /// the same order. The literal form depends on Type.DataType, the .NET type name set by
        /// CreateCmdParameterType.
        /// </summary>
        protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
        {
            List<string> cols = new List<string>();
            List<string> vals = new List<string>();
            foreach (ICommandParameter cp in parameter)
            {
                cols.Add(cp.Name);
                switch (cp.Type.DataType)
                {
                    case "Char":
                    case "String":
                        // A Data value that is not a string becomes '' because "as string" yields
                        // null.
                        vals.Add("'" + MySqlHelper.EscapeString(cp.Data as string ?? "") + "'");
                        break;
                    case "DateTime":
                        if (cp.Data == null)
                            vals.Add("NULL");
                        else if (cp.Data.GetType() == typeof(string))
                        {
                            // These two keywords, matched exactly and case-sensitively, are left
                            // unquoted so MySQL evaluates them. Any other string is escaped and
                            // quoted.
                            if (cp.Data as string == "CURRENT_TIMESTAMP"
                                                    || cp.Data as string == "CURRENT_DATE")
                                vals.Add(cp.Data as string);
                            else
                                vals.Add("'" + MySqlHelper.EscapeString(cp.Data as string ?? "") + "'");
                        }
                        else
                        {
                            // A DateTime is written to whole seconds; any fractional part is
                            // dropped, so 12:30:05.750 becomes '...12:30:05'.
                            if (cp.Data is DateTime dt)
                                vals.Add("'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                        break;
                    case "Byte[]":
                        if (cp.Data == null)
                            vals.Add("NULL");
                        else if (cp.Data.GetType() == typeof(string))
                        {
                            // Dash-separated text keeps only the pieces that are exactly two hex
                            // digits. For example, "0A-FF-zz" gives 0x0AFF.
                            if ((cp.Data as string).Contains("-"))
                            {
                                string hexdata = string.Empty;
                                string[] bytes = (cp.Data as string).Split('-', StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < bytes.Length; i++)
                                {
                                    string b = bytes[i];
                                    if (b.Length == 2 && b.All(char.IsAsciiHexDigit))   // HEX-Bytes?
                                        hexdata += b.Substring(0, 2);
                                }
                                vals.Add(string.Format("0x{0}", hexdata));
                            }
                            else
                            {
                                string hexdata = string.Empty;
                                // Other text is read two characters at a time, skipping pairs that
                                // are not hex and ignoring an odd last character. For example,
                                // "0aff1" gives 0x0AFF, and an empty string gives "0x".
                                for (int n = 0; n + 1 < (cp.Data as string).Length; n += 2)
                                {
                                    if (byte.TryParse((cp.Data as string).Substring(n, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
                                        hexdata += b.ToString("X2");
                                }
                                vals.Add(string.Format("0x{0}", hexdata));
                            }
                        }
                        else if (cp.Data is byte[])
                        {
                            // BitConverter gives "0A-FF" for {0x0A, 0xFF}; removing the dashes
                            // gives 0x0AFF.
                            vals.Add("0x" + BitConverter.ToString(cp.Data as byte[]).Replace("-", ""));
                        }
                        break;
                    default:
                        // Numbers and other values are formatted with the invariant culture, so
                        // 1.5 is written as "1.5" in every locale. A null or empty value becomes
                        // 0.
                        if (!string.IsNullOrEmpty(cp.Data?.ToString()))
                            vals.Add(Convert.ToString(cp.Data, System.Globalization.CultureInfo.InvariantCulture));
                        else
                            vals.Add("0");
                        break;
                }
            }
            columns = cols.ToArray();
            values = vals.ToArray();
        }
    }
}
