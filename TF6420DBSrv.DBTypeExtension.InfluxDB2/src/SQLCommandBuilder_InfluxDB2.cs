/*
 * Builds InfluxDB2 command texts behind the generic SQL command builder interface. Reads become
 * Flux pipelines. Inserts and updates become one line-protocol line, and deletes become
 * predicates. Each text starts with a prefix naming its kind. Typed parameters go through
 * GetColumnsAndValues, which splits them by the type names from CreateCmdParameterType:
 * "Tag_String" becomes a tag and everything else becomes a field formatted as a line-protocol
 * value. The Escape helpers quote names and values for the Flux or line-protocol context where
 * each one is placed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TF6420DBSrv.DBTypeDefinition;
using TwinCAT.IoT.Communication;

namespace TF6420DBSrv.DBTypeExtension.InfluxDB2
{
    public class SQLCommandBuilder_InfluxDB2 : SQLCommandBuilder
    {
        /// <summary>
        /// These prefixes go at the very start of the command text, or after the note line, and
        /// mark whether a Flux query, a line-protocol write or a delete predicate follows.
        /// </summary>
        private const string cFluxQueryIdentifier = "IXDB2_FLUX#";
        private const string cLineProtocolIdentifier = "IXDB2_LINEPROTOCOL#";
        private const string cDeleteIdentifier = "IXDB2_DELETE#";
        private const string cFieldLabel = "_field";
        private const string cMeasurementLabel = "_measurement";

        /// <summary>
        /// Used as the measurement name when INSERT gets an empty table name, so the written line
        /// holds a placeholder for the user to replace.
        /// </summary>
        private readonly string sMeasurmentNameTemplate = "{newMeasurementName}";
        private readonly string sDisclaimerLine = "--NOTE: InfluxDB2 creates measurements on first use. Adjust the desired table name in this template below.";
        private readonly string sDisclaimerLinePredicate = "--NOTE: Use an influxdb2 predicate here to delete the affecting rows.";

        /// <summary>
        /// Columns that Flux results carry but that must not be written as fields. The value of
        /// _time is still used, as the line's timestamp.
        /// </summary>
        private string[] insertFieldBlacklist = { "_field", "_start", "_stop", "_measurement", "_time", "_value" };

        public SQLCommandBuilder_InfluxDB2() : base()
        {

        }

        /// <summary>
        /// The type names produced here are the keys that GetColumnsAndValues switches on.
        /// typeof(...).Name gives short names such as "Int32", "String" or "Char", so Int32 gets
        /// the integer suffix and Char is written as a quoted string. Tag yields "Tag_String",
        /// which INSERT turns into a tag and SELECT leaves out of its field filter. An unknown type
        /// yields an empty name.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, int length = 0)
        {
            switch (type)
            {
                case ParameterType.Boolean: { return new CommandParameterType(typeof(bool).Name, null, 0); }
                case ParameterType.Byte: { return new CommandParameterType(typeof(byte).Name, null, 0); }
                case ParameterType.SByte: { return new CommandParameterType(typeof(sbyte).Name, null, 0); }
                case ParameterType.Int16: { return new CommandParameterType(typeof(short).Name, null, 0); }
                case ParameterType.Int32: { return new CommandParameterType(typeof(int).Name, null, 0); }
                case ParameterType.Int64: { return new CommandParameterType(typeof(long).Name, null, 0); }
                case ParameterType.UInt16: { return new CommandParameterType(typeof(ushort).Name, null, 0); }
                case ParameterType.UInt32: { return new CommandParameterType(typeof(uint).Name, null, 0); }
                case ParameterType.UInt64: { return new CommandParameterType(typeof(ulong).Name, null, 0); }
                case ParameterType.DateTime: { return new CommandParameterType(typeof(DateTime).Name, null, 0); }
                case ParameterType.DateTime2: { return new CommandParameterType(typeof(DateTime).Name, null, 0); }
                case ParameterType.Double64: { return new CommandParameterType(typeof(double).Name, null, 0); }
                case ParameterType.Single32: { return new CommandParameterType(typeof(float).Name, null, 0); }
                case ParameterType.VariableByteArray: { return new CommandParameterType(typeof(byte[]).Name, null, length); }
                case ParameterType.ByteArray: { return new CommandParameterType(typeof(byte[]).Name, null, length); }
                case ParameterType.String: { return new CommandParameterType(typeof(string).Name, null, length); }
                case ParameterType.Text: { return new CommandParameterType(typeof(string).Name, null, length); }
                case ParameterType.Char: { return new CommandParameterType(typeof(char).Name, null, length); }
                case ParameterType.WString: { return new CommandParameterType("WString", null, length); }
                case ParameterType.Structure: { return new CommandParameterType("Struct", null, length); }
                case ParameterType.Pointer: { return new CommandParameterType("Pointer", null, 0); }
                case ParameterType.Tag: { return new CommandParameterType("Tag_String", null, 0); }
                default: { return new CommandParameterType("", null, 0); }
            }
        }

        /// <summary>
        /// For bucket "b", table "m" and columns [_time, temp], the query is built as follows. It
        /// reads from bucket "b" over range(start: 0) and filters _measurement == "m", then filters
        /// r._field == "temp". Next come schema.fieldsAsCols(), then group on _measurement, sort on
        /// _time ascending, and finally keep(["_time","temp"]).
        /// </summary>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
        {
            string tab = TabStops ? "\t" : "";
            // The line break is a lone carriage return. Both separators are empty unless the base
            // builder's TabStops or LineBreaks flags are set.
            string lf = LineBreaks ? "\r" : "";

            string command = cFluxQueryIdentifier;

            command += $"import \"influxdata/influxdb/schema\"{lf}";
            command += $"from(bucket:\"{EscapeFluxString(nameSpace)}\"){lf}";
            // Start 0 means the Unix epoch, so the query covers all stored data up to now.
            command += $"{tab}|> range(start: 0){lf}";
            command += $"{tab}|> filter(fn: (r) => r._measurement == \"{EscapeFluxString(table)}\"){lf}";


            // add row filtering prior to columns extraction to enhance performance
            if (columns != null && columns.Length > 0)
            {
                string filter = null;
                foreach (var column in columns)
                {
                    if (column.Name == "_time")
                        continue; // skip timestamp column since it will be added outside the filter loop below
                    if (column.Type != null && column.Type.DataType == "Tag_String")
                        continue; // let influxdb handle tagstrings seperatly
                    // Each requested field name is joined with "or", so a row passes if it belongs
                    // to any of them.
                    if (filter == null)
                        filter = ("r._field == \"" + EscapeFluxString(column.Name) + "\"");
                    else
                        filter += (" or r._field == \"" + EscapeFluxString(column.Name) + "\"");
                }
                // When every column is _time or a tag, no field filter is added and all fields of
                // the measurement pass.
                if (filter != null)
                    command += $"{tab}|> filter(fn: (r) => {filter}){lf}";
            }

            // limit
            if (maxRowCount > 0)
            {
                // This limit runs before the pivot, while each field series is still its own
                // table. Flux applies limit per table, so it caps the records of each series, not
                // the final rows.
                command += $"{tab}|> limit(n: {maxRowCount}){lf}";
            }

            // Pivots the _field and _value pairs into one column per field for each timestamp, so
            // field names become column names that the keep step can select.
            command += $"{tab}|> schema.fieldsAsCols(){lf}";

            // assure timestamps column is set as orderBy param (if such a column exists. otherwise continue without modifications
            if (String.IsNullOrEmpty(orderBy))
            {
                if (columns != null && columns.Any(c => c.Name == "_time"))
                {
                    // Results are sorted by time only when the caller asked for _time and gave no
                    // order column of its own.
                    orderBy = "_time";
                }
            }

            if (!String.IsNullOrEmpty(orderBy))
            {
                // Grouping on _measurement merges the per-series tables into one, so the sort
                // orders all rows together rather than within each series.
                command += $"{tab}|> group(columns: [\"_measurement\"]){lf}";

                // A null orderType counts as ascending. Any value other than "asc" or "desc" adds
                // no sort, but the rows are still grouped.
                if (orderType == null || orderType.ToLowerInvariant() == "asc"){
                    command += $"{tab}|> sort(columns: [\"{EscapeFluxString(orderBy)}\"], desc:false){lf}";
                }
                else if (orderType.ToLowerInvariant() == "desc"){
                    command += $"{tab}|> sort(columns: [\"{EscapeFluxString(orderBy)}\"], desc:true){lf}";
                }
            }

            if (columns != null && columns.Length > 0)
            {
                command += $"{tab}|> keep(columns: [";
                foreach(var column in columns)
                {
                    command += "\"" + EscapeFluxString(column.Name) + "\",";
                }
                // Drops the comma after the last column name so the list closes as ["a","b"].
                command = command.Remove(command.Length - 1); // remove last char (line) break
                command += "])" + lf;
            }
            else
            {
                // if no columns specified, remove all technical columns
                // technical columns start with underscore, too, and annotation columns start with just one underscore e.g.
                command += $"{tab}|> drop (fn: (column) => column =~ /^_(start|stop|measurement)/){lf}";
            }

            ICommand cmd = CreateCommand(command, SQLCommandType.SELECT);
            // Attaching the requested columns gives the command the names and types of the
            // expected result columns.
            if (columns != null)
            {
                foreach (var column in columns)
                {
                    cmd.AddParameter(column);
                }
            }

            return cmd;
        }

        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy, string orderType, int maxRowCount)
        {
            // Column names without types; the Flux form above treats them as fields.
            return CreateCommand_SELECT(nameSpace, table, columns?.Select(c => (ICommandParameter)new CommandParameter(c, c, null, null)).ToArray(), condition, orderBy, orderType, maxRowCount);
        }

        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
        {
            // Casting null to string selects the overload with a string condition.
            return CreateCommand_SELECT(nameSpace, table, columns, (string)null, orderBy, orderType, maxRowCount);
        }

        public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
        {
            // Columns become fields and values are inserted exactly as given, with no tags. The
            // caller must supply values already in line-protocol form, such as 5i for an integer
            // or a quoted string.
            return CreateCommand_INSERT(table, columns, null, values, null);
        }
        
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
        {
            GetColumnsAndValues(columns, out var c, out var t, out var cv, out var tv);
            return CreateCommand_INSERT(table, c, t, cv, tv);
        }

        /// <summary>
        /// Builds one line of the form measurement,tags fields timestamp, preceded by the note
        /// line, two line breaks and the line-protocol prefix. For example, measurement "room 1",
        /// tag site="a b" and field t="21.5" give room\ 1,site=a\ b t=21.5 followed by a trailing
        /// space when there is no timestamp.
        /// </summary>
        private ICommand CreateCommand_INSERT(string measurementName, 
                                            string[] fields = null, string[] tags = null,
                                            string[] fieldValues = null, string[] tagValues = null)
        {
            string tab = TabStops ? "\t" : "";
            string lf = LineBreaks ? "\r" : "";

            string wholeCommand = string.Empty;
            string strTagsComposition = string.Empty;
            string strFields = string.Empty;
            string strTimestamp = string.Empty;

            // Only an empty string is replaced. A null name escapes to null, which the
            // interpolation below turns into nothing.
            if (measurementName == string.Empty) // if table not given (as part of measurment)
                measurementName = sMeasurmentNameTemplate;

            if (fields != null && fieldValues != null)
            {
                // fieldValues is read with the index of fields, so it must be at least as long as
                // fields, or IndexOutOfRangeException is thrown.
                for (int i = 0; i < fields.Length; i++)
                {
                    if (insertFieldBlacklist.Contains(fields[i]))
                        continue;

                    // Joining with the growing string puts a comma before every entry. For
                    // example, "" and a=1 give ",a=1", then ",a=1,b=2", and the first comma is
                    // removed below. Values are not escaped here because they arrive already
                    // formatted.
                    strFields = string.Join(",", new string[] { strFields, string.Format("{0}={1}", EscapeLineProtocolKey(fields[i]), fieldValues[i])});
                }

                if(!string.IsNullOrEmpty(strFields))
                    strFields = strFields.Remove(0, 1); //remove the leading ","
            }

            if (tags != null && tagValues != null)
            {
                for (int i = 0; i < tags.Length; i++)
                {
                    // Each tag starts with a comma, so the set attaches directly to the
                    // measurement name as line protocol requires.
                    strTagsComposition = strTagsComposition + string.Format(",{0}={1}", EscapeLineProtocolKey(tags[i]), EscapeLineProtocolKey(tagValues[i]));
                }
            }

            strTimestamp = string.Empty;
            if (fields != null && fieldValues != null)
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i] == "_time")
                    {
                        strTimestamp = fieldValues[i]; // strip parsing defaults for timestamps to confom LIneProtocolRegexStr
                        // Drops the last character of the _time value. An empty value throws
                        // ArgumentOutOfRangeException here.
                        strTimestamp = strTimestamp.Remove(strTimestamp.Length - 1, 1); //remove the trailing default timestamp type string
                        break;
                    }
                }
            }

            // Single spaces separate the measurement-and-tags, fields and timestamp sections of
            // the line.
            wholeCommand = $"{sDisclaimerLine}{lf}{lf}{cLineProtocolIdentifier}{EscapeLineProtocolMeasurement(measurementName)}{strTagsComposition} {strFields} {strTimestamp}";
            return CreateCommand(wholeCommand);
        }
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
        {
            // Updates are writes: writing a point with the same measurement, tag set and timestamp
            // replaces its field values in InfluxDB.
            return CreateCommand_INSERT(table, columns, null, values, null);
        }

        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
        {
            GetColumnsAndValues(columns, out var c, out var t, out var cv, out var tv);
            return CreateCommand_INSERT(table, c, t, cv, tv);
        }

        public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
        {
            // Produces a fixed template whose _field value is placeholder text for the user to
            // replace with a real predicate.
            string wholeCommand = $"{sDisclaimerLinePredicate}\r{cDeleteIdentifier}{cFieldLabel}= \"insert value for condition here\"";
            return CreateCommand(wholeCommand);
        }

        public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            // Deletes the whole measurement through a predicate on _measurement. The name is
            // escaped inline for backslash and quote; for example, a"b becomes
            // _measurement="a\"b".
            string wholeCommand = $"{cDeleteIdentifier}{cMeasurementLabel}=\"{table?.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
            return CreateCommand(wholeCommand);
        }

        public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig = null)
        {
            // The command text is just the words "not supported", so nothing database-specific is
            // generated.
            return CreateCommand("not supported");
        }

        public override ICommand CreateCommand_DROP_DB(string database)
        {
            return CreateCommand("not supported");
        }

        public override ICommand CreateCommand_GET_TABLE_SCHEMA(Dictionary<string, string> args)
        {
            string command = "";

            // The indexer throws KeyNotFoundException unless args holds "type", "bucket" and
            // "tablename". Any type other than fieldKeys or tagKeys leaves the command empty.
            if(args["type"] == "fieldKeys")
            {
                command = $"import \"influxdata/influxdb/schema\"" +
                $"schema.measurementFieldKeys(" +
                $"bucket:\"{EscapeFluxString(args["bucket"])}\", measurement:\"{EscapeFluxString(args["tablename"])}\",start:0)";
            }
            else if (args["type"] == "tagKeys")
            {
                command = $"import \"influxdata/influxdb/schema\"" +
                $"schema.measurementTagKeys(" +
                $"bucket:\"{EscapeFluxString(args["bucket"])}\", measurement:\"{EscapeFluxString(args["tablename"])}\",start:0)";
            }

            return CreateCommand(command, SQLCommandType.SELECT);
        }

        public override string GetDateTimeString(DateTime dt)
        {
            return base.GetDateTimeString(dt);
        }

        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            return new SQLCmdSyntaxItems("\"", "\"", "", "");
        }

        /// <summary>
        /// Formats each value for line protocol. An Int32 of 5 becomes "5i". A String he"y becomes
        /// "he\"y" in quotes. A double of 1.5 becomes "1.5" under the invariant culture, whatever
        /// the current one is. A bool true becomes "True", which line protocol reads as a boolean.
        /// </summary>
        protected void GetColumnsAndValues(ICommandParameter[] parameter, out string[] fields, out string[] tags, out string[] fieldValues, out string[] tagValues)
        {
            var fieldsList = new List<string>();
            var fieldValuesList = new List<string>();
            var tagsList = new List<string>();
            var tagValuesList = new List<string>();

            foreach (var param in parameter)
            {
                // Every parameter needs a non-null Type, unlike in SELECT, or this throws
                // NullReferenceException.
                switch (param.Type.DataType)
                {
                    case "Tag_String":
                    { 
                        tagsList.Add(param.Name);
                        // With the as cast, tag data that is not a string becomes null.
                        tagValuesList.Add(param.Data as string);
                        break;
                    }
                    case "Char":
                    case "String":
                    case "WString":
                    {
                        fieldsList.Add(param.Name);
                        fieldValuesList.Add("\"" + EscapeLineProtocolStringValue(param.Data as string) + "\"");
                        break;
                    }
                    case "Int16":
                    case "Int32":
                    case "Int64":
                    {
                        fieldsList.Add(param.Name);
                        // The "i" suffix marks a line-protocol integer. Types that fall to the
                        // default branch, such as UInt32, get no suffix and are read as floats.
                        fieldValuesList.Add(param.Data.ToString() + "i");
                        break;
                    }
                    default:
                    {
                        fieldsList.Add(param.Name);
                        // Null data throws NullReferenceException at ToString.
                        fieldValuesList.Add((param.Data is double || param.Data is float) ? ((IFormattable)param.Data).ToString(null, CultureInfo.InvariantCulture) : param.Data.ToString());
                        break;
                    }
                }
              
            }

            fields = fieldsList.ToArray();
            fieldValues = fieldValuesList.ToArray();
            tags = tagsList.ToArray();
            tagValues = tagValuesList.ToArray();

        }

        private static string EscapeFluxString(string value)
        {
            // The backslash is escaped first so the backslashes added for quotes are not doubled.
            // "${" is escaped so Flux does not read the text as string interpolation.
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("${", "\\${");
        }

        private static string EscapeLineProtocolMeasurement(string value)
        {
            // Measurement names need only commas and spaces escaped. An equals sign is literal in
            // this position.
            return value?.Replace(",", "\\,").Replace(" ", "\\ ");
        }

        private static string EscapeLineProtocolKey(string value)
        {
            // Tag keys, tag values and field keys also escape "=", since it separates each key
            // from its value.
            return value?.Replace(",", "\\,").Replace("=", "\\=").Replace(" ", "\\ ");
        }

        private static string EscapeLineProtocolStringValue(string value)
        {
            // Quoted string field values escape only backslash and double quote, so commas, spaces
            // and equals signs stay literal.
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

    }
}
