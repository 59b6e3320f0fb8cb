/*
 * Parses an INSERT command string into one column/value pair per schema column. getInsertColumns
 * reads the column list in parentheses before VALUES. getInsertValues cuts the value list after
 * VALUES, first swapping quoted literals for numbered tokens so that commas and spaces inside them
 * survive the split. InsertValues joins both against Schema, which must be set before it is read
 * whenever a value list is found. Condition is hidden here so that it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using System.Xml.XPath;



namespace TF6420DBSrv.DBTypeExtension.XML
{
    /// <summary>
    /// Works on the CR/LF-free text and the replaceSymbols list kept by SQLDatabaseCmd.
    /// </summary>
    public class SQLDataBaseINSERTCommand : SQLDatabaseCmd
    {
        public SQLDataBaseINSERTCommand(string cmd) : base(cmd)
        {
        }



        /// <summary>
        /// Returns the column names from the parentheses before VALUES, or null when no column list
        /// is given or the command is not an INSERT with a VALUES list, in any casing.
        /// </summary>
        private string[] getInsertColumns()
        {
            // StartsWith does not trim, so a command with leading white space gives null.
            if (SQLCommand.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
            {
                string insertColumns = string.Empty;

                // VALUES counts only as a whole word followed by its parenthesis.
                Match valuesMatch = Regex.Match(SQLCommand, @"\bVALUES\s*\(", RegexOptions.IgnoreCase);
                if (!valuesMatch.Success)
                    return null;
                int idx_values = valuesMatch.Index;

                string keyPart = this.SQLCommand.Substring(0, idx_values);
                string valuePart = this.SQLCommand.Substring(idx_values + 6, this.SQLCommand.Length - (idx_values + 6));

                // IndexOf gives -1 when there is no parenthesis, so the start becomes 0 and the
                // test below returns null, as for "INSERT INTO t VALUES (1,2)".
                int insertColumnsStart = keyPart.IndexOf("(") + 1;
                int insertColumnsEnd = 0;

                string[] insertValues = null;

                if (insertColumnsStart > 0)
                {
                    // Example: keyPart "INSERT INTO t ([a], b) " takes the text between the first
                    // "(" and the last ")", giving "[a], b", which becomes "a,b" after symbol
                    // removal and splits into {"a","b"}.
                    insertColumnsEnd = keyPart.LastIndexOf(")");
                    insertColumns = keyPart.Substring(insertColumnsStart, insertColumnsEnd - insertColumnsStart);

                    foreach (string ss in replaceSymbols)
                        insertColumns = insertColumns.Replace(ss, "");

                    // RemoveEmptyEntries drops empty names, so "a,,b" still gives two columns.
                    insertValues = insertColumns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }

                return insertValues;
            }
            else
                return null;

        }

        private string[] getInsertValues()
        {
            // Unlike getInsertColumns, this needs a space before VALUES and does not check for
            // INSERT; 7 skips " VALUES".
            if (SQLCommand.ToUpper().Contains(" VALUES"))
            {
                int idx_values = SQLCommand.ToUpper().IndexOf(" VALUES");
                string rline = SQLCommand.Substring(idx_values + 7, SQLCommand.Length - (idx_values + 7));

                int literalStart = 0;
                int literalEnd = 0;


                List<string> literals = new List<string>();



                // Each quoted literal is moved to literals and replaced by a 1-based token,
                // e.g. ('a b',1) becomes ({1},1) with list {"a b"}. A doubled quote inside a literal
                // stays in it as one quote; an unmatched quote ends the scan.
                while (rline.Contains("'"))
                {
                    // literalStart is the index just after the opening quote.
                    literalStart = rline.IndexOfAny(new char[] { '\'' }, 0) + 1;
                    literalEnd = literalStart;
                    literalEnd = rline.IndexOfAny(new char[] { '\'' }, literalEnd);
                    // A doubled quote is skipped as a pair: in 'it''s' the search jumps past "''"
                    // and stops at the final quote.
                    while (literalEnd >= 0 && literalEnd + 1 < rline.Length && rline[literalEnd + 1] == '\'')
                        literalEnd = rline.IndexOfAny(new char[] { '\'' }, literalEnd + 2);
                    if (literalEnd < 0)
                        break;

                    literals.Add(rline.Substring(literalStart, literalEnd - literalStart).Replace("''", "'"));
                    // Removes the opening quote through the closing quote, that is literalEnd -
                    // literalStart + 2 characters, before the token is inserted at the same place.
                    rline = rline.Remove(literalStart - 1, literalEnd - (literalStart - 2));
                    rline = rline.Insert(literalStart - 1, "{" + literals.Count.ToString() + "}");
                }

                // The values lie between the first "(" and the last ")" of what remains, so the
                // text is expected to hold both.
                int valueStart = rline.IndexOf("(") + 1;
                int valueEnd = rline.LastIndexOf(")");

                // Spaces can be stripped here because literal text is already held as tokens;
                // empty entries are kept, so the count matches the commas.
                string[] valuesLine = rline.Substring(valueStart, valueEnd - valueStart).Replace(" ", "").Split(new char[] { ',' });


                if (literals.Count > 0)
                {
                    // Each element takes back the first literal whose token it holds, e.g.
                    // {"{1}","2"} with literals {"a b"} gives {"a b","2"}. The quotes are not
                    // restored, so 'a b' and a number both end up as plain text.
                    for (int k = 0; k < valuesLine.Length; k++)
                    {
                        for (int j = 0; j < literals.Count; j++)
                        {
                            if (valuesLine[k].Contains("{" + (j + 1).ToString() + "}"))
                            {
                                valuesLine[k] = valuesLine[k].Replace("{" + (j + 1).ToString() + "}", literals[j]);
                                break;
                            }
                        }
                    }
                }

                literals.Clear();
                return valuesLine;
            }
            else
                return null;
        }



        /// <summary>
        /// Gives an empty array when no value list is found. Without a column list, values map to
        /// Schema by position only when the counts are equal; otherwise the result is empty. With a
        /// column list, the two counts must match, and the result follows Schema order.
        /// </summary>
        public ST_InsertValue[] InsertValues
        {
            get
            {
                string[] columns = this.getInsertColumns();
                string[] values = this.getInsertValues();

                List<ST_InsertValue> result = new List<ST_InsertValue>();
                if (values == null)
                    return result.ToArray();

                if (columns == null)
                {
                    // columns <= 由于原命令中未提及Insert的columns，因此需要按照Schema提供的Column获取值
                    if (this.Schema.Count == values.Length)
                        for (int i = 0; i < values.Length; i++)
                            result.Add(new ST_InsertValue(this.Schema[i].ColumnName, this.Schema[i].TypeName, values[i]));
                }
                else if (columns.Length == values.Length)
                {
                    // Columns match schema names case-insensitively. Example: schema (ID, Name,
                    // Val), columns {"name","id"}, values {"x","5"} gives ID=5, Name=x, Val="".
                    for (int i = 0; i < this.Schema.Count; i++)
                    {
                        for (int j = 0; j < columns.Length; j++)
                            if (columns[j].ToUpper() == this.Schema[i].ColumnName.ToUpper())
                            {
                                result.Add(new ST_InsertValue(this.Schema[i].ColumnName, this.Schema[i].TypeName, values[j]));
                                break;
                            }
                        // Each pass adds at most one entry through the inner loop, so a count
                        // below i+1 means schema column i was not listed and it gets an empty
                        // value. This keeps exactly one entry per schema column.
                        if ((result.Count - 1) < i)
                            result.Add(new ST_InsertValue(this.Schema[i].ColumnName, this.Schema[i].TypeName, ""));
                    }
                }

                return result.ToArray();
            }
        }

        /// <summary>
        /// "new" hides the base member only; read through a SQLDatabaseCmd reference, the base
        /// Condition still runs.
        /// </summary>
        public new string Condition { get { throw new NotSupportedException(); } }


        #region "struct"
        /// <summary>
        /// Holds the schema's column and type names and the value text taken from the command.
        /// </summary>
        public struct ST_InsertValue
        {
            public string ColumnName;
            public string ColumnType;
            public string ColumnValue;

            public ST_InsertValue(string name, string type, string val)
            {
                this.ColumnName = name;
                this.ColumnType = type;
                this.ColumnValue = val;
            }
        }
        #endregion
    }


}
