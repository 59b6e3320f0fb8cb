/*
 * Splits an INSERT command into column names and values and pairs them with the columns of the
 * attached Schema. InsertValues calls getInsertColumns and getInsertValues, which both read the
 * inherited SQLCommand, and builds one ST_InsertValue per schema column when the command has a
 * column list. Column names are stripped with the inherited replaceSymbols. Quoted values are cut
 * out before the split, so commas and spaces inside them survive. Schema is read only after values
 * have been found.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class SQLDataBaseINSERTCommand : SQLDatabaseCmd
    {
        // Structures...
        public struct ST_InsertValue
        {
            /// <summary>
            /// ColumnName and ColumnType come from the schema item, not from the command text.
            /// ColumnValue is the value text with its quotes removed, or empty for a schema column
            /// the command does not list.
            /// </summary>
            public string ColumnName;
            public string ColumnType;
            public string ColumnValue;

            public ST_InsertValue(string name, string type, string val)
            {
                ColumnName = name;
                ColumnType = type;
                ColumnValue = val;
            }
        }

        // Constructors...
        public SQLDataBaseINSERTCommand(string cmd)
            : base(cmd) { }

        // Properties...
        public ST_InsertValue[] InsertValues {
            get {
                string[] cols = getInsertColumns();
                string[] vals = getInsertValues();
                List<ST_InsertValue> result = new List<ST_InsertValue>();

                // A command with no VALUES list gives an empty array without reading Schema.
                if (vals == null) return result.ToArray();

                // Without a column list, values map to schema columns by position, and only when
                // the counts match; otherwise the result is empty.
                if (cols == null)
                {
                    if (this.Schema.Count == vals.Length)
                    {
                        for (int index = 0; index < vals.Length; index++)
                        {
                            result.Add(new ST_InsertValue(this.Schema[index].ColumnName, this.Schema[index].TypeName, vals[index]));
                        }
                    }
                } else if (cols.Length == vals.Length)
                {
                    // Output follows schema order, not command order. Command columns missing from
                    // the schema are dropped, and if the column and value counts differ the result
                    // is empty.
                    for (int index = 0; index < this.Schema.Count; index++)
                    {
                        for (int subIndex = 0; subIndex < cols.Length; subIndex++)
                        {
                            // Names are compared case-insensitively, and if a column is listed
                            // twice the first one wins.
                            if (cols[subIndex].ToUpper() == this.Schema[index].ColumnName.ToUpper())
                            {
                                result.Add(new ST_InsertValue(this.Schema[index].ColumnName, this.Schema[index].TypeName, vals[subIndex]));
                                break;
                            }
                        }

                        // Each schema index adds exactly one entry, so after a match Count equals
                        // index + 1. Count - 1 below index means no column matched. For example,
                        // with schema (id, name, age) and command columns (name, id), age gets an
                        // empty value.
                        if (result.Count - 1 < index)
                        {
                            result.Add(new ST_InsertValue(this.Schema[index].ColumnName, this.Schema[index].TypeName, ""));
                        }
                    }
                }

                return result.ToArray();
            }
        }
        /// <summary>
        /// Hides the base Condition, so through this type it throws NotSupportedException. A call
        /// through a SQLDatabaseCmd reference still runs the base WHERE parsing.
        /// </summary>
        public string Condition {
            get {
                throw new NotSupportedException();
            }
        }

        // Methods...
        private string[] getInsertColumns()
        {
            if (SQLCommand.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
            {
                string cols = string.Empty;
                // VALUES counts only as a whole word followed by an opening parenthesis, in any
                // casing; without that there is no column list.
                Match valuesMatch = Regex.Match(SQLCommand, @"\bVALUES\s*\(", RegexOptions.IgnoreCase);
                int valuesIndex = valuesMatch.Success ? valuesMatch.Index : -1;
                if (valuesIndex < 0) return null;
                string firstSplit = SQLCommand.Substring(0, valuesIndex);
                string secondSplit = SQLCommand.Substring(valuesIndex + 6, SQLCommand.Length - (valuesIndex + 6));
                // When no parenthesis comes before VALUES, IndexOf gives -1 and the result is 0.
                // So INSERT INTO t VALUES (1,2) returns null and falls back to mapping by
                // position.
                int colsStartIndex = firstSplit.IndexOf("(") + 1;
                int colsEndIndex = 0;
                string[] result = null;

                if (colsStartIndex > 0)
                {
                    colsEndIndex = firstSplit.LastIndexOf(")");
                    cols = firstSplit.Substring(colsStartIndex, colsEndIndex - colsStartIndex);

                    // Spaces, brackets, quotes, backticks and semicolons are removed, so (a, [b])
                    // gives a,b and then the names a and b.
                    foreach (string symbol in replaceSymbols)
                    {
                        cols = cols.Replace(symbol, "");
                    }

                    result = cols.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }

                return result;
            } else
            {
                return null;
            }
        }
        private string[] getInsertValues()
        {
            // The search ignores case but needs a space before VALUES; the +7 skips that space and
            // the keyword.
            if (SQLCommand.ToUpper().Contains(" VALUES"))
            {
                int valuesStartIndex = SQLCommand.ToUpper().IndexOf(" VALUES");
                string helpString = SQLCommand.Substring(valuesStartIndex + 7, SQLCommand.Length - (valuesStartIndex + 7));
                int strStartIndex = 0;
                int strEndIndex = 0;
                int resultIndex = 0;
                List<string> strList = new List<string>();

                // Each quoted literal is moved into strList and replaced by a 1-based token. For "
                // ('it''s', 5)", the doubled quote is skipped, the text it''s becomes it's, and
                // the line becomes " ({1}, 5)". A quote with no closing partner ends the scan.
                while (helpString.Contains("'"))
                {
                    strStartIndex = helpString.IndexOfAny(new char[] { '\'' }, 0) + 1;
                    strEndIndex = strStartIndex;
                    resultIndex = helpString.IndexOfAny(new char[] { '\'' }, strEndIndex);
                    while (resultIndex >= 0 && resultIndex + 1 < helpString.Length && helpString[resultIndex + 1] == '\'')
                        resultIndex = helpString.IndexOfAny(new char[] { '\'' }, resultIndex + 2);
                    if (resultIndex < 0) break;
                    strList.Add(helpString.Substring(strStartIndex, resultIndex - strStartIndex).Replace("''", "'"));
                    // Removes the literal together with both of its quotes (its length + 2) and
                    // puts the token where the opening quote was.
                    helpString = helpString.Remove(strStartIndex - 1, resultIndex - (strStartIndex - 2));
                    helpString = helpString.Insert(strStartIndex - 1, "{" + strList.Count.ToString() + "}");
                }

                int valuesPart1Index = helpString.IndexOf("(") + 1;
                int valuesPart2Index = helpString.LastIndexOf(")");
                // Spaces are removed only from unquoted text, because quoted text is already
                // tokenised at this point.
                string[] result = helpString.Substring(valuesPart1Index, valuesPart2Index - valuesPart1Index).Replace(" ", "").Split(new char[] { ',' });

                if (strList.Count > 0)
                {
                    for (int index = 0; index < result.Length; index++)
                    {
                        for (int subIndex = 0; subIndex < strList.Count; subIndex++)
                        {
                            // Each value takes the first token it contains. The quotes are not put
                            // back, so 'x' comes back as x.
                            if (result[index].Contains("{" + (subIndex + 1).ToString() + "}"))
                            {
                                result[index] = result[index].Replace("{" + (subIndex + 1).ToString() + "}", strList[subIndex]);
                                break;
                            }
                        }
                    }
                }

                strList.Clear();

                return result;
            } else
            {
                return null;
            }
        }
    }
}
