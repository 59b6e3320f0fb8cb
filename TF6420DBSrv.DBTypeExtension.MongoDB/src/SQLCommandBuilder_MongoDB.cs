/*
 * Builds MongoDB database command documents as text for find, insert, delete-all, drop and $set
 * updates, and hands each finished string with its command kind to the inherited CreateCommand.
 * Each public builder collects ordered key/value pairs, the first naming the command and the
 * quoted collection, and generateCommand joins them into one object whose layout follows the
 * inherited LineBreaks and TabStops flags. Typed parameters become shell-style literals such as
 * NumberInt, NumberLong, NumberDecimal and ISODate. The parameter-based insert converts its values
 * and then calls the string-based insert. Names and string values go through jsonEscape, while
 * filter, sort and projection text is inserted as given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TF6420DBSrv.DBTypeDefinition;


namespace TF6420DBSrv.DBTypeExtension.MongoDB
{
    /// <summary>
    /// Class to generate SQL commands for DataObject
    /// Overrides default function to create MongoDB SQLCommands
    /// </summary>
    public class SQLCommandBuilder_MongoDB : JsonCommandBuilder
    {
        #region Commands

        /// <summary>
        /// Create SQL Command to Find & Read a Row
        /// </summary>
        /// <param name="dbName">Name of the database</param>
        /// <param name="collectionName">Name of the collection</param>
        /// <param name="entryList">List of Entries to read from row</param>
        /// <param name="filter">Which Entries/Values are searched for</param>
        /// <param name="sort">How should the results be sorted</param>
        /// <param name="skip">How many rows should be skiped from the result</param>
        /// <param name="limit">How many rows should be in the result</param>
        /// <returns></returns>
        public override ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter =
            "", string sort = "", int skip = 0, int limit = 10)
        {
            //  {find:"profile", filter: {key: {$regex:"\$k"}}}
            List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
            // The command name has to be the first key of a MongoDB command document, so it is
            // added before every option; the collection name is escaped and quoted as a JSON
            // string.
            Attributes.Add(new KeyValuePair<string, string>("find", "\"" + jsonEscape(collectionName) + "\""));
            // Filter and sort text is passed without outer braces, so a filter of "key: 1" becomes
            // "{ key: 1 }", and an empty filter gives "{ }", which matches every document.
            Attributes.Add(new KeyValuePair<string, string>("filter", getFilter(filter)));
            Attributes.Add(new KeyValuePair<string, string>("sort", getSort(sort)));
            Attributes.Add(new KeyValuePair<string, string>("projection", getProjection(entryList)));
            // A negative skip or limit leaves that field out entirely, while zero is still
            // written.
            if (skip >= 0)
                Attributes.Add(new KeyValuePair<string, string>("skip", skip.ToString()));
            if (limit >= 0)
                Attributes.Add(new KeyValuePair<string, string>("limit", limit.ToString()));
            return base.CreateCommand(generateCommand(dbName, Attributes), JsonCommandType.Find);
        }

        /// <summary>
        /// Builds the projection object from field names, which are inserted without escaping;
        /// entries must be non-null. With ["a","b"] and no layout flags the result is "{_id : 0,a :
        /// 1,b : 1}".
        /// </summary>
        private string getProjection(string[] entries)
        {
            string line = string.Empty, t = string.Empty;
            if (LineBreaks == true) line = "\n";
            if (TabStops == true) t = "\t";
            string result = null;
            // MongoDB returns _id unless it is set to 0, so the exclusion is added whenever no
            // entry matches "_id" case-insensitively; if the caller lists _id, it gets "_id : 1"
            // like any other field.
            if (!entries.Any(x => x.ToLower() == "_id"))
            {
                // Document ID is included automatically. Default _id : 1
                // To exclude the _id field from the results, we must (!) set it to 0 explicit
                if (string.IsNullOrEmpty(result))
                {
                    result = "_id : 0";
                }
                else
                {
                    result = string.Join(string.Format(",{0}{1}{1}", line, t), result, "_id : 0");
                }
            }


            foreach (string generated in entries)
            {
                if (string.IsNullOrEmpty(result))
                {
                    result = string.Format("{0} : 1", generated);
                }
                else
                {
                    result = string.Join(string.Format(",{0}{1}{1}", line, t), result, string.Format("{0} : 1", generated));
                }
            }
            // With both layout flags set, the body is framed by a newline and two tabs before it
            // and a newline and one tab before the closing brace.
            return "{" + string.Format("{0}{1}{1}", line, t) + result + string.Format("{0}{1}", line, t) + "}";
        }
        private string getFilter(string filter)
        {
            // Same wrapping as getSort: an empty argument yields an empty object and anything else
            // gets one pair of braces added around it.
            if (string.IsNullOrEmpty(filter)) return "{ }";
            return string.Format("{{ {0} }}", filter);
        }
        private string getSort(string sort)
        {
            if (string.IsNullOrEmpty(sort)) return "{ }";
            return string.Format("{{ {0} }}", sort);
        }
        /// <summary>
        /// Create SQL Command to Insert a new Row, base on string value pairs
        /// </summary>
        /// <param name="dbName">Name of the database</param>
        /// <param name="collectionName">Name of the collection</param>
        /// <param name="entryList">List of Entries to insert</param>
        /// <param name="values">Values of the Entries</param>
        /// <returns></returns>
        public override ICommand CreateCommand_Insert(string dbName, string collectionName, string[] entryList, string[] values)
        {
            //  {insert: "profile", documents: [{user: { id: 105}}]}

            List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
            Attributes.Add(new KeyValuePair<string, string>("insert", "\"" + jsonEscape(collectionName) + "\""));
            Attributes.Add(new KeyValuePair<string, string>("documents", getInsertDocuments(entryList, values)));
            return base.CreateCommand(generateCommand(dbName, Attributes), JsonCommandType.Insert);
        }

        /// <summary>
        /// Create SQL Command to Insert a new Row, base on ICommandParameter value pairs
        /// </summary>
        /// <param name="dbName">Name of the database</param>
        /// <param name="collectionName">Name of the collection</param>
        /// <param name="entries">Parameter List to insert</param>
        /// <returns></returns>
        public override ICommand CreateCommand_Insert(string dbName, string collectionName, ICommandParameter[] entries = null)
        {
            //  {insert: "profile", documents: [{user: { id: 105}}]}
            List<string> entryNames = new List<string>();
            List<string> values = new List<string>();
            // The array must be non-null, because the loop dereferences it directly.
            foreach (ICommandParameter entry in entries)
            {
                string json;
                // Switches on .NET type names, unlike the upper-case names such as INT or LREAL
                // handled by the update builder.
                switch (entry.Type.DataType)
                {
                    case "DateTime":
                        // CURRENT_TIMESTAMP becomes the local current time; other text is parsed
                        // with DateTime.Parse under the current culture, and the round-trip "o"
                        // format keeps the fraction digits and any offset.
                        DateTime dateTime = (entry.Data.ToString() == "CURRENT_TIMESTAMP") ? DateTime.Now : DateTime.Parse(entry.Data.ToString());
                        string value = dateTime.ToString("o");
                        json = string.Format("{1}{0}{2}", value, "ISODate(\"", "\")");
                        break;
                    case "String":
                        json = string.Format("{1}{0}{2}", jsonEscape(entry.Data.ToString()), "\"", "\"");
                        break;
                    case "Byte[]":
                        // Real byte arrays are stored as a quoted string from
                        // MongoDBHelper.ByteArrayToHexString; any other data is quoted as its
                        // escaped text.
                        if (entry.Data is byte[])
                            json = string.Format("{1}{0}{2}", MongoDBHelper.ByteArrayToHexString((byte[])entry.Data), "\"", "\"");
                        else
                            json = string.Format("{1}{0}{2}", jsonEscape(entry.Data.ToString()), "\"", "\"");
                        break;
                    case "UInt16":
                    case "UInt32":
                    case "Int16":
                    case "Int32":
                        string number = entry.Data.ToString();
                        // Unsigned 32-bit values can exceed the Int32 range, so a UInt32 of
                        // 3000000000 becomes NumberLong("3000000000"), while 42 becomes
                        // NumberInt("42").
                        json = (long.TryParse(number, out long big) && big > int.MaxValue)
                            ? string.Format("{1}{0}{2}", number, "NumberLong(\"", "\")")
                            : string.Format("{1}{0}{2}", number, "NumberInt(\"", "\")");
                        break;
                    case "UInt64":
                    case "Int64":
                        json = string.Format("{1}{0}{2}", entry.Data.ToString(), "NumberLong(\"", "\")");
                        break;
                    case "Double":
                    case "Single":
                    case "Float":
                        // The invariant culture keeps the decimal point as ".", so 1.5 is written
                        // as NumberDecimal("1.5") on any machine locale.
                        json = string.Format("{1}{0}{2}", Convert.ToString(entry.Data, CultureInfo.InvariantCulture), "NumberDecimal(\"", "\")");
                        break;
                    case "Boolean":
                    case "Bool":
                        // Lower-casing turns the .NET text "True" or "False" into the JSON
                        // literals true and false.
                        json = entry.Data.ToString().ToLower();
                        break;
                    default:
                        // Any other type is written as its raw ToString text without quotes.
                        json = entry.Data.ToString();
                        break;
                }
                entryNames.Add(entry.Name);
                values.Add(json);
            }
            // Names and converted literals stay at matching indexes, which the string-based
            // overload relies on when pairing them.
            return CreateCommand_Insert(dbName, collectionName, entryNames.ToArray(), values.ToArray());
        }

        /// <summary>
        /// Produces an array holding one document whose fields pair entries[i] with values[i];
        /// values must be at least as long as entries. Names are escaped and values inserted
        /// unchanged, so entries ["a"] with values ["NumberInt(\"1\")"] give [{"a":
        /// NumberInt("1")}].
        /// </summary>
        private string getInsertDocuments(string[] entries, string[] values)
        {
            string line = string.Empty, t = string.Empty;
            if (LineBreaks == true) line = "\n";
            if (TabStops == true) t = "\t";
            string result = null;
            for (int i = 0; i < entries.Length; i++)
            {
                string value = string.Format("\"{0}\": {1}", jsonEscape(entries[i]), values[i]);
                if (string.IsNullOrEmpty(result))
                {
                    result = value;

                }
                else
                {
                    result = string.Join(string.Format(",{0}{1}{1}", line, t), result, value);
                }

            }

            // An empty entry list leaves the result null, which formats to "[{}]".
            return string.Format("[{3}{4}{4}{1}{0}{2}{3}{4}]", result, "{", "}", line, t);

        }

        /// <summary>
        /// Create SQL Command to Delete All Rows in a collection
        /// </summary>
        /// <param name="dbName">Name of the database</param>
        /// <param name="collectionName">Name of the collection</param>
        /// <returns></returns>
        public override ICommand CreateCommand_Delete(string dbName, string collectionName)
        {
            // {delete: "profile", deletes: [ {q: { }, limit: 0 } ]}
            List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
            Attributes.Add(new KeyValuePair<string, string>("delete", "\"" + jsonEscape(collectionName) + "\""));
            // An empty q matches every document, and limit 0 removes all matches rather than just
            // the first.
            Attributes.Add(new KeyValuePair<string, string>("deletes", "[{q: { }, limit: 0 }]"));
            return base.CreateCommand(generateCommand(dbName, Attributes), JsonCommandType.Delete);
        }
        /// <summary>
        /// Create SQL Command to Drop a collection
        /// </summary>
        /// <param name="dbName">Name of the database</param>
        /// <param name="collectionName">Name of the collection</param>
        /// <returns></returns>
        public override ICommand CreateCommand_Drop(string dbName, string collectionName)
        {
            // { drop: "Users" }
            List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
            Attributes.Add(new KeyValuePair<string, string>("drop", "\"" + jsonEscape(collectionName) + "\""));
            return base.CreateCommand(generateCommand(dbName, Attributes), JsonCommandType.Drop);
        }

        /// <summary>
        /// Create Command to update a document, based on ICommandParameter Entries
        /// </summary>
        /// <param name="entries">Entries that should be updated</param>
        /// <returns></returns>
        public override ICommand CreateDocument_Update(ICommandParameter[] entries)
        {
            //{$set: {v1 : NumberInt(1),v2 : ISODate("2024-05-16T06:10:08.809Z"),v3 : NumberInt(-18),v4 : NumberInt(0),v5 : false,v6 : "Test",v7 : NumberInt(0)}}
            List<string> param = new List<string>();
            // Each parameter can expand into several fragments, because structures and arrays are
            // flattened into dotted paths.
            for (int i = 0; i < entries.Length; i++)
            {
                param.AddRange(getStringEntriesFromCommandParamter(entries[i]));
            }
            string temp = string.Empty;
            // Fragments carry a closing quote but no opening one, so joining with ", '" and
            // prefixing "'" completes each key; "a':NumberInt(1)" and "b':true" become "{$set:
            // {'a':NumberInt(1), 'b':true}}" before PrettyJson.
            string entryString = string.Join(", '", param);
            temp = string.Format("'{0}", entryString);
            string update = PrettyJson(string.Format("{{$set: {{{0}}}}}", temp));
            return base.CreateCommand(update, JsonCommandType.Update);
        }

        /// <summary>
        /// Returns "name':value" fragments without the opening quote, recursing into STRUCT and
        /// ARRAY members so that nested fields come back as dotted paths.
        /// </summary>
        private string[] getStringEntriesFromCommandParamter(ICommandParameter commandParameter)
        {
            List<string> result = new List<string>();
            // Parameters with null data yield no fragment, so they are left out of the $set
            // instead of clearing the field.
            if (commandParameter.Data == null)
            {
                return result.ToArray();
            }
            switch (commandParameter.Type.DataType)
            {
                case "STRUCT":
                    // STRUCT data must be an object[] whose items are ICommandParameter instances;
                    // either cast yielding null makes the loop or the recursive call throw.
                    object[] values = commandParameter.Data as object[];
                    for (int i = 0; i < values.Length; i++)
                    {
                        string[] subresult = getStringEntriesFromCommandParamter(values[i] as ICommandParameter);
                        for (int j = 0; j < subresult.Length; j++)
                        {
                            // The structure name prefixes each member path, so member "x" of "s"
                            // turns "x':NumberInt(1)" into "s.x':NumberInt(1)".
                            subresult[j] = string.Format("{0}.{1}", jsonEscape(commandParameter.Name), subresult[j]);
                        }
                        result.AddRange(subresult);
                    }

                    break;
                case "ARRAY":
                    // For array elements the element's own escaped name is cut off and replaced by
                    // the array name and index, so element "e" at index 2 of "arr" turns "e':true"
                    // into "arr.2':true", and a struct element's "e.m':..." becomes
                    // "arr.2.m':...".
                    for (int i = 0; i < (commandParameter.Data as object[]).Length; i++)
                    {
                        string[] subresult = getStringEntriesFromCommandParamter((commandParameter.Data as object[])[i] as ICommandParameter);
                        for (int j = 0; j < subresult.Length; j++)
                        {
                            //separate element name from member path and value
                            string temp = subresult[j].Substring((jsonEscape(((commandParameter.Data as object[])[i] as ICommandParameter).Name) ?? string.Empty).Length);
                            //insert index for
                            subresult[j] = string.Format("{0}.{1}{2}", jsonEscape(commandParameter.Name), i.ToString(), temp);
                        }
                        result.AddRange(subresult);
                    }
                    break;
                case "LREAL":
                case "REAL":
                    if (string.IsNullOrEmpty(commandParameter.Data.ToString())) break;
                    // Floating values use invariant formatting inside NumberDecimal with single
                    // quotes, for example NumberDecimal('2.5').
                    result.Add(string.Format("{0}':NumberDecimal('{1}')", jsonEscape(commandParameter.Name), Convert.ToString(commandParameter.Data, CultureInfo.InvariantCulture)));
                    break;
                case "UDINT":
                case "UINT":
                case "DINT":
                case "INT":
                    if (string.IsNullOrEmpty(commandParameter.Data.ToString())) break;
                    // Values above Int32.MaxValue, such as a UDINT of 4000000000, switch to
                    // NumberLong; others use NumberInt without quotes.
                    result.Add(string.Format("{0}':{2}({1})", jsonEscape(commandParameter.Name), commandParameter.Data.ToString(), (long.TryParse(commandParameter.Data.ToString(), out long big) && big > int.MaxValue) ? "NumberLong" : "NumberInt"));
                    break;
                case "ULINT":
                case "LINT":
                    if (string.IsNullOrEmpty(commandParameter.Data.ToString())) break;
                    result.Add(string.Format("{0}':NumberLong({1})", jsonEscape(commandParameter.Name), commandParameter.Data.ToString()));
                    break;
                case "STRING":
                case "WSTRING":
                    if (string.IsNullOrEmpty(commandParameter.Data.ToString())) break;
                    // String values are escaped and wrapped in double quotes, so embedded quotes
                    // or backslashes cannot end the literal early.
                    result.Add(string.Format("{0}':\"{1}\"", jsonEscape(commandParameter.Name), jsonEscape(commandParameter.Data.ToString())));
                    break;
                case "DateTime":
                    // Microsoft will only support 7 millisecond digets, yet MongoDB support up to 9 digits, so our microsecond data get lost
                    string date = commandParameter.Data.ToString();
                    if (string.IsNullOrEmpty(date)) break;
                    if (date == "CURRENT_TIMESTAMP")
                    {
                        // UTC time makes the "o" format end in "Z" with seven fraction digits.
                        DateTime now = DateTime.Now.ToUniversalTime();
                        date = now.ToString("o");
                        // SQL Server seems to only support 3 digits of precision
                        int precision = (date.Length - date.IndexOf('.') - 5);
                        // After the dot come seven digits and "Z", so Length minus dot position
                        // minus 5 is 4, and removing four characters from the fourth digit leaves
                        // ".fffZ".
                        date = date.Remove(date.IndexOf('.') + 4, precision);
                    }
                    // Dates other than CURRENT_TIMESTAMP are passed through as their text, only
                    // escaped, without parsing or precision trimming.
                    result.Add(string.Format("{0}':ISODate(\"{1}\")", jsonEscape(commandParameter.Name), jsonEscape(date)));
                    break;
                case "BOOL":
                    string value = commandParameter.Data.ToString();
                    if (string.IsNullOrEmpty(value)) break;
                    // Controller flags may arrive as 0 or 1, or as True or False; these become JSON
                    // literals. Any other text is written as it stands.
                    if (value == "0") value = "false";
                    else if (value == "1") value = "true";
                    else if (value == "True" || value == "False") value = value.ToLower();
                    result.Add(string.Format("{0}':{1}", jsonEscape(commandParameter.Name), value));
                    break;
                default:
                    if (!string.IsNullOrEmpty(commandParameter.Data.ToString()))
                        result.Add(string.Format("{0}':{1}", jsonEscape(commandParameter.Name), commandParameter.Data.ToString()));
                    break;

            }
            return result.ToArray();
        }

        #endregion

        #region Helper Functions

        private static string jsonEscape(string value)
        {
            // Null and empty strings are returned unchanged rather than encoded.
            if (string.IsNullOrEmpty(value)) return value;
            return JsonEncodedText.Encode(value).ToString();
        }

        /// <summary>
        /// Joins the attributes in list order as "\"key\": value" pairs, so the order chosen by
        /// each caller is the field order of the command document.
        /// </summary>
        private string generateCommand(string dbName, List<KeyValuePair<string, string>> Attributes)
        {
            string line = string.Empty, t = string.Empty;
            if (base.LineBreaks == true) line = "\n";
            if (base.TabStops == true) t = "\t";
            string result = string.Empty;
            foreach (KeyValuePair<string, string> attribute in Attributes)
            {
                string current = string.Format("\"{0}\": {1}", attribute.Key, attribute.Value);
                if (string.IsNullOrEmpty(result))
                {
                    result = current;
                }
                else
                {
                    result = string.Join(string.Format(",{0}{1}", line, t), result, current);
                }
            }

            // The layout puts a newline and one tab after the opening brace and a newline before
            // the closing one; with no flags, a drop of Users gives {"drop": "Users"}.
            return string.Format("{2}{4}{5}{1}{4}{3}", dbName, result, "{", "}", line, t);
        }

        #endregion
    }
}
