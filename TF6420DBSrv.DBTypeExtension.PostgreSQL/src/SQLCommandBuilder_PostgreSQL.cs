/*
 * Builds PostgreSQL SQL text and parameter type descriptions for the database server's generic
 * command builder. CreateCmdParameterType maps each ParameterType to a PostgreSQL column type
 * name, an NpgsqlDbType and a .NET type name. GetColumnsAndValues later switches on that .NET type
 * name to turn parameter values into SQL literals for the INSERT and UPDATE overloads. The SELECT
 * overload that takes a condition list renders its WHERE clause through the recursive
 * CreateCondition and then reuses the string-based SELECT. Every builder quotes identifiers with
 * QuoteIdentifier, reads the inherited TabStops and LineBreaks flags for layout, and passes the
 * finished text to CreateCommand.
 */
namespace TF6420DBSrv.DBTypeExtension.PostgreSQL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TF6420DBSrv.DBTypeDefinition;
    using NpgsqlTypes;

    /// <summary>
    /// PostgreSQL flavour of SQLCommandBuilder. It overrides the type mapping and each command
    /// builder, and keeps two parallel type tables at the end.
    /// </summary>
    public class SQLCommandBuilder_PostgreSQL : SQLCommandBuilder
    {
        #region SQL Parameter Functions
        /// <summary>
        /// Picks the PostgreSQL column type name for a ParameterType and forwards it to the
        /// three-argument overload. Numeric, boolean and timestamp types always get length 0, so
        /// CREATE_TABLE never adds a "(n)" suffix to them. Only the byte-array, string, char,
        /// structure and default cases pass the caller's length through.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, int length = 0)
        {
            switch (type)
            {
                case ParameterType.Boolean: return CreateCmdParameterType(type, "boolean", 0);
                // PostgreSQL has no one-byte integer type, so Byte and SByte are widened to
                // smallint.
                case ParameterType.Byte: return CreateCmdParameterType(type, "smallint", 0);
                case ParameterType.SByte: return CreateCmdParameterType(type, "smallint", 0);
                case ParameterType.Int16: return CreateCmdParameterType(type, "smallint", 0);
                case ParameterType.Int32: return CreateCmdParameterType(type, "integer", 0);
                case ParameterType.Int64: return CreateCmdParameterType(type, "bigint", 0);
                // Unsigned types map to the signed type of the same width, e.g. UInt16 to smallint
                // and UInt32 to integer.
                case ParameterType.UInt16: return CreateCmdParameterType(type, "smallint", 0);
                case ParameterType.UInt32: return CreateCmdParameterType(type, "integer", 0);
                case ParameterType.UInt64: return CreateCmdParameterType(type, "bigint", 0);
                case ParameterType.DateTime: return CreateCmdParameterType(type, "timestamp without time zone", 0);
                case ParameterType.DateTime2: return CreateCmdParameterType(type, "timestamp without time zone", 0);
                case ParameterType.Double64: return CreateCmdParameterType(type, "double precision", 0);
                case ParameterType.Single32: return CreateCmdParameterType(type, "real", 0);
                case ParameterType.ByteArray: return CreateCmdParameterType(type, "bytea", length);
                case ParameterType.VariableByteArray: return CreateCmdParameterType(type, "bytea", length);
                case ParameterType.String: return CreateCmdParameterType(type, "varchar", length);
                case ParameterType.Text: return CreateCmdParameterType(type, "text", length);
                case ParameterType.Char: return CreateCmdParameterType(type, "character", length);
                case ParameterType.WString: return CreateCmdParameterType(type, "varchar", length);
                // Structure, Pointer and unknown types get an empty column type name, which
                // CREATE_TABLE would emit as is.
                case ParameterType.Structure: return CreateCmdParameterType(type, "", length);
                case ParameterType.Pointer: return CreateCmdParameterType(type, "", 0);
                default: return CreateCmdParameterType(type, "", length);
            }
        }
        /// <summary>
        /// Builds the CommandParameterType from a .NET type name, an NpgsqlDbType, the given column
        /// type name and a length. The .NET name comes from Type.Name, e.g. "Int32", "String",
        /// "DateTime" or "Byte[]". GetColumnsAndValues switches on these exact strings, so changing
        /// one changes how values are rendered. The column type is passed through unchanged, so a
        /// caller can override the name chosen by the other overload.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, string columnType, int length)
        {
            switch (type)
            {
                case ParameterType.Boolean: return new CommandParameterType(typeof(bool).Name, NpgsqlDbType.Boolean, columnType, 0);
                case ParameterType.Byte: return new CommandParameterType(typeof(byte).Name, NpgsqlDbType.Smallint, columnType, 0);
                case ParameterType.SByte: return new CommandParameterType(typeof(sbyte).Name, NpgsqlDbType.Smallint, columnType, 0);
                case ParameterType.Int16: return new CommandParameterType(typeof(short).Name, NpgsqlDbType.Smallint, columnType, 0);
                case ParameterType.Int32: return new CommandParameterType(typeof(int).Name, NpgsqlDbType.Integer, columnType, 0);
                case ParameterType.Int64: return new CommandParameterType(typeof(long).Name, NpgsqlDbType.Bigint, columnType, 0);
                case ParameterType.UInt16: return new CommandParameterType(typeof(ushort).Name, NpgsqlDbType.Smallint, columnType, 0);
                case ParameterType.UInt32: return new CommandParameterType(typeof(uint).Name, NpgsqlDbType.Integer, columnType, 0);
                case ParameterType.UInt64: return new CommandParameterType(typeof(ulong).Name, NpgsqlDbType.Bigint, columnType, 0);
                case ParameterType.DateTime: return new CommandParameterType(typeof(DateTime).Name, NpgsqlDbType.Timestamp, columnType, 0);
                case ParameterType.DateTime2: return new CommandParameterType(typeof(DateTime).Name, NpgsqlDbType.Timestamp, columnType, 0);
                case ParameterType.Double64: return new CommandParameterType(typeof(double).Name, NpgsqlDbType.Double, columnType, 0);
                case ParameterType.Single32: return new CommandParameterType(typeof(float).Name, NpgsqlDbType.Real, columnType, 0);
                // typeof(byte[]).Name is "Byte[]", which matches the nameof(Byte) + "[]" case in
                // GetColumnsAndValues.
                case ParameterType.ByteArray: return new CommandParameterType(typeof(byte[]).Name, NpgsqlDbType.Bytea, columnType, length);
                case ParameterType.VariableByteArray: return new CommandParameterType(typeof(byte[]).Name, NpgsqlDbType.Bytea, columnType, length);
                case ParameterType.String: return new CommandParameterType(typeof(string).Name, NpgsqlDbType.Varchar, columnType, length);
                case ParameterType.Text: return new CommandParameterType(typeof(string).Name, NpgsqlDbType.Text, columnType, length);
                case ParameterType.Char: return new CommandParameterType(typeof(char).Name, NpgsqlDbType.Char, columnType, length);
                case ParameterType.WString: return new CommandParameterType(typeof(string).Name, NpgsqlDbType.Varchar, columnType, length);
                // Structures are described as Json and pointers as Refcursor. Their .NET names are
                // fixed strings rather than Type.Name values.
                case ParameterType.Structure: return new CommandParameterType("Struct", NpgsqlDbType.Json, columnType, length);
                case ParameterType.Pointer: return new CommandParameterType("Pointer", NpgsqlDbType.Refcursor, columnType, 0);
                // Unmapped types fall back to NpgsqlDbType.Unknown with length 0, whatever length
                // was given.
                default: return new CommandParameterType("", NpgsqlDbType.Unknown, columnType, 0);
            }
        }
        #endregion SQL Parameter Functions

        #region SQL Command Builder Funcitons - Advanced
        /// <summary>
        /// Builds a SELECT from raw parts. Columns and table are quoted, but condition and
        /// orderType are appended verbatim, so the caller must supply valid SQL for them. With
        /// TabStops and LineBreaks off, columns {"a","b"}, nameSpace "s", table "t", condition "x
        /// &gt; 1" and maxRowCount 10 give: SELECT "a", "b" FROM "s"."t" WHERE x &gt; 1  LIMIT 10.
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
        {
            // With the layout flags off, both separators are empty strings and the whole statement
            // is one line.
            var _t = (this.TabStops) ? "\t" : "";
            var _s = (this.LineBreaks) ? "\n" : "";
            var sb = new System.Text.StringBuilder();
            sb.Append("SELECT ");
            sb.Append(_s);

            // Every column except the last gets a trailing comma. A null or empty array selects
            // all columns with "*".
            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(_t);
                    if ((i + 1) < columns.Length)
                    {
                        sb.AppendFormat("{0}, ", QuoteIdentifier(columns[i]));
                    }
                    else
                    {
                        sb.AppendFormat("{0} ", QuoteIdentifier(columns[i]));
                    }
                    sb.Append(_s);
                }
            }
            else
            {
                sb.Append(_t);
                sb.Append("* ");
                sb.Append(_s);
            }

            sb.Append("FROM ");
            sb.Append(_s);

            sb.Append(_t);
            // The namespace is used as a schema qualifier only when it is non-empty; each part is
            // quoted separately.
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("{0}.{1} ", QuoteIdentifier(nameSpace), QuoteIdentifier(table));
            }
            else
            {
                sb.AppendFormat("{0} ", QuoteIdentifier(table));
            }
            sb.Append(_s);

            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(_t);
                sb.Append(_t);
                // A condition that already starts with "WHERE " (any case) is kept as is; this is
                // how the list-based overload passes its prebuilt clause. Otherwise the keyword is
                // added.
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append(condition);
                }
                else
                {
                    sb.AppendFormat("WHERE {0} ", condition);
                }
            }

            sb.Append(_s);
            if (!string.IsNullOrEmpty(orderBy))
            {
                sb.Append(_t);
                sb.Append(_t);
                sb.Append(_t);
                // orderBy is quoted as one identifier, so "a, b" would be read as a single column
                // name. orderType, e.g. "DESC", is not quoted. The leading space keeps ORDER BY
                // apart from a condition that ends without one.
                sb.AppendFormat(" ORDER BY {0} {1}", QuoteIdentifier(orderBy), orderType);
            }
            // The default of -1 means no LIMIT clause. A value of 0 produces LIMIT 0.
            if (maxRowCount > -1)
            {
                sb.AppendFormat(" LIMIT {0}", maxRowCount.ToString());
            }
            return this.CreateCommand(sb.ToString());
        }
        #endregion SQL Command Builder Funcitons - Advanced

        #region SQL Command Builder Functions - Simple
        /// <summary>
        /// Renders the condition list into a "WHERE ..." string and hands it to the string
        /// overload. That overload's StartsWith check then keeps it unchanged. A null or empty list
        /// gives an empty string, so no WHERE clause is added.
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
        {
            var sb_command = new System.Text.StringBuilder();
            if (condition != null && condition.Count() > 0)
            {
                CreateCondition("WHERE ", condition, sb_command);
            }
            return CreateCommand_SELECT(nameSpace, table, columns, sb_command.ToString(), orderBy, orderType, maxRowCount);
        }

        /// <summary>
        /// Appends one level of conditions. Siblings are joined with OR, and each condition's
        /// nested SQLConditions are appended after it with a leading " AND ", by recursion. Because
        /// AND binds tighter than OR, [A=1 with nested B&gt;2, C=3] renders as WHERE ("A" = '1' AND
        /// "B" &gt; '2' OR "C" = '3'), meaning (A AND B) OR C.
        /// </summary>
        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, System.Text.StringBuilder sb)
        {
            bool firstLine = true;
            // Parentheses are added only when there is more than one condition or some condition
            // has nested ones. A single plain condition renders without them.
            bool useClamps = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());
            sb.Append(begin);
            if (useClamps)
            {
                sb.Append("(");
            }

            foreach (var condition in conditions)
            {
                // No OR goes before the first condition; each later one is joined to the previous
                // condition with OR.
                if (firstLine) { firstLine = false; }
                else
                {
                    sb.Append(" OR ");
                }

                sb.Append(QuoteIdentifier(condition.Name));
                // An operator not listed here appends nothing between the name and the value.
                switch (condition.Operator)
                {
                    case SQLConditionParameter.ConditionOperator.GT: sb.Append(" > "); break;
                    case SQLConditionParameter.ConditionOperator.LT: sb.Append(" < "); break;
                    case SQLConditionParameter.ConditionOperator.EQ: sb.Append(" = "); break;
                    case SQLConditionParameter.ConditionOperator.GE: sb.Append(" >= "); break;
                    case SQLConditionParameter.ConditionOperator.LE: sb.Append(" <= "); break;
                    case SQLConditionParameter.ConditionOperator.Like: sb.Append(" Like "); break;
                }

                // TypeID is compared with ParameterType values cast to int. A TypeID not listed,
                // such as Structure or Pointer, appends no value.
                switch (condition.TypeID)
                {
                    case (int)ParameterType.Boolean:
                    case (int)ParameterType.Byte:
                    case (int)ParameterType.SByte:
                    case (int)ParameterType.Int16:
                        // A null value gives QuoteLiteral(null), which is the empty literal ''.
                        sb.Append(QuoteLiteral(condition.Value?.ToString()));
                        break;
                    case (int)ParameterType.Int32:
                    case (int)ParameterType.Int64:
                    case (int)ParameterType.UInt16:
                    case (int)ParameterType.UInt32:
                    case (int)ParameterType.Double64:
                        // Numbers are written as quoted literals, and commas become dots, so a
                        // culture-formatted "1,5" becomes '1.5'. PostgreSQL converts the quoted
                        // literal to the compared column's type.
                        sb.Append(QuoteLiteral(condition.Value.ToString().Replace(",", ".")));
                        break;
                    case (int)ParameterType.UInt64:
                    case (int)ParameterType.DateTime:
                    case (int)ParameterType.DateTime2:
                    case (int)ParameterType.Single32:
                    case (int)ParameterType.String:
                    case (int)ParameterType.Text:
                    case (int)ParameterType.Char:
                    case (int)ParameterType.WString:
                        // Text, date and the remaining types are single-quoted with embedded
                        // quotes doubled, e.g. O'Neil becomes 'O''Neil'.
                        sb.Append($"'{condition.Value?.ToString().Replace("'", "''")}'");
                        break;
                    case (int)ParameterType.ByteArray:
                    case (int)ParameterType.VariableByteArray:
                        // Byte arrays become hex through BitConverter with the dashes removed,
                        // e.g. {0x0A, 0xFF} gives decode('0AFF','hex').
                        sb.Append(string.Format("decode('{0}','hex')", BitConverter.ToString(condition.Value as byte[]).Replace("-", "")));
                        break;
                }

                // Nested conditions are ANDed onto this condition. The recursive call adds its own
                // parentheses when it has several entries.
                if (condition.SQLConditions.Count > 0)
                {
                    CreateCondition(" AND ", condition.SQLConditions, sb);
                }
            }

            if (useClamps)
            {
                sb.Append(")");
            }
        }

        /// <summary>
        /// Builds INSERT INTO with quoted column names and raw values. Values are inserted exactly
        /// as given, so they must already be SQL literals, as produced by GetColumnsAndValues for
        /// the other overload. Columns {"id","name"} with values {"1","'x'"} give: INSERT INTO "t"
        /// ("id", "name") VALUES (1, 'x').
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
        {
            var _t = (this.TabStops) ? "\t" : "";
            var _s = (this.LineBreaks) ? "\n" : "";
            var sb = new System.Text.StringBuilder();

            sb.Append("INSERT INTO ");
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("{0}.{1} (", QuoteIdentifier(nameSpace), QuoteIdentifier(table));
            }
            else
            {
                sb.AppendFormat("{0} (", QuoteIdentifier(table));
            }

            sb.Append(_s);
            // The column list's closing parenthesis is written together with the last column name.
            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(_t);

                    if ((i + 1) < columns.Length)
                    {
                        sb.AppendFormat("{0}, ", QuoteIdentifier(columns[i]));
                    }
                    else
                    {
                        sb.AppendFormat("{0}) ", QuoteIdentifier(columns[i]));
                    }
                    sb.Append(_s);
                }
            }

            // The VALUES list is emitted only when values are given; its closing parenthesis comes
            // with the last value.
            if (values != null && values.Length > 0)
            {
                sb.Append("VALUES (");
                sb.Append(_s);

                for (int i = 0; i < values.Length; i++)
                {
                    sb.Append(_t);
                    if ((i + 1) < values.Length)
                    {
                        sb.AppendFormat("{0}, ", values[i]);
                    }
                    else
                    {
                        sb.AppendFormat("{0}) ", values[i]);
                    }
                    sb.Append(_s);
                }


            }
            return this.CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Turns the parameters into quoted column names and SQL literal values, then uses the
        /// string-array INSERT.
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
        {
            this.GetColumnsAndValues(columns, out var cols, out var vals);
            return this.CreateCommand_INSERT(nameSpace, table, cols, vals);
        }
        /// <summary>
        /// Builds UPDATE ... SET "col"=value pairs. values is read at the same index as each
        /// column, so it needs an entry for every column, and its entries are inserted verbatim as
        /// SQL. The condition gets the same WHERE handling as in SELECT.
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
        {
            var _t = (this.TabStops) ? "\t" : "";
            var _s = (this.LineBreaks) ? "\n" : "";
            var sb = new System.Text.StringBuilder();

            sb.Append("UPDATE ");
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("{0}.{1}", QuoteIdentifier(nameSpace), QuoteIdentifier(table));
            }
            else
            {
                sb.AppendFormat("{0}", QuoteIdentifier(table));
            }
            sb.Append(_s);

            if (columns != null && columns.Length > 0)
            {
                // The SET clause is written only when there is at least one column.
                sb.Append(_t);
                sb.Append("SET ");
                sb.Append(_s);

                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(_t);

                    if ((i + 1) < columns.Length)
                    {
                        sb.AppendFormat("{0}={1}, ", QuoteIdentifier(columns[i]), values?[i]);
                    }
                    else
                    {
                        sb.AppendFormat("{0}={1} ", QuoteIdentifier(columns[i]), values?[i]);
                    }
                    sb.Append(_s);
                }
            }

            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(_s);
                sb.Append(_t);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append(condition);
                }
                else
                {
                    sb.AppendFormat("WHERE {0}", condition);
                }
            }
            return this.CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Renders the parameters through GetColumnsAndValues and passes the condition unchanged to
        /// the string-array UPDATE.
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
        {
            this.GetColumnsAndValues(columns, out var cols, out var vals);
            return this.CreateCommand_UPDATE(nameSpace, table, cols, vals, condition);
        }
        /// <summary>
        /// Builds DELETE FROM on the optionally schema-qualified table. Without a condition it
        /// produces an unfiltered DELETE of every row.
        /// </summary>
        public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
        {
            var _t = (this.TabStops) ? "\t" : "";
            var _s = (this.LineBreaks) ? "\n" : "";
            var sb = new System.Text.StringBuilder();

            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("DELETE FROM {0}.{1}", QuoteIdentifier(nameSpace), QuoteIdentifier(table));
            }
            else
            {
                sb.AppendFormat("DELETE FROM {0}", QuoteIdentifier(table));
            }

            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(_s);
                sb.Append(_t);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append(condition);
                }
                else
                {
                    // The leading space separates WHERE from the quoted table name, which is
                    // written without a trailing space.
                    sb.AppendFormat(" WHERE {0}", condition);
                }
            }
            return this.CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Builds DROP TABLE for the quoted table, qualified by the quoted namespace when one is
        /// given.
        /// </summary>
        public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("DROP TABLE {0}.{1}", QuoteIdentifier(nameSpace), QuoteIdentifier(table));
            }
            else
            {
                sb.AppendFormat("DROP TABLE {0}", QuoteIdentifier(table));
            }
            return this.CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Builds CREATE DATABASE with the quoted name. Any additionalConfig is appended verbatim
        /// on the next line, indented: placeholders 2 and 3 are the line break and tab, and 1 is
        /// the configuration.
        /// </summary>
        public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig = null)
        {
            var _t = (this.TabStops) ? "\t" : "";
            var _s = (this.LineBreaks) ? "\n" : "";
            var sb = new System.Text.StringBuilder();

            if (!string.IsNullOrEmpty(additionalConfig))
            {
                sb.AppendFormat("CREATE DATABASE {0} {2}{3}{1}", QuoteIdentifier(database), additionalConfig, _s, _t);
            }
            else
            {
                sb.AppendFormat("CREATE DATABASE {0}", QuoteIdentifier(database));
            }

            return this.CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Builds DROP DATABASE for the quoted database name.
        /// </summary>
        public override ICommand CreateCommand_DROP_DB(string database)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("DROP DATABASE {0}", QuoteIdentifier(database));
            return this.CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Builds CREATE TABLE with one column per parameter, separated by commas. Parameter "name"
        /// with column type varchar, length 50 and Data "NOT NULL" renders as "name" varchar(50)
        /// NOT NULL. Parameter "id" with Data "IDENTITY PRIMARY KEY" renders as "id" bigserial,
        /// because Data that contains IDENTITY is not appended.
        /// </summary>
        public override ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
        {
            var _t = (this.TabStops) ? "\t" : "";
            var _s = (this.LineBreaks) ? "\n" : "";
            var sb = new System.Text.StringBuilder();

            sb.Append("CREATE TABLE ");
            if (string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("{0} ", QuoteIdentifier(table));
            }
            else
            {
                sb.AppendFormat("{0}.{1} ", QuoteIdentifier(nameSpace), QuoteIdentifier(table));
            }
            sb.Append(_s);
            sb.Append("(");

            for (int i = 0; i < parameters.Length; i++)
            {
                var param = parameters[i];
                if (i > 0) sb.Append(", ");
                sb.Append(_s);
                sb.Append(_t);

                sb.AppendFormat(" {0} ", QuoteIdentifier(param.Name));
                // A length of 0 means no "(n)" suffix. bytea never takes one, because PostgreSQL's
                // bytea has no length modifier.
                if (param.Type.DataLength == 0 || (param.Type.ColumnTypeName == "bytea"))
                {
                    // Data is cast to string, so a non-empty Data must be a string. The IDENTITY
                    // check ignores case because the text is uppercased first.
                    if (!string.IsNullOrEmpty(param.Data?.ToString()) && ((string)param.Data).ToUpper().IndexOf("IDENTITY") > -1)
                    {
                        // Automatic Increment Value
                        sb.Append("bigserial");
                    }
                    else
                    {
                        sb.Append(param.Type.ColumnTypeName);
                    }
                }
                else
                {
                    // Types with a length get it in parentheses, e.g. varchar(50) or
                    // character(10).
                    sb.AppendFormat("{0}({1})", param.Type.ColumnTypeName, param.Type.DataLength);
                }

                // Any other non-empty Data is copied verbatim after the type as column options,
                // e.g. NOT NULL or DEFAULT 0.
                if (!string.IsNullOrEmpty(param.Data?.ToString()) && ((string)param.Data).ToUpper().IndexOf("IDENTITY") < 0)
                {
                    sb.Append(" " + param.Data.ToString());
                }
            }

            sb.Append(_s);
            sb.Append(")");
            return this.CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Uses the base class formatting unchanged.
        /// </summary>
        public override string GetDateTimeString(DateTime dt)
        {
            return base.GetDateTimeString(dt);
        }
        /// <summary>
        /// Reports the double-quote identifier delimiters used by QuoteIdentifier and the
        /// decode('{0}','hex') template used for byte-array literals.
        /// </summary>
        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            return new SQLCmdSyntaxItems("\"", "\"", "", "decode('{0}','hex')");
        }
        #endregion SQL Command Builder Functions - Simple
        /// <summary>
        /// Converts each parameter into its column name and a SQL literal, choosing the rendering
        /// from Type.DataType, the .NET type name set by CreateCmdParameterType. Names are returned
        /// unquoted because the INSERT and UPDATE builders quote them. Values are returned ready to
        /// paste into SQL.
        /// </summary>
        protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
        {
            var cList = new List<string>();
            var vList = new List<string>();
            foreach (var p in parameter)
            {
                cList.Add(p.Name);
                string iType = p.Type.DataType;
                switch (iType){
                    // Strings are single-quoted with embedded quotes doubled. A null string
                    // renders as the empty literal ''.
                    case nameof(String):
                        vList.Add("'" + (p.Data as string)?.Replace("'", "''") + "'");
                        break;
                    case nameof(DateTime):
                        // A null DateTime becomes SQL NULL.
                        if (p.Data == null)
                        {
                            vList.Add("NULL");
                        }
                        else if ((p.Data.GetType() == typeof(string)))
                        {
                            // CURRENT_TIMESTAMP and CURRENT_DATE are passed unquoted, so
                            // PostgreSQL evaluates them. Any other string is quoted as a date
                            // literal.
                            if ((p.Data as string) != "CURRENT_TIMESTAMP" && (p.Data as string) != "CURRENT_DATE")
                            {
                                vList.Add("'" + (p.Data as string).Replace("'", "''") + "'");
                            }
                            else
                            {
                                vList.Add(p.Data as string);
                            }
                        }
                        else if (p.Data is DateTime?)
                        {
                            // A DateTime value is formatted to whole seconds, e.g. '2020-01-02
                            // 03:04:05'. Fractional seconds are dropped.
                            vList.Add("'" + (p.Data as DateTime?).Value.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                        break; 
                    case (nameof(Byte) + "[]"):
                        if (p.Data == null)
                        {
                            vList.Add("NULL");
                        }
                        else if ((p.Data.GetType() == typeof(string)))
                        {
                            // A dashed string such as "0A-FF" is split on '-'. Only two-character
                            // pieces that parse as hex are kept, giving decode('0AFF','hex').
                            if ((p.Data as string).Contains("-"))
                            {
                                var sH = string.Empty;
                                var parts = (p.Data as string).Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                                for (var i = 0; i < parts.Length; i++)
                                {
                                    var part = parts[i];
                                    if (part.Length == 2 && byte.TryParse(part, System.Globalization.NumberStyles.HexNumber, null, out _)) sH += part.Substring(0, 2);
                                }

                                vList.Add(string.Format("decode('{0}','hex')", (sH)));
                            }
                            else
                            {
                                var sH = string.Empty;
                                // An undashed string is read in pairs and each pair is re-emitted
                                // as uppercase hex, e.g. "0aff" gives "0AFF". An odd trailing
                                // character and pairs that fail to parse are skipped.
                                for (var n = 0; n + 1 < (p.Data as string).Length; n += 2)
                                {
                                    if (byte.TryParse((p.Data as string).Substring(n, 2), System.Globalization.NumberStyles.HexNumber, null, out var val)) sH += val.ToString("X2");
                                }
                                vList.Add(string.Format("decode('{0}','hex')", sH));
                            }
                        }
                        else if (p.Data is byte[])
                        {
                            // A real byte array is hex-encoded through BitConverter with the
                            // dashes stripped.
                            vList.Add(string.Format("decode('{0}','hex')", BitConverter.ToString(p.Data as byte[]).Replace("-", "")));
                        }
                        break;
                    default:
                        // All other types are formatted with the invariant culture, so 1.5 becomes
                        // '1.5' and true becomes 'True'. Null or empty data becomes 0.
                        if (!string.IsNullOrEmpty(p.Data?.ToString()))
                        {
                            vList.Add(QuoteLiteral(Convert.ToString(p.Data, System.Globalization.CultureInfo.InvariantCulture)));
                        }
                        else
                        {
                            vList.Add("0");
                        }
                        break;
                }
                
            }

            columns = cList.ToArray();
            values = vList.ToArray();
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any quotes inside it, so my"col becomes
        /// "my""col". A null name gives "".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name?.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles any single quotes inside it. A null value
        /// gives ''.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return "'" + value?.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Column type names that correspond index by index to the entries of DBTypes. For example,
        /// "float8" at index 20 pairs with NpgsqlDbType.Double, and "int2" at index 24 pairs with
        /// Smallint.
        /// </summary>
        public readonly System.Collections.Generic.List<string> ColumnTypes = new System.Collections.Generic.List<string>() 
        { 
            "bigint", "integer", "smallint", "smallint", "boolean", "money", "double precision", "real", "timestamp without time zone", "text", "character", "bytea", "varchar", "bytea", "bytea",
            "text", "character", "character varying", "unknown", "refcursor", "float8", "float4", "int8", "int4", "int2", "bit"
        };
        /// <summary>
        /// NpgsqlDbType values in the same order as ColumnTypes. Both collections hold 26 entries,
        /// and editing one requires the same change at the same index in the other.
        /// </summary>
        public readonly NpgsqlDbType[] DBTypes = new NpgsqlDbType[]
        {
            NpgsqlDbType.Bigint,
            NpgsqlDbType.Integer,
            NpgsqlDbType.Smallint,
            NpgsqlDbType.Smallint,
            NpgsqlDbType.Boolean,
            NpgsqlDbType.Money,
            NpgsqlDbType.Double,
            NpgsqlDbType.Real,
            NpgsqlDbType.Timestamp,
            NpgsqlDbType.Text,
            NpgsqlDbType.Char,
            NpgsqlDbType.Bytea,
            NpgsqlDbType.Varchar,
            NpgsqlDbType.Bytea,
            NpgsqlDbType.Bytea,
            NpgsqlDbType.Text,
            NpgsqlDbType.Char,
            NpgsqlDbType.Varchar,
            NpgsqlDbType.Unknown,
            NpgsqlDbType.Refcursor,
            NpgsqlDbType.Double,
            NpgsqlDbType.Real,
            NpgsqlDbType.Bigint,
            NpgsqlDbType.Integer,
            NpgsqlDbType.Smallint,
            NpgsqlDbType.Bit
        };
    }
}
