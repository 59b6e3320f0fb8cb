/*
 * Generates Firebird SQL text for an ODBC connection and turns each generated statement into a
 * command through the base class's CreateCommand. The builder methods assemble text in a
 * StringBuilder and put identifiers in double quotes via EscapeIdentifier. Most of them also
 * insert tab and newline characters only when the inherited TabStops and LineBreaks flags are
 * true. The parameter-based overloads first turn ICommandParameter arrays or SQLConditionParameter
 * lists into names and literal strings (GetColumnsAndValues, CreateCondition), then delegate to
 * the string-based overloads. The constructor maps the generic ColumnType slots to Firebird type
 * names, and the multi-command CREATE TABLE adds generator and trigger statements for IDENTITY
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    /// <summary>
    /// Command builder for Firebird (ODBC)
    /// </summary>
    public class SQLCommandBuilder_Firebird_ODBC : SQLCommandBuilder_ODBC
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SQLCommandBuilder_Firebird_ODBC()
            :
            base()
        {
            // Overwrites entries of the inherited ColumnTypes table, indexed by the ColumnType
            // enum value, with Firebird type names. Bit is stored as CHAR(1), and TinyInt is
            // widened to SMALLINT.
            this.ColumnTypes[(int)ColumnType.BigInt] = "BIGINT";
            this.ColumnTypes[(int)ColumnType.Integer] = "INTEGER";
            this.ColumnTypes[(int)ColumnType.SmallInt] = "SMALLINT";
            this.ColumnTypes[(int)ColumnType.TinyInt] = "SMALLINT";
            this.ColumnTypes[(int)ColumnType.Bit] = "CHAR(1)";
            this.ColumnTypes[(int)ColumnType.Money] = "DECIMAL(18, 4)";
            this.ColumnTypes[(int)ColumnType.Float] = "DOUBLE PRECISION";
            this.ColumnTypes[(int)ColumnType.Real] = "FLOAT";
            this.ColumnTypes[(int)ColumnType.DateTime] = "TIMESTAMP";
            this.ColumnTypes[(int)ColumnType.NText] = "VARCHAR(255)";
            // The character types here carry no length. CREATE TABLE appends the length as
            // Name(DataLength) when a parameter's DataLength is non-zero, so VARCHAR with length
            // 50 becomes VARCHAR(50).
            this.ColumnTypes[(int)ColumnType.NChar] = "CHAR";
            this.ColumnTypes[(int)ColumnType.Image] = "BLOB";

            this.ColumnTypes[(int)ColumnType.NVarChar] = "VARCHAR";
            this.ColumnTypes[(int)ColumnType.Binary] = "BLOB";
            this.ColumnTypes[(int)ColumnType.VarBinary] = "BLOB";
            this.ColumnTypes[(int)ColumnType.Text_WStr] = "VARCHAR(255)";
            this.ColumnTypes[(int)ColumnType.Char_WStr] = "CHAR";
            this.ColumnTypes[(int)ColumnType.VarChar_WStr] = "VARCHAR";
        }

        /// <summary>
        /// Doubles embedded double quotes so the name can sit inside "..." delimiters, e.g. a"b
        /// becomes a""b. A null name stays null, and AppendFormat then writes it as an empty
        /// string.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Returns the text unchanged when it parses as a decimal under the invariant culture,
        /// which allows a sign, a decimal point and an exponent. So 3.5 or -1e3 go in as bare
        /// numbers. Anything else becomes a single-quoted literal with its quotes doubled, and null
        /// becomes ''.
        /// </summary>
        private static string FormatNumber(string value)
        {
            decimal number;
            if (Decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return value;
            return "'" + (value ?? String.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Creates a SELECT command with a given set of columns and a (optional) condition.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <param name="columns">Spalten Namen</param>
        /// <param name="condition">Bedingung</param>
        /// <param name="orderBy">Order By</param>
        /// <param name="orderType">Order Type</param>
        /// <param name="maxRowCount">Maximale Anzahl von Zeilen</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
        {
            // Both strings are empty unless formatting is switched on, so the same append sequence
            // yields either indented multi-line SQL or a single line.
            string tab = (this.TabStops == true) ? "\t" : "";
            string line = (this.LineBreaks == true) ? "\n" : "";
            
            StringBuilder cmd = new StringBuilder();
            cmd.Append("SELECT ");
            // Any non-negative count puts FIRST n directly after SELECT, e.g. maxRowCount 10 gives
            // SELECT FIRST 10. Zero is written as FIRST 0, and the default of -1 adds no limit.
            if (maxRowCount > -1)
                cmd.AppendFormat(@"FIRST {0} ", maxRowCount.ToString()); // Anzahl von Zeilen
            cmd.Append(line);
            if ((columns != null) && (columns.Length > 0))
            {
                for (int i = 0; i < columns.Length; ++i)
                {
                    cmd.Append(tab);
                    // Every column except the last is followed by a comma, e.g. {a, b} gives "a",
                    // "b" followed by a space before FROM.
                    if ((i + 1) < columns.Length)
                        cmd.AppendFormat(@"""{0}"", ", EscapeIdentifier(columns[i]));
                    else
                        cmd.AppendFormat(@"""{0}"" ", EscapeIdentifier(columns[i]));
                    cmd.Append(line);
                }
            }else
            {
                // A null or empty column array selects all columns with *.
                cmd.Append(tab);
                cmd.Append(@"* ");
                cmd.Append(line);
            }
           
            cmd.Append("FROM ");
            cmd.Append(line);
            cmd.Append(tab);
            // The table is qualified as "nameSpace"."table" when a namespace is given, and written
            // as just "table" otherwise.
            if (!String.IsNullOrEmpty(nameSpace))
                cmd.AppendFormat(@"""{0}"".""{1}"" ", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                cmd.AppendFormat(@"""{0}"" ", EscapeIdentifier(table));
            cmd.Append(line);
            if (!String.IsNullOrEmpty(condition))
            {
                cmd.Append(tab);
                cmd.Append(tab);
                // A condition that already starts with "WHERE " (in any case) is used verbatim;
                // otherwise WHERE is prepended. The condition text goes in as raw SQL, so it must
                // already be a complete expression.
                if (condition.StartsWith("WHERE ", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    cmd.Append(condition);
                }
                else
                {
                    cmd.AppendFormat("WHERE {0} ", condition);
                }
            }
            cmd.Append(line);
            if (!String.IsNullOrEmpty(orderBy))
            {
                cmd.Append(tab);
                cmd.Append(tab);
                cmd.Append(tab);
                // orderBy is quoted as a single identifier, so it must name exactly one column.
                // orderType, such as ASC or DESC, is appended as given; null writes nothing.
                cmd.AppendFormat(@" ORDER BY ""{0}"" {1}", EscapeIdentifier(orderBy), orderType);
            }
            
            return base.CreateCommand(cmd.ToString());
        }

        /// <summary>
        /// Creates a SELECT command with a given set of columns and a (optional) condition.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <param name="columns">Spalten Namen</param>
        /// <param name="condition">Bedingung</param>
        /// <param name="orderBy">Order By</param>
        /// <param name="orderType">Order Type</param>
        /// <param name="maxRowCount">Maximale Anzahl von Zeilen</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
        {
            // Renders the structured conditions into WHERE clause text and reuses the string
            // overload. With no conditions the string stays empty, so no WHERE clause is added.
            StringBuilder sb = new StringBuilder();
            if (condition != null && condition.Count > 0)
            {
                this.CreateCondition("WHERE ", condition, sb);
            }
            return this.CreateCommand_SELECT(nameSpace, table, columns, sb.ToString(), orderBy, orderType, maxRowCount);
        }

        /// <summary>
        /// Appends one level of a condition tree. The listed parameters are joined with OR, and
        /// each parameter's nested SQLConditions follow it as an AND group produced by recursion.
        /// For example, numeric a=1 with nested b&gt;2, followed by c&lt;3, gives WHERE ("a" = 1
        /// AND "b" &gt; 2 OR "c" &lt; 3).
        /// </summary>
        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
        {
            bool isFirstElement = true;
            // The group is bracketed when it has several entries or any nested ones. This keeps an
            // OR group together when it follows an AND, because AND binds more tightly than OR.
            bool braketsNeeded = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());
            sb.Append(begin);
            if (braketsNeeded)
                sb.Append("(");
            foreach (SQLConditionParameter conditionParameter in conditions)
            {
                if (isFirstElement)
                {
                    isFirstElement = false;
                }
                else
                {
                    sb.Append(" OR ");
                }
                sb.Append(String.Format("\"{0}\"", EscapeIdentifier(conditionParameter.Name)));

                // An operator outside these six cases writes nothing between the name and the
                // value.
                switch (conditionParameter.Operator)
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

                // TypeID decides how the value is written. IDs 0 to 3 go through FormatNumber as
                // they are. IDs 4 to 7 first have commas replaced by dots, so 3,5 becomes 3.5. IDs
                // 8 to 10, 12 and 15 to 17 become quoted literals with their quotes doubled. Any
                // other ID writes no value.
                switch (conditionParameter.TypeID)
                {
                    //Write Number
                    case 0:
                    case 1:
                    case 2:
                    case 3:
                        sb.Append(FormatNumber(Convert.ToString(conditionParameter.Value)));
                        break;
                    //Write formated Number (replace , with .)
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        sb.Append(FormatNumber(conditionParameter.Value.ToString().Replace(",", ".")));
                        break;
                    //Write String
                    case 8:
                    case 9:
                    case 10:
                    case 12:
                    case 15:
                    case 16:
                    case 17:
                        sb.Append("'" + Convert.ToString(conditionParameter.Value).Replace("'", "''") + "'");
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

                // Nested conditions are ANDed onto this parameter by recursion, and the same
                // bracketing rule applies at the nested level.
                if (conditionParameter.SQLConditions.Count > 0)
                {
                    this.CreateCondition(" AND ", conditionParameter.SQLConditions, sb);
                }
            }
            if (braketsNeeded)
                sb.Append(")");
        }

        /// <summary>
        /// Creates a INSERT command with a given set of columns and values.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <param name="columns">Spalten Namen</param>
        /// <param name="values">Zu setzende Werte</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
        {
            string tab = (this.TabStops == true) ? "\t" : "";
            string line = (this.LineBreaks == true) ? "\n" : "";

            StringBuilder cmd = new StringBuilder();
            
            cmd.Append("INSERT INTO ");
            if (!String.IsNullOrEmpty(nameSpace))
                cmd.AppendFormat(@"""{0}"".""{1}"" (", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                cmd.AppendFormat(@"""{0}"" (", EscapeIdentifier(table));
            cmd.Append(line);
           
            // Names are quoted and comma-separated, and the last one closes the list, e.g. "a",
            // "b") followed by a space.
            if ((columns != null) && (columns.Length > 0))
            {
                for (int i = 0; i < columns.Length; ++i)
                {
                    cmd.Append(tab);
                    if ((i + 1) < columns.Length)
                        cmd.AppendFormat(@"""{0}"", ", EscapeIdentifier(columns[i]));
                    else
                        cmd.AppendFormat(@"""{0}"") ", EscapeIdentifier(columns[i]));
                    cmd.Append(line);
                }
            }
            
            // Values are inserted exactly as given, so each must already be an SQL literal, such
            // as the strings GetColumnsAndValues produces. The last value closes the VALUES list.
            if ((values != null) && (values.Length > 0))
            {
                cmd.Append("VALUES (");
                cmd.Append(line);
                for(int i = 0; i < values.Length; ++i)
                {
                    cmd.Append(tab);
                    if ((i + 1) < values.Length)
                        cmd.AppendFormat("{0}, ", values[i]);
                    else
                        cmd.AppendFormat("{0}) ", values[i]);
                    cmd.Append(line);
                }
            }
           
            return base.CreateCommand(cmd.ToString());
        }
        /// <summary>
        /// Creates a INSERT command with a given set of parameters.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <param name="columns">Spalten Parameter</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
        {
            string[] cols, vals;
            // Produces the column names and matching SQL literal strings at equal indexes, then
            // builds the statement through the string overload.
            this.GetColumnsAndValues(columns, out cols, out vals);
            return this.CreateCommand_INSERT(nameSpace, table, cols, vals);
        }

        /// <summary>
        /// Creates an UPDATE command with a given set of coulumns and values.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <param name="columns">Spalten Namen</param>
        /// <param name="values">Zu setzende Werte</param>
        /// <param name="condition">Bedingung</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
        {
            string tab = (this.TabStops == true) ? "\t" : "";
            string line = (this.LineBreaks == true) ? "\n" : "";

            StringBuilder cmd = new StringBuilder();
            
            cmd.Append("UPDATE ");
            if (!String.IsNullOrEmpty(nameSpace))
                cmd.AppendFormat(@"""{0}"".""{1}""", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                cmd.AppendFormat(@"""{0}""", EscapeIdentifier(table));
            cmd.Append(line);
            
            // Each column is paired with the value at the same index, e.g. columns {a, b} with
            // values {1, 'x'} give SET "a"=1, "b"='x'. The values must already be SQL literals.
            if ((columns != null) && (columns.Length > 0))
            {
                cmd.Append(tab);
                cmd.Append("SET ");
                cmd.Append(line);
                for (int i = 0; i < columns.Length; ++i)
                {
                    cmd.Append(tab);
                    if ((i + 1) < columns.Length)
                        cmd.AppendFormat(@"""{0}""={1}, ", EscapeIdentifier(columns[i]), values?[i]);
                    else
                        cmd.AppendFormat(@"""{0}""={1} ", EscapeIdentifier(columns[i]), values?[i]);
                    cmd.Append(line);
                }
            }
            
            // The condition follows the same rule as in SELECT: text starting with "WHERE " is
            // used verbatim, otherwise WHERE is prepended.
            if (!String.IsNullOrEmpty(condition))
            {
                cmd.Append(line);
                cmd.Append(tab);
                if(condition.StartsWith("WHERE ", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    cmd.Append(condition);
                }
                else
                {
                    cmd.AppendFormat("WHERE {0}", condition);
                }
            }

            return base.CreateCommand(cmd.ToString());
        }
        /// <summary>
        /// Creates an UPDATE command with a given set of parameters.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <param name="columns">Spalten</param>
        /// <param name="condition">Bedingung</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
        {
            string[] cols, vals;
            this.GetColumnsAndValues(columns, out cols, out vals);
            return this.CreateCommand_UPDATE(nameSpace, table, cols, vals, condition);
        }

        /// <summary>
        /// Creates a DELETE command with a (optional) condition.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <param name="condition">Bedingung</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
        {
            string tab = (this.TabStops == true) ? "\t" : "";
            string line = (this.LineBreaks == true) ? "\n" : "";

            StringBuilder cmd = new StringBuilder();
            // Without a condition, the statement removes every row of the table.
            if (!String.IsNullOrEmpty(nameSpace))
                cmd.AppendFormat(@"DELETE FROM ""{0}"".""{1}""", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                cmd.AppendFormat(@"DELETE FROM ""{0}""", EscapeIdentifier(table));

            if (!String.IsNullOrEmpty(condition))
            {
                cmd.Append(line);
                cmd.Append(tab);
                // In the prepended branch, the space before WHERE separates it from the closing
                // quote of the table name when no line break is written.
                if(condition.StartsWith("WHERE ", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    cmd.Append(condition);
                }
                else
                {
                    cmd.AppendFormat(" WHERE {0}", condition);
                }
            }
            

            return base.CreateCommand(cmd.ToString());
        }

        /// <summary>
        /// Creates a DROP TABLE command.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            StringBuilder cmd = new StringBuilder();
            // The table is qualified by the namespace when one is given, as in the other builders.
            if (!String.IsNullOrEmpty(nameSpace))
                cmd.AppendFormat(@"DROP TABLE ""{0}"".""{1}""", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                cmd.AppendFormat(@"DROP TABLE ""{0}""", EscapeIdentifier(table));
            return base.CreateCommand(cmd.ToString());
        }
        /// <summary>
        /// Creates a CREATE DATABASE command.
        /// </summary>
        /// <param name="database">Ziel Datenbank</param>
        /// <param name="additionalConfig">Zusätzliche Anweisungen</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig = null)
        {
            string tab = (this.TabStops == true) ? "\t" : "";
            string line = (this.LineBreaks == true) ? "\n" : "";

            StringBuilder cmd = new StringBuilder();

            // Extra options follow the quoted name after a space, then the optional newline and
            // tab: placeholder 2 is the newline, 3 the tab and 1 the options text.
            if (!String.IsNullOrEmpty(additionalConfig))
                cmd.AppendFormat(@"CREATE DATABASE ""{0}"" {2}{3}{1}", EscapeIdentifier(database), additionalConfig, line, tab);
            else
                cmd.AppendFormat(@"CREATE DATABASE ""{0}""", EscapeIdentifier(database));

            return base.CreateCommand(cmd.ToString());
        }

        /// <summary>
        /// Creates a DROP DATABASE command.
        /// </summary>
        /// <param name="database">Ziel Datenbank</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_DROP_DB(string database)
        {
            StringBuilder cmd = new StringBuilder();
            cmd.AppendFormat(@"DROP DATABASE ""{0}""", EscapeIdentifier(database));

            return base.CreateCommand(cmd.ToString());
        }

        /// <summary>
        /// Creates a CREATE TABLE command.
        /// </summary>
        /// <param name="nameSpace">Database</param>
        /// <param name="table">Ziel Tabelle</param>
        /// <param name="parameters">Parameter List</param>
        /// <returns>Command</returns>
        public override ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
        {
            string tab = (this.TabStops == true) ? "\t" : "";
            string line = (this.LineBreaks == true) ? "\n" : "";

            StringBuilder cmd = new StringBuilder();
            cmd.Append("CREATE TABLE ");
            if (String.IsNullOrEmpty(nameSpace))
                cmd.AppendFormat(@"""{0}"" ", EscapeIdentifier(table));
            else
                cmd.AppendFormat(@"""{0}"".""{1}"" ", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            cmd.Append(line);
            cmd.Append("(");

            // Each column is written as "name" followed by its type name. A non-zero DataLength
            // adds the length in parentheses.
            for (int i = 0; i < parameters.Length; ++i)
            {
                ICommandParameter colParam = parameters[i];
                if (i > 0)
                    cmd.Append(", ");
                cmd.Append(line); cmd.Append(tab);
                cmd.AppendFormat(" \"{0}\" ", EscapeIdentifier(colParam.Name));
                if (colParam.Type.DataLength == 0)
                {
                    // A column whose Data text contains IDENTITY (in any case) ends the build and
                    // returns a placeholder CREATE command. This overload produces a single
                    // statement, while the multiCmds overload adds the generator and trigger such
                    // a column needs. Unlike that overload, this one never appends other Data
                    // text.
                    if (!String.IsNullOrEmpty(colParam.Data?.ToString()) && ((string)colParam.Data).ToUpper().IndexOf("IDENTITY") > -1)
                    {
                        return base.CreateCommand(@"[AUTOGENERATED SQL STATEMENT NOT SUPPORTED]", SQLCommandType.CREATE);
                    }
                    else
                        cmd.Append(colParam.Type.ColumnTypeName);
                }
                else // VARCHAR, CHAR
                    cmd.AppendFormat("{0}({1})", colParam.Type.ColumnTypeName, colParam.Type.DataLength);
            }

            cmd.Append(line);
            cmd.Append(");");
            
            return base.CreateCommand(cmd.ToString());
        }

        /// <summary>
        /// creates multiple commands to create a table with autoincremental columns
        /// </summary>
        /// <param name="nameSpace">Datenbank Tabelle</param>
        /// <param name="table">TabellenName</param>
        /// <param name="parameters">Parameter Liste</param>
        /// <param name="multiCmds">Gibt an, ob mehrere Commands erstellt werden</param>
        /// <returns>Commands</returns>
        public override ICommand[] CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters, bool multiCmds)
        {
            string tab = (this.TabStops == true) ? "\t" : "";
            string line = (this.LineBreaks == true) ? "\n" : "";

            // Collects the CREATE TABLE statement first. For each IDENTITY column it then adds
            // three commands: a generator, a reset of that generator to 0, and a BEFORE INSERT
            // trigger that fills the column when the inserted value is NULL.
            List<ICommand> cmds = new List<ICommand>();
            List<string> autoIncrs = new List<string>();

            StringBuilder cmd = new StringBuilder();
            cmd.Append("CREATE TABLE ");
            if (String.IsNullOrEmpty(nameSpace))
                cmd.AppendFormat(@"""{0}"" ", EscapeIdentifier(table));
            else
                cmd.AppendFormat(@"""{0}"".""{1}"" ", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            cmd.Append(line);
            cmd.Append("(");

            for (int i = 0; i < parameters.Length; ++i)
            {
                ICommandParameter colParam = parameters[i];
                if (i > 0)
                    cmd.Append(", ");
                cmd.Append(line); cmd.Append(tab);
                cmd.AppendFormat(" \"{0}\" ", EscapeIdentifier(colParam.Name));
                if (colParam.Type.DataLength == 0)
                {
                    // IDENTITY columns are remembered for the generator and trigger. Their type is
                    // still written, but the IDENTITY text is left out of the column definition.
                    if (!String.IsNullOrEmpty(colParam.Data?.ToString()) && ((string)colParam.Data).ToUpper().IndexOf("IDENTITY") > -1)
                    {
                        autoIncrs.Add(colParam.Name);
                    }
                    cmd.Append(colParam.Type.ColumnTypeName);
                }
                else // VARCHAR, CHAR
                    cmd.AppendFormat("{0}({1})", colParam.Type.ColumnTypeName, colParam.Type.DataLength);

                // Any other Data text, such as NOT NULL, is appended verbatim after the type.
                if (!String.IsNullOrEmpty(colParam.Data?.ToString()))
                {
                    if (((string)colParam.Data).ToUpper().IndexOf("IDENTITY") == -1)
                        cmd.Append(" " + colParam.Data.ToString());
                }
            }

            cmd.Append(line);
            cmd.Append(");");
            // The table statement comes first in the array, so the triggers created after it refer
            // to an existing table.
            cmds.Add(base.CreateCommand(cmd.ToString(), SQLCommandType.CREATE));

            // Names are derived from the table and the column: table T with column ID gives
            // generator "T_ID_GEN" and trigger "BI_T_ID". GEN_ID(..., 1) steps the generator by
            // one, so after SET ... TO 0 the first generated value is 1. The SET statement is
            // tagged as UPDATE, the others as CREATE.
            string tableName = EscapeIdentifier(table);
            foreach (string autoIncr in autoIncrs)
            {
                string columnName = EscapeIdentifier(autoIncr);
                cmds.Add(base.CreateCommand(String.Format("CREATE GENERATOR \"{0}_{1}_GEN\";\r\n", tableName, columnName), SQLCommandType.CREATE));
                cmds.Add(base.CreateCommand(String.Format("SET GENERATOR \"{0}_{1}_GEN\" TO 0;\r\n\r\n", tableName, columnName), SQLCommandType.UPDATE));
                cmds.Add(base.CreateCommand(String.Format(
"\r\n\r\nCREATE TRIGGER \"BI_{0}_{1}\" FOR \"{0}\" ACTIVE BEFORE INSERT POSITION 0 AS BEGIN IF (NEW.\"{1}\" IS NULL) THEN NEW.\"{1}\" = GEN_ID(\"{0}_{1}_GEN\", 1); END", tableName, columnName), SQLCommandType.CREATE));
            }

            return cmds.ToArray();
        }

        /// <summary>
        /// Create Datetimestring for Command
        /// </summary>
        /// <param name="dt">Datetime</param>
        /// <returns>string for command</returns>
        public override string GetDateTimeString(DateTime dt)
        {
            // Uses the inherited date format unchanged.
            return base.GetDateTimeString(dt);
        }

        /// <summary>
        /// Get Syntax Items
        /// </summary>
        /// <returns></returns>
        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            // Identifiers are delimited by a double quote on both sides. Binary literals use the
            // x'...' hex form, the same form GetColumnsAndValues writes for Byte[] data.
            return new SQLCmdSyntaxItems("\"", "\"", "", "x'{0}'"); // Quoted String Defined by ODBC
        }

        /// <summary>
        /// Transform Parameter to Column and Value Strings
        /// </summary>
        /// <param name="parameter">Parameter List</param>
        /// <param name="columns">Column Names</param>
        /// <param name="values">Values</param>
        protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
        {
            // Walks the parameters once, adding each name to columns and exactly one SQL literal
            // to values. The two arrays therefore stay the same length and aligned by index.
            // Type.DataType chooses the literal form.
            List<string> colnames = new List<string>();
            List<string> valuenames = new List<string>();

            foreach (ICommandParameter colParam in parameter)
            {
                colnames.Add(colParam.Name);

                switch (colParam.Type.DataType)
                {
                    case "String":
                        // Strings are single-quoted with embedded quotes doubled, e.g. it's
                        // becomes 'it''s'. Data that is null or not a string gives ''.
                        valuenames.Add("'" + (colParam.Data as String)?.Replace("'", "''") + "'");
                        break;
                    case "DateTime":
                        // A DateTime value becomes 'yyyy-MM-dd HH:mm:ss'. The strings
                        // CURRENT_TIMESTAMP and CURRENT_DATE pass through unquoted so the server
                        // evaluates them. Other strings are quoted as literals, and any other Data
                        // becomes NULL.
                        if (colParam.Data is DateTime?)
                            valuenames.Add("'" + ((colParam.Data as DateTime?) ?? default(DateTime)).ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        else if (colParam.Data is String)
                        {
                            if (colParam.Data as String != "CURRENT_TIMESTAMP" && colParam.Data as String != "CURRENT_DATE")
                                valuenames.Add("'" + (colParam.Data as String).Replace("'", "''") + "'");
                            else
                                valuenames.Add(colParam.Data as String);
                        }
                        else
                            valuenames.Add("NULL");
                        break;
                    case "Byte[]":
                        // Dash-separated hex such as 0A-FF-10 is joined into x'0AFF10', keeping
                        // only the two-character pieces. An undashed string is used directly only
                        // if it is non-empty, has an even length and contains only hex digits:
                        // 0AFF gives x'0AFF', and anything else gives NULL.
                        if ((colParam.Data as String) != null)
                        {
                            if ((colParam.Data as String).Contains("-"))
                            {
                                string hex = String.Empty;
                                string[] spl = (colParam.Data as String).Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < spl.Length; ++i)
                                {
                                    string s = spl[i];
                                    if (s.Length == "FF".Length)
                                        hex += s.Substring(0, "FF".Length);
                                }
                                valuenames.Add(string.Format(@"x'{0}'", hex));
                            }
                            else
                            {
                                if (
                                    ((colParam.Data as String).Length >= "FF".Length)
                                    && ((colParam.Data as String).Length % "FF".Length == 0)
                                    && (colParam.Data as String).All(Uri.IsHexDigit)
                                   )
                                {
                                    valuenames.Add(string.Format(@"x'{0}'", colParam.Data as String));
                                }
                                else
                                    valuenames.Add("NULL");
                            }
                        }else if (colParam.Data is byte[])
                        {
                            // A byte array is turned into hex by BitConverter.ToString with the
                            // dashes removed, e.g. {0x0A, 0xFF} gives x'0AFF'. Data of any other
                            // type is written as NULL.
                            valuenames.Add(string.Format(@"x'{0}'", BitConverter.ToString(colParam.Data as byte[]).Replace("-", "")));
                        }
                        else
                            valuenames.Add("NULL");
                        break;
                    default: 
                        // Other types are written in the invariant culture, so 3.5 keeps its dot
                        // whatever the current culture is. Null or empty Data is written as 0.
                        if (String.IsNullOrEmpty(colParam.Data?.ToString()))
                            valuenames.Add("0");
                        else
                            valuenames.Add(Convert.ToString(colParam.Data, CultureInfo.InvariantCulture));
                        break;
                };
            }
            columns = colnames.ToArray();
            values = valuenames.ToArray();
        }
    }
}
