/*
 * Builds InfluxDB command text: InfluxQL-style SELECT, DELETE, DROP MEASUREMENT, CREATE DATABASE
 * and DROP DATABASE statements with double-quoted identifiers, and line-protocol writes wrapped as
 * INSERT commands. The type names that CreateCmdParameterType hands out are the same strings
 * GetColumnsAndValues later switches on to split typed parameters into tags and fields and to
 * format each value. Both INSERT overloads and both UPDATE overloads end in the private
 * CreateCommand_INSERT. The condition-list SELECT renders its tree through the recursive
 * CreateCondition and then reuses the string-based SELECT. Every result passes through the
 * inherited CreateCommand, and SELECT, DELETE and CREATE DATABASE insert tabs and line breaks
 * according to the inherited TabStops and LineBreaks flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.InfluxDB
{
    public class SQLCommandBuilder_InfluxDB : SQLCommandBuilder
    {
        /// <summary>
        /// Placeholder written as the measurement name when the caller passes an empty one, so the
        /// generated template shows where a name must go.
        /// </summary>
        private readonly string sMeasurmentNameTemplate = "{newMeasurementName}";
        /// <summary>
        /// Prepended to every command built by the private CreateCommand_INSERT, whether or not a
        /// measurement name was given; it ends in CRLF so that INSERT starts on its own line.
        /// </summary>
        private readonly string sDisclaimerLine = "--NOTE: InfluxDB creates measurements on first use. Adjust the desired table name in this template below.\r\n";

        /// <summary>
        /// Maps each ParameterType to a type-name string. These exact names ("Int16", "String",
        /// "Char", "Tag_String" and so on) are what GetColumnsAndValues switches on, so renaming
        /// one changes how values are quoted or suffixed on insert. Only byte arrays, strings,
        /// text, char, WString and Struct keep the given length; the rest get 0. An unknown type
        /// gets an empty name, which GetColumnsAndValues treats as a plain field.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, int length = 0)
        {
            switch (type)
            {
                case ParameterType.Boolean:
                    return new CommandParameterType(typeof(Boolean).Name, null, 0);
                case ParameterType.Byte:
                    return new CommandParameterType(typeof(Byte).Name, null, 0);
                case ParameterType.SByte:
                    return new CommandParameterType(typeof(SByte).Name, null, 0);
                case ParameterType.Int16:
                    return new CommandParameterType(typeof(Int16).Name, null, 0);
                case ParameterType.Int32:
                    return new CommandParameterType(typeof(Int32).Name, null, 0);
                case ParameterType.Int64:
                    return new CommandParameterType(typeof(Int64).Name, null, 0);
                case ParameterType.UInt16:
                    return new CommandParameterType(typeof(UInt16).Name, null, 0);
                case ParameterType.UInt32:
                    return new CommandParameterType(typeof(UInt32).Name, null, 0);
                case ParameterType.UInt64:
                    return new CommandParameterType(typeof(UInt64).Name, null, 0);
                case ParameterType.DateTime:
                    return new CommandParameterType(typeof(DateTime).Name, null, 0);
                // DateTime2 gets the same name as DateTime, so the two cannot be told apart once
                // mapped.
                case ParameterType.DateTime2:
                    return new CommandParameterType(typeof(DateTime).Name, null, 0);
                case ParameterType.Double64:
                    return new CommandParameterType(typeof(Double).Name, null, 0);
                case ParameterType.Single32:
                    return new CommandParameterType(typeof(Single).Name, null, 0);
                case ParameterType.ByteArray:
                    return new CommandParameterType(typeof(Byte[]).Name, null, length);
                case ParameterType.VariableByteArray:
                    return new CommandParameterType(typeof(Byte[]).Name, null, length);
                case ParameterType.String:
                    return new CommandParameterType(typeof(String).Name, null, length);
                case ParameterType.Text:
                    return new CommandParameterType(typeof(String).Name, null, length);
                case ParameterType.Char:
                    return new CommandParameterType(typeof(Char).Name, null, length);
                case ParameterType.WString:
                    return new CommandParameterType("WString", null, length);
                case ParameterType.Structure:
                    return new CommandParameterType("Struct", null, length);
                case ParameterType.Pointer:
                    return new CommandParameterType("Pointer", null, 0);
                // "Tag_String" is the only name GetColumnsAndValues routes into the tag set rather
                // than the field set.
                case ParameterType.Tag:
                    return new CommandParameterType("Tag_String", null, 0);
                default:
                    break;
            }
            return new CommandParameterType("", null, 0);
        }

        /// <summary>
        /// Column, measurement and order-by names are wrapped in double quotes, while the condition
        /// and orderType go in as given. A negative maxRowCount (default -1) omits LIMIT, and 0
        /// yields "LIMIT 0".
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
        {
            string tab = TabStops ? "\t" : "";
            string lineBrk = LineBreaks ? "\n" : "";
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(lineBrk);
            if (columns != null && columns.Length > 0)
            {
                // A "time" column is emitted first and only once, wherever and however often it
                // appears in columns. The comparison is case-sensitive, so "Time" is handled as an
                // ordinary column.
                if (columns.Contains("time"))
                {
                    sb.Append(tab);
                    sb.Append("\"time\", ");
                    sb.Append(lineBrk);
                }
                for (int i = 0; i < columns.Length; i++)
                {
                    if (columns[i] == "time") continue;

                    sb.Append(tab);
                    sb.AppendFormat(@"""{0}"", ", columns[i]);
                    sb.Append(lineBrk);
                }
                // Each column was written as `"name", ` plus an optional break, so this cuts the
                // last comma and space but keeps the final break. For example, without breaks
                // `SELECT "time", "a", ` becomes `SELECT "time", "a"`. With "\n" the removal
                // starts three characters from the end.
                sb.Remove(sb.Length - 2 - lineBrk.Length, 2);
            }
            else
            {
                sb.Append(tab);
                sb.Append(@"*");
                sb.Append(lineBrk);
            }
            sb.Append(@" FROM ");
            sb.Append(lineBrk);
            sb.Append(tab);
            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat(@"""{0}"".""{1}"" ", nameSpace, table);
            }
            else
            {
                sb.AppendFormat(@"""{0}"" ", table);
            }
            sb.Append(lineBrk);
            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(tab);
                sb.Append(tab);
                // A condition that already starts with "WHERE " (any case) is used verbatim, which
                // lets the condition-list overload pass its own prefix. Otherwise WHERE is added,
                // with a trailing space before the next clause.
                if (condition.StartsWith(@"WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append(condition);
                }
                else
                {
                    sb.AppendFormat(@"WHERE {0} ", condition);
                }
            }
            sb.Append(lineBrk);
            if (!string.IsNullOrEmpty(orderBy))
            {
                sb.Append(tab);
                sb.Append(tab);
                sb.Append(tab);
                // orderType follows the quoted column unchanged, so a null or empty orderType
                // leaves only a trailing space.
                sb.AppendFormat(@" ORDER BY ""{0}"" {1}", orderBy, orderType);
            }

            // LIMIT and ORDER BY get no line break or tab of their own.
            if (maxRowCount > -1)
            {
                sb.AppendFormat(" LIMIT {0}", maxRowCount.ToString());
            }
            
            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Renders the condition tree into a string starting with "WHERE ", which the string
        /// overload recognizes and does not prefix again. A null or empty list gives an empty
        /// string and therefore no WHERE clause.
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
        {
            StringBuilder sb = new StringBuilder();

            if (condition != null && condition.Count > 0)
            {
                CreateCondition("WHERE ", condition, sb);
            }

            return CreateCommand_SELECT(nameSpace, table, columns, sb.ToString(), orderBy, orderType, maxRowCount);
        }

        /// <summary>
        /// Siblings at one level are joined with OR, and each condition's own SQLConditions follow
        /// it as an AND-prefixed group built by the same method. A level is parenthesized when it
        /// has more than one entry or any entry has children. Example: [A&gt;1 with child B='x',
        /// C&lt;3] gives `WHERE ("A" &gt; 1 AND "B" = 'x' OR "C" &lt; 3)`. Since AND binds tighter
        /// than OR, each child narrows only its parent.
        /// </summary>
        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
        {
            bool first = true;

            bool multiple = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());

            sb.Append(begin);
            if (multiple)
            {
                sb.Append("(");
            }
            foreach (SQLConditionParameter cond in conditions)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(@" OR ");
                }
                sb.Append($"\"{cond.Name}\"");
                // An operator outside the six listed appends nothing between the name and the
                // value.
                switch (cond.Operator)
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
                    default:
                        break;
                }

                // TypeID is compared against the ParameterType numbers. Boolean and the small
                // integer types are appended through their own string form. Wider numeric types
                // have any comma turned into a dot, so 1,5 from a comma-decimal culture is written
                // 1.5. Date, char and string types are single-quoted after escaping.
                switch (cond.TypeID)
                {
                    case (int)ParameterType.Boolean:
                    case (int)ParameterType.Byte:
                    case (int)ParameterType.SByte:
                    case (int)ParameterType.Int16:
                        sb.Append(cond.Value);
                        break;
                    case (int)ParameterType.Int32:
                    case (int)ParameterType.Int64:
                    case (int)ParameterType.UInt16:
                    case (int)ParameterType.UInt32:
                    case (int)ParameterType.UInt64:
                    case (int)ParameterType.Single32:
                    case (int)ParameterType.Double64:
                        sb.Append(cond.Value.ToString().Replace(",", "."));
                        break;
                    case (int)ParameterType.DateTime:
                    case (int)ParameterType.DateTime2:
                    case (int)ParameterType.Char:
                    case (int)ParameterType.String:
                    case (int)ParameterType.Text:
                    case (int)ParameterType.WString:
                        sb.Append($"'{EscapeStringLiteral(Convert.ToString(cond.Value))}'");
                        break;
                    // Pointer, structure, tag and unknown types append no value, leaving only the
                    // quoted name and operator.
                    case (int)ParameterType.Pointer:
                        break;
                    case (int)ParameterType.Structure:
                        break;
                    case (int)ParameterType.Tag:
                        break;
                    default:
                        break;
                }
                if (cond.SQLConditions.Count > 0)
                {
                    CreateCondition(" AND ", cond.SQLConditions, sb);
                }
            }
            if (multiple)
            {
                sb.Append(")");
            }
        }

        /// <summary>
        /// Backslashes are doubled before single quotes are escaped. In the reverse order, the
        /// backslash added before each quote would itself be doubled. Examples: it's becomes it\'s,
        /// and a\b becomes a\\b.
        /// </summary>
        private static string EscapeStringLiteral(string value)
        {
            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// nameSpace is not used, and the values go into the line protocol unchanged. The caller
        /// must therefore supply them already formatted (quoted strings, "i"-suffixed integers). A
        /// "time" entry becomes the timestamp after its last character is dropped.
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
        {
            return CreateCommand_INSERT(table, columns, null, values, null);
        }

        /// <summary>
        /// Splits the typed parameters into tags and formatted field values via GetColumnsAndValues
        /// before building the line; nameSpace is not used.
        /// </summary>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
        {
            
            string[] fields = null;
            string[] tags = null;
            string[] fieldValues = null;
            string[] tagValues = null;

            GetColumnsAndValues(columns, out fields, out tags, out fieldValues, out tagValues);

            return CreateCommand_INSERT(table, fields, tags, fieldValues, tagValues);
            
        }

        /// <summary>
        /// Create an InfluxDB line protocol insert command.
        /// </summary>
        /// <param name="fields">Contains the entry <code>time</code>, if present values are exported without a field name as suffix (which Influx interprets as the time)</param>
        private ICommand CreateCommand_INSERT(string measurementName, string[] fields, string[] tags, string[] fieldValues, string[] tagValues)
        {
            // Output has the form `<disclaimer>INSERT measurement,tag=v,... field=v,...
            // timestamp`. For example, measurement "m", tag host=a and fields v=1i and time=5i
            // give `INSERT m,host=a v=1i 5` after the disclaimer line. Names and values are paired
            // by index in fields/fieldValues and tags/tagValues. Without a time field the line
            // ends in a space.
            string tab = TabStops ? "\t" : "";
            string lineBrk = LineBreaks ? "\n" : "";

            string tagString = string.Empty;
            string fieldString = string.Empty;
            string influxTimestamp = string.Empty;

            // Only an empty name is replaced; a null name is formatted as nothing.
            if (measurementName == string.Empty)
            {
                // when no measurement name is assigned, use a template as basis
                measurementName = sMeasurmentNameTemplate;
            }

            // build fieldSets
            if (fields != null && fieldValues != null)
            {
                // add all known fields
                for (int i = 0; i < fields.Length; i++)
                {
                    // exclude the timestamp field
                    if (fields[i] != "time") fieldString = string.Join(",", fieldString, string.Format("{0}={1}", fields[i], fieldValues[i]));
                }
                // remove first comma
                if (fieldString.Length > 0) fieldString = fieldString.Remove(0, 1);
            }
            // build tagSets
            if (tags != null && tagValues != null)
            {
                // a new string has to start with a separation comma
                for (int i = 0; i < tags.Length; i++) tagString = tagString + string.Format(",{0}={1}", tags[i], tagValues[i]);
            }

            // build the timestamp if the time field is known
            influxTimestamp = string.Empty;
            // Only the first "time" entry supplies the timestamp.
            if (fields != null && fieldValues != null)
            {
                // check whether the field list contains the timestamp field
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i] == "time")
                    {
                        influxTimestamp = fieldValues[i];
                        // Drops the last character of the time value, which removes the "i" that
                        // GetColumnsAndValues appends to Int16/32/64 values ("5i" becomes "5"). A
                        // time value passed through the string-array overloads loses its last
                        // character the same way. An empty value makes Remove throw
                        // ArgumentOutOfRangeException.
                        influxTimestamp = influxTimestamp.Remove(influxTimestamp.Length - 1, 1);
                        break;
                    }
                }
            }

            // The disclaimer is argument 4 and comes first. Tags follow the measurement name
            // without a space because each tag already starts with a comma.
            return CreateCommand(String.Format("{4}INSERT {0}{1} {2} {3}", 
                //measurement
                measurementName, 
                //tagset
                tagString, 
                //fieldset
                fieldString,
                //timestamp
                influxTimestamp,
                //template info
                sDisclaimerLine, lineBrk, tab
                ));
        }

        /// <summary>
        /// Produces the same line-protocol insert as CreateCommand_INSERT. nameSpace and condition
        /// are not used, so the point written is determined only by measurement, tags, fields and
        /// timestamp.
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
        {
            return CreateCommand_INSERT(table, columns, null, values, null);
        }

        /// <summary>
        /// Same path as the typed INSERT overload; nameSpace and condition are not used.
        /// </summary>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
        {
            string[] fields = null;
            string[] tags = null;
            string[] fieldValues = null;
            string[] tagValues = null;
            GetColumnsAndValues(columns, out fields, out tags, out fieldValues, out tagValues);

            return CreateCommand_INSERT(table, fields, tags, fieldValues, tagValues);
        }

        /// <summary>
        /// The measurement is double-quoted and qualified with nameSpace when one is given.
        /// </summary>
        public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
        {
            string tab = TabStops ? "\t" : "";
            string lineBrk = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat(@"DELETE FROM ""{0}"".""{1}""", nameSpace, table);
            }
            else
            {
                sb.AppendFormat(@"DELETE FROM ""{0}""", table);
            }
            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(lineBrk);
                sb.Append(tab);
                // A condition starting with "WHERE " (any case) is appended verbatim after the
                // optional break and tab; otherwise " WHERE " is put in front of it.
                if (condition.StartsWith(@"WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append(condition);
                }
                else
                {
                    sb.AppendFormat(@" WHERE {0}", condition);
                }
            }
            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Qualifies the quoted measurement with the quoted nameSpace when one is given.
        /// </summary>
        public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("DROP MEASUREMENT \"{0}\".\"{1}\"", nameSpace, table);
            }
            else
            {
                sb.AppendFormat("DROP MEASUREMENT \"{0}\"", table);
            }

            return CreateCommand(sb.ToString());
        }

        public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig = null)
        {
            string tab = TabStops ? "\t" : "";
            string lineBrk = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(additionalConfig))
            {
                // additionalConfig follows the quoted name, preceded by the optional line break
                // and tab. With both flags set, database "db" and config X give `CREATE DATABASE
                // "db" \n\tX`.
                sb.AppendFormat("CREATE DATABASE \"{0}\" {2}{3}{1}", database, additionalConfig, lineBrk, tab);
            }
            else
            {
                sb.AppendFormat("CREATE DATABASE \"{0}\"", database);
            }
            
            return CreateCommand(sb.ToString());
            }

        public override ICommand CreateCommand_DROP_DB(string database)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("DROP DATABASE \"{0}\"", database);

            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Uses the base class's date formatting unchanged.
        /// </summary>
        public override string GetDateTimeString(DateTime dt)
        {
            return base.GetDateTimeString(dt);
        }

        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            // Double quotes for the first two syntax items, matching the quoting of identifiers in
            // the commands built here, and empty strings for the last two.
            return new SQLCmdSyntaxItems("\"", "\"", "", "");
        }

        /// <summary>
        /// Routes each parameter by the type name CreateCmdParameterType gave it. "Tag_String" goes
        /// to the tag set, with its data taken as a string. Everything else goes to the field set
        /// with a formatted value. Each output array keeps the input order, and names and values
        /// stay paired by index.
        /// </summary>
        protected void GetColumnsAndValues(ICommandParameter[] parameter, out string[] fields, out string[] tags, out string[] fieldValues, out string[] tagValues)
        {
            List<string> fs = new List<string>();
            List<string> fv = new List<string>();
            List<string> ts = new List<string>();
            List<string> tv = new List<string>();

            foreach (ICommandParameter cp in parameter)
            {
                switch (cp.Type.DataType)
                {
                    case "Tag_String":
                        ts.Add(cp.Name);
                        tv.Add(cp.Data as string);
                        break;
                    case "Char":
                    case "String":
                    case "WString":
                        fs.Add(cp.Name);
                        // Strings are double-quoted for the line protocol, with backslashes
                        // doubled before double quotes are escaped. If Data is not a string, the
                        // null-conditional yields null and the value becomes the empty quoted
                        // string "".
                        fv.Add(@"""" + (cp.Data as string)?.Replace(@"\", @"\\").Replace(@"""", @"\""") + @"""");
                        break;
                    case "Int16":
                    case "Int32":
                    case "Int64":
                        fs.Add(cp.Name);
                        // needs postfix, otherwise influx will export all integer as floats
                        fv.Add(cp.Data.ToString() + "i");
                        break;
                    default:
                        fs.Add(cp.Name);
                        // The remaining types, including UInt16, UInt32, UInt64, Byte and Boolean,
                        // get no "i" suffix. Double and float use the invariant culture, so 1.5
                        // stays "1.5" under a comma-decimal culture. Other values use their own
                        // ToString.
                        fv.Add((cp.Data is double || cp.Data is float) ? ((IFormattable)cp.Data).ToString(null, CultureInfo.InvariantCulture) : cp.Data.ToString());
                        break;
                }
            }
            fields = fs.ToArray();
            fieldValues = fv.ToArray();
            tags = ts.ToArray();
            tagValues = tv.ToArray();
        }
    }
}
