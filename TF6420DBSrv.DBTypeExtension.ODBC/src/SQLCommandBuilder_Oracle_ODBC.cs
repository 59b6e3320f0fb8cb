/*
 * Turns generic table, column and condition requests into Oracle SQL text for an ODBC connection,
 * and hands each finished string to the inherited CreateCommand. The constructor first remaps the
 * inherited ColumnTypes entries to Oracle type names. Structured condition lists become a WHERE
 * string in CreateCondition, which then feeds the string-based SELECT. Parameter arrays become
 * literal value strings in GetColumnsAndValues before they reach the string-based INSERT and
 * UPDATE. Row limits use ROWNUM, and the query is wrapped in an outer SELECT when ordering is also
 * requested; the inherited TabStops and LineBreaks flags only add tabs and newlines.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    /// <summary>
    /// TF6420DBSrv.DBTypeExtension.ODBC.SQLCommandBuilder_Oracle_ODBC
    /// </summary>
    public class SQLCommandBuilder_Oracle_ODBC : SQLCommandBuilder_ODBC
    {
        /// <summary>
        /// Overwrites entries of the inherited ColumnTypes array, indexed by the ColumnType enum
        /// value. Bit becomes CHAR(1), which is why booleans are written and compared as 1 or 0
        /// further down.
        /// </summary>
        public SQLCommandBuilder_Oracle_ODBC()
            : base()
        {
            ColumnTypes[(int)ColumnType.BigInt] = "NUMBER(19)";
            ColumnTypes[(int)ColumnType.Integer] = "NUMBER(10)";
            ColumnTypes[(int)ColumnType.SmallInt] = "NUMBER(5)";
            ColumnTypes[(int)ColumnType.TinyInt] = "NUMBER(3)";
            ColumnTypes[(int)ColumnType.Bit] = "CHAR(1)";
            ColumnTypes[(int)ColumnType.Money] = "NUMBER(19, 4)";
            ColumnTypes[(int)ColumnType.Float] = "FLOAT(126)";
            ColumnTypes[(int)ColumnType.Real] = "FLOAT(53)";
            ColumnTypes[(int)ColumnType.DateTime] = "DATE";
            ColumnTypes[(int)ColumnType.NText] = "VARCHAR2(255)";
            ColumnTypes[(int)ColumnType.NChar] = "CHAR";
            ColumnTypes[(int)ColumnType.Image] = "BLOB";
            ColumnTypes[(int)ColumnType.NVarChar] = "VARCHAR2";
            ColumnTypes[(int)ColumnType.Binary] = "BLOB";
            ColumnTypes[(int)ColumnType.VarBinary] = "BLOB";
            ColumnTypes[(int)ColumnType.Text_WStr] = "NVARCHAR2(255)";
            ColumnTypes[(int)ColumnType.Char_WStr] = "NCHAR";
            ColumnTypes[(int)ColumnType.VarChar_WStr] = "NVARCHAR2";
        }

        /// <summary>
        /// Builds a SELECT from a raw condition string. A maxRowCount of -1 means no limit. A value
        /// of 0 yields ROWNUM &lt;= 0, which returns no rows.
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
        {
            string tabs = this.TabStops ? "\t" : "";
            string breaks = this.LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();
            sb.Append($"SELECT {breaks}");
            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tabs);
                    if (i + 1 < columns.Length)
                        sb.Append($"{QuoteName(columns[i])}, ");
                    else
                        sb.Append($"{QuoteName(columns[i])} ");
                    sb.Append(breaks);
                }
            }
            else
            {
                sb.Append($"{tabs}* {breaks}");
            }
            sb.Append($"FROM {breaks}");
            sb.Append(tabs);
            if (!string.IsNullOrEmpty(nameSpace))
                sb.Append($"{QuoteName(nameSpace)}.{QuoteName(table)} ");
            else
                sb.Append($"{QuoteName(table)} ");
            sb.Append(breaks);
            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append($"{tabs}{tabs}");
                // With no ORDER BY, the ROWNUM limit can go straight into the WHERE clause. The
                // user condition is parenthesised so that an OR inside it cannot escape the AND.
                // For example, "a=1 OR b=2" with a limit of 5 becomes WHERE (a=1 OR b=2)  AND
                // ROWNUM <= 5.
                bool limitHere = maxRowCount > -1 && string.IsNullOrEmpty(orderBy);
                // A leading "WHERE " is matched case-insensitively and cut off by its six
                // characters, so the keyword is never doubled.
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    sb.Append(limitHere ? $"WHERE ({condition.Substring(6)}) " : condition);
                else
                    sb.Append(limitHere ? $"WHERE ({condition}) " : $"WHERE {condition} ");
                if (limitHere)
                    sb.Append($" AND ROWNUM <= {maxRowCount} ");
            }
            else if (maxRowCount > -1 && string.IsNullOrEmpty(orderBy))
                sb.Append($"WHERE ROWNUM <= {maxRowCount} ");
            
            sb.Append(breaks);
            if (!string.IsNullOrEmpty(orderBy))
            {
                sb.Append($"{tabs}{tabs}{tabs}");
                // orderBy is quoted as a single column name. orderType, such as ASC or DESC, is
                // appended verbatim.
                sb.Append($" ORDER BY {QuoteName(orderBy)} {orderType}");
                // ROWNUM is assigned before ORDER BY takes effect, so limiting the ordered query
                // directly would cut arbitrary rows. The finished ordered query is wrapped
                // instead: table T, orderBy ts and a limit of 10 give SELECT * FROM (SELECT * FROM
                // "T" ORDER BY "ts" ) WHERE ROWNUM <= 10, ignoring layout whitespace.
                if (maxRowCount > -1)
                {
                    string inner = sb.ToString();
                    sb.Clear();
                    sb.Append($"SELECT * FROM ({inner}) WHERE ROWNUM <= {maxRowCount}");
                }
            }

            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// A null or empty condition list leaves the condition string empty, so the string overload
        /// emits no WHERE clause.
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter>? condition, string? orderBy, string? orderType, int maxRowCount)
        {
            StringBuilder sbCondition = new StringBuilder();

            if (condition is not null && condition.Count > 0)
                this.CreateCondition("WHERE ", condition, sbCondition);

            return this.CreateCommand_SELECT(nameSpace, table, columns, sbCondition.ToString(), orderBy, orderType, maxRowCount);
        }

        /// <summary>
        /// Appends begin and then the entries joined by OR, recursing for each entry's
        /// SQLConditions with " AND " as the prefix. SQLConditions is read on every entry, so it
        /// must not be null. For example, [A=1 with nested B&gt;2, C&lt;3] gives WHERE ("A" = 1 AND
        /// "B" &gt; 2 OR "C" &lt; 3), which SQL evaluates as (A AND B) OR C.
        /// </summary>
        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
        {
            bool isFirst = true;
            // Parentheses are added only when there is more than one entry or any nesting, so an
            // OR group stays together under an enclosing AND.
            bool needCurlys = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());

            sb.Append(begin);

            if (needCurlys)
                sb.Append("(");

            foreach (var condition in conditions)
            {
                if (!isFirst)
                    sb.Append(" OR ");
                else
                    isFirst = false;

                sb.Append(QuoteName(condition.Name));

                switch(condition.Operator)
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


                switch (condition.TypeID)
                {
                    case (int)ColumnType.TinyInt:
                    case (int)ColumnType.SmallInt:
                    case (int)ColumnType.Integer:
                    case (int)ColumnType.BigInt:
                        // Integer types are checked by FormatIntegerValue before being written
                        // unquoted.
                        sb.Append(FormatIntegerValue(condition.Value));
                        break;
                    case (int)ColumnType.Bit:
                    case (int)ColumnType.Real:
                    case (int)ColumnType.Float:
                    case (int)ColumnType.Money:
                        // Bit goes through the numeric path so that a boolean value compares as 1
                        // or 0.
                        sb.Append(FormatNumericValue(condition.Value));
                        break;
                    case (int)ColumnType.NText:
                    case (int)ColumnType.NVarChar:
                    case (int)ColumnType.NChar:
                    case (int)ColumnType.DateTime:
                    case (int)ColumnType.Char_WStr:
                    case (int)ColumnType.Text_WStr:
                    case (int)ColumnType.VarChar_WStr:
                        // Text and DateTime values are written as quoted literals with embedded
                        // single quotes doubled. For example, O'Brien becomes 'O''Brien', and a
                        // null value becomes ''.
                        sb.Append($"'{condition.Value?.ToString()?.Replace("'", "''")}'");
                        break;
                }

                if (condition.SQLConditions.Count > 0)
                {
                    CreateCondition(" AND ", condition.SQLConditions, sb);
                }
            }

            if (needCurlys)
                sb.Append(")");
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any embedded double quote, so a"b becomes
        /// "a""b". A null name yields "".
        /// </summary>
        private static string QuoteName(string? name) => $"\"{name?.Replace("\"", "\"\"")}\"";

        /// <summary>
        /// Returns the text unchanged if it is empty or parses as a long with the invariant
        /// culture. So "42" and "-7" pass, while "4.2" or "12abc" throw ArgumentException. A null
        /// value gives an empty string.
        /// </summary>
        private static string FormatIntegerValue(object? value)
        {
            string text = value?.ToString() ?? string.Empty;
            if (text.Length == 0 || long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                return text;
            throw new ArgumentException($"Invalid integer value '{text}'.", nameof(value));
        }

        /// <summary>
        /// value must not be null, because ToString is called on it directly. A comma is turned
        /// into a dot first, so "1,5" is accepted as 1.5. NumberStyles.Float also accepts exponents
        /// such as "1e3".
        /// </summary>
        private static string FormatNumericValue(object value)
        {
            string text = value.ToString().Replace(",", ".");
            // A boolean is compared as 1 or 0, the form INSERT writes into the CHAR(1) column.
            if (bool.TryParse(text, out bool flag))
                return flag ? "1" : "0";
            if (text.Length == 0 || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return text;
            throw new ArgumentException($"Invalid numeric value '{text}'.", nameof(value));
        }

        /// <summary>
        /// Values are inserted verbatim, so each must already be a valid SQL literal, as
        /// GetColumnsAndValues produces. The closing parenthesis of the column list is written
        /// after the last column.
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
        {
            string tabs = this.TabStops ? "\t" : "";
            string breaks = this.LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();
            sb.Append("INSERT INTO ");
            if (!string.IsNullOrEmpty(nameSpace))
                sb.Append($"{QuoteName(nameSpace)}.{QuoteName(table)} (");
            else
                sb.Append($"{QuoteName(table)} (");
            sb.Append(breaks);
            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tabs);
                    if (i + 1 < columns.Length)
                        sb.Append($"{QuoteName(columns[i])}, ");
                    else
                        sb.Append($"{QuoteName(columns[i])}) ");
                    sb.Append(breaks);
                }
            }
            if (values != null && values.Length > 0)
            {
                sb.Append($"VALUES (");
                sb.Append(breaks);
                for (int i = 0; i < values.Length; i++)
                {
                    sb.Append(tabs);
                    if (i + 1 < values.Length)
                        sb.Append($"{values[i]}, ");
                    else
                        sb.Append($"{values[i]}) ");
                    sb.Append(breaks);
                }
            }

            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Converts the parameters into quoted literal strings first, then reuses the string-based
        /// INSERT.
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
        {
            GetColumnsAndValues(columns, out var usedColumns, out var usedValues);

            return CreateCommand_INSERT(nameSpace, table, usedColumns, usedValues);
        }

        /// <summary>
        /// Values are matched to columns by position, so values needs at least as many entries as
        /// columns. Column names are quoted here, but values are written as given.
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
        {
            string tabs = this.TabStops ? "\t" : "";
            string breaks = this.LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE ");
            if (!string.IsNullOrEmpty(nameSpace))
                sb.Append($"{QuoteName(nameSpace)}.{QuoteName(table)}");
            else
                sb.Append(QuoteName(table));
            sb.Append(breaks);

            if (columns != null && columns.Length > 0)
            {
                sb.Append(tabs);
                sb.Append($"SET ");
                sb.Append(breaks);
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tabs);
                    if (i + 1 < columns.Length)
                        sb.Append($"{QuoteName(columns[i])}={values?[i]}, ");
                    else
                        sb.Append($"{QuoteName(columns[i])}={values?[i]} ");
                    sb.Append(breaks);
                }
            }

            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(breaks);
                sb.Append(tabs);
                // The case-insensitive check accepts "where x=1" as already prefixed.
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    sb.Append(condition);
                else
                    sb.Append($"WHERE {condition}");
            }

            return CreateCommand(sb.ToString());
        }

        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
        {
            GetColumnsAndValues(columns, out var usedColumns, out var usedValues);

            return CreateCommand_UPDATE(nameSpace, table, usedColumns, usedValues, condition);
        }

        /// <summary>
        /// With no condition, the statement deletes every row of the table.
        /// </summary>
        public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
        {
            string tabs = this.TabStops ? "\t" : "";
            string breaks = this.LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(nameSpace))
                sb.Append($"DELETE FROM {QuoteName(nameSpace)}.{QuoteName(table)}");
            else
                sb.Append($"DELETE FROM {QuoteName(table)}");
            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(breaks);
                sb.Append(tabs);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    sb.Append(condition);
                else
                    sb.Append($" WHERE {condition}");
            }

            return CreateCommand(sb.ToString());        
        }

        public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(nameSpace))
                sb.Append($"DROP TABLE {QuoteName(nameSpace)}.{QuoteName(table)}");
            else
                sb.Append($"DROP TABLE {QuoteName(table)}");

            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// additionalConfig is appended verbatim after the quoted database name.
        /// </summary>
        public override ICommand CreateCommand_CREATE_DB(string database, string? additionalConfig = null)
        {
            string tabs = this.TabStops ? "\t" : "";
            string breaks = this.LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(additionalConfig))
                sb.Append($"CREATE DATABASE {QuoteName(database)} {breaks}{tabs}{additionalConfig}");
            else
                sb.Append($"CREATE DATABASE {QuoteName(database)}");

            return CreateCommand(sb.ToString());
        }

        public override ICommand CreateCommand_DROP_DB(string database)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"DROP DATABASE {QuoteName(database)}");

            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Any parameter whose Data contains IDENTITY, in any case, aborts with a placeholder
        /// command of type Unknown. An identity column needs a sequence and a trigger, which only
        /// the multi-command overload produces. When Data is a non-empty value, it must be a
        /// string, because it is cast to string here.
        /// </summary>
        public override ICommand CreateCommand_CREATE_TABLE(string? nameSpace, string table, ICommandParameter[] parameters)
        {
            string tabs = this.TabStops ? "\t" : "";
            string breaks = this.LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE ");
            if (string.IsNullOrEmpty(nameSpace))
                sb.Append($"{QuoteName(table)} ");
            else
                sb.Append($"{QuoteName(nameSpace)}.{QuoteName(table)} ");
            sb.Append(breaks);
            sb.Append("(");
            for (int i = 0; i < parameters.Length; i++)
            {
                var param = parameters[i];

                if (i > 0)
                    sb.Append(", ");

                sb.Append(breaks);
                sb.Append(tabs);

                if (!string.IsNullOrEmpty(param.Data?.ToString()) && ((string)param.Data).ToUpper().IndexOf("IDENTITY") > -1)
                    return CreateCommand("[AUTOGENERATED SQL STATEMENT NOT SUPPORTED]", SQLCommandType.Unknown);

                sb.Append($" {QuoteName(param.Name)} ");

                // A length is appended only when DataLength is non-zero and the type is not BLOB.
                // For example, VARCHAR2 with length 80 becomes VARCHAR2(80), while BLOB never gets
                // a length.
                if (param.Type.DataLength == 0 || param.Type.ColumnTypeName == "BLOB")
                    sb.Append($"{param.Type.ColumnTypeName}");
                else
                    sb.Append($"{param.Type.ColumnTypeName}({param.Type.DataLength})");

                // Data is appended as raw column options, such as NOT NULL or DEFAULT clauses.
                if (!string.IsNullOrEmpty(param.Data?.ToString()))
                    sb.Append(" " + param.Data.ToString());
            }

            sb.Append(breaks);
            sb.AppendLine(")");

            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Returns the CREATE TABLE command, followed, when an identity column exists, by a
        /// sequence and then a trigger. The trigger comes last because it refers to both the table
        /// and the sequence. If several columns are marked IDENTITY, only the last one gets a
        /// trigger.
        /// </summary>
        public override ICommand[] CreateCommand_CREATE_TABLE(string? nameSpace, string table, ICommandParameter[] parameters, bool multiCmds)
        {
            string tabs = this.TabStops ? "\t" : "";
            string breaks = this.LineBreaks ? "\n" : "";
            var rst = new List<ICommand>();

            bool foundIdentity = false;
            string identityCol = string.Empty;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE ");
            if (string.IsNullOrEmpty(nameSpace))
                sb.Append($"{QuoteName(table)} ");
            else
                sb.Append($"{QuoteName(nameSpace)}.{QuoteName(table)} ");
            sb.Append(breaks);
            sb.Append("(");
            for (int i = 0; i < parameters.Length; i++)
            {
                var param = parameters[i];

                if (i > 0)
                    sb.Append(", ");

                sb.Append(breaks);
                sb.Append(tabs);

                if (!string.IsNullOrEmpty(param.Data?.ToString()) && ((string)param.Data).ToUpper().IndexOf("IDENTITY") > -1)
                {
                    // The identity column takes its type name without a length, and its IDENTITY
                    // text is replaced by NOT NULL ENABLE, since Oracle fills it through the
                    // trigger.
                    sb.Append($"{QuoteName(param.Name)} {param.Type.ColumnTypeName} NOT NULL ENABLE");
                    foundIdentity = true;
                    identityCol = param.Name;
                }
                else
                {
                    sb.Append($" {QuoteName(param.Name)} ");

                    if (param.Type.DataLength == 0 || param.Type.ColumnTypeName == "BLOB")
                        sb.Append($"{param.Type.ColumnTypeName}");
                    else
                        sb.Append($"{param.Type.ColumnTypeName}({param.Type.DataLength})");

                    if (!string.IsNullOrEmpty(param.Data?.ToString()))
                        sb.Append(" " + param.Data.ToString());
                }
            }

            sb.Append(breaks);
            sb.AppendLine(")");

            rst.Add(CreateCommand(sb.ToString()));

            if (foundIdentity)
            {
                string schemaPrefix = string.IsNullOrEmpty(nameSpace) ? "" : $"{QuoteName(nameSpace)}.";
                // The sequence name is the upper-cased table name plus _SEQ, left unquoted so
                // Oracle folds it to upper case. For example, table Log gives LOG_SEQ.
                rst.Add(CreateCommand($"CREATE SEQUENCE {schemaPrefix}{table.ToUpper()}_SEQ MINVALUE 1 MAXVALUE 9999999999999999999999999999 INCREMENT BY 1 START WITH 1 CACHE 20 NOORDER NOCYCLE"));

                sb.Clear();
                // Before each insert, the trigger writes the sequence's NEXTVAL into the identity
                // column, so inserts may omit that column. For example, table Log with column Id
                // gives trigger LOG_ID_TRG, which runs SELECT LOG_SEQ.NEXTVAL INTO :NEW."Id" FROM
                // DUAL.
                sb.AppendLine($"CREATE TRIGGER {schemaPrefix}{table.ToUpper()}_{identityCol.ToUpper()}_TRG BEFORE INSERT ON {schemaPrefix}{QuoteName(table)}");
                sb.AppendLine($"{tabs}FOR EACH ROW ");
                sb.AppendLine($"{tabs}BEGIN");
                sb.Append($"{tabs}{tabs}");
                sb.AppendLine($"SELECT {schemaPrefix}{table.ToUpper()}_SEQ.NEXTVAL INTO :NEW.{QuoteName(identityCol)} FROM DUAL;");
                sb.AppendLine($"{tabs}END;");

                rst.Add(CreateCommand(sb.ToString()));
            }

            return rst.ToArray();
        }

        /// <summary>
        /// Formats to second precision inside a TIMESTAMP literal, so fractional seconds are
        /// dropped.
        /// </summary>
        public override string GetDateTimeString(DateTime dt)
        {
            string rst = dt.ToString("yyyy-MM-dd HH:mm:ss");
            rst = $"TIMESTAMP '{rst}'";
            return rst;
        }

        /// <summary>
        /// Double quotes match QuoteName's identifier quoting, and the single-quoted pattern
        /// matches how text values are written here.
        /// </summary>
        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            return new SQLCmdSyntaxItems("\"", "\"", "", "'{0}'");
        }

        /// <summary>
        /// Produces parallel arrays of raw column names and SQL literal strings, choosing the
        /// literal form by the parameter's DataType name. Column names are quoted later by INSERT
        /// and UPDATE. parameter must not be null.
        /// </summary>
        protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
        {
            List<string> usedCol = new List<string>();
            List<string> usedVal = new List<string>();

            foreach (ICommandParameter param in parameter)
            {
                usedCol.Add(param.Name);
                switch (param.Type.DataType)
                {
                    case "String":
                        // Single quotes inside the string are doubled. Null data becomes ''.
                        usedVal.Add("'" + (param.Data as string)?.Replace("'", "''") + "'");
                        continue;
                    case "DateTime":
                        // Defaults to the client's current time. Strings other than
                        // CURRENT_TIMESTAMP and CURRENT_DATE are used as given. A DateTime is
                        // reformatted, and any other data type keeps the current time.
                        string dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        if (param.Data?.GetType() == typeof(string))
                        {
                            if ((param.Data as string) != "CURRENT_TIMESTAMP" && (param.Data as string) != "CURRENT_DATE")
                                dt = param.Data as string;
                        }
                        else if ((param.Data as DateTime?).HasValue)
                            dt = (param.Data as DateTime?).Value.ToString("yyyy-MM-dd HH:mm:ss");

                        usedVal.Add($"TIMESTAMP '{dt?.Replace("'", "''")}'");
                        continue;
                    case "Byte[]":
                        // Null or string data is written as a quoted string. A byte array is
                        // written as quoted hex with the dashes removed, so bytes 0A and FF become
                        // '0AFF'.
                        if (param.Data is null || param.Data.GetType() == typeof(string))
                        {
                            usedVal.Add($"'{(param.Data as string)?.Replace("'", "''")}'");
                            continue;
                        }
                        else
                        {
                            if (param.Data is not null && param.Data is Byte[] bs)
                                usedVal.Add("'" + BitConverter.ToString(param.Data as Byte[]).Replace("-", "") + "'");
                            continue;
                        }
                    default:
                        // Empty or null data becomes 0, and a bool becomes 1 or 0. Other values
                        // are converted with the invariant culture, so 1.5 stays "1.5" rather than
                        // "1,5".
                        if (string.IsNullOrEmpty(param.Data?.ToString()))
                            usedVal.Add("0");
                        else
                            usedVal.Add(param.Data is bool bv ? (bv ? "1" : "0") : Convert.ToString(param.Data, CultureInfo.InvariantCulture));
                        continue;
                }
            }

            columns = usedCol.ToArray();
            values = usedVal.ToArray();
        }
    }
}
