/*
 * Holds one SQL command string with CR and LF removed and derives parts of it on each read.
 * DBTable finds the table name of INSERT, SELECT, DELETE and DROP commands in any casing, and
 * Condition rewrites the text after WHERE into a condition string with schema column names marked
 * by "@". Schema is set by the caller and must be present before Condition is read on a command
 * with a WHERE part, since foreach over a null Schema throws. Subclasses reuse replaceSymbols to
 * strip quoting characters from names.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using System.Xml.XPath;

using TF6420DBSrv.DBTypeDefinition;



namespace TF6420DBSrv.DBTypeExtension.XML
{
    public class SQLDatabaseCmd
    {

        private string _DBDataBase = string.Empty;
        private string _DBTable = string.Empty;
        private string _SQLCommand = string.Empty;

        private DataSchema _Schema;

        /// <summary>
        /// Spaces, brackets, quotes, backticks and semicolons; DBTable skips the space so quoted
        /// names keep inner spaces.
        /// </summary>
        protected string[] replaceSymbols = new string[]{ " ", "[", "]", "\"", "'", "`", ";" };



        public string DBDatabase
        {
            get { return _DBDataBase; }
            set { _DBDataBase = value; }
        }
        public string DBTable
        {
            get
            {
                // Recomputed on every read; unsupported command kinds, like an empty command, give
                // an empty name.
                _DBTable = string.Empty;
                if (!string.IsNullOrEmpty(this._SQLCommand))
                {
                    // The uppercase copy is used only to find positions; the name itself is cut
                    // from the original text below to keep its casing.
                    string pre = _SQLCommand.ToUpper();
                    if (pre.StartsWith("INSERT"))
                        pre = pre.Replace("INSERT", "").Replace("INTO", "");
                    else if (pre.StartsWith("SELECT") || pre.StartsWith("DELETE"))
                    {
                        // Line breaks are removed, so FROM may touch the text before it.
                        Match from = Regex.Match(pre, @"\bFROM\b");
                        pre = pre.Substring((from.Success ? from.Index : pre.IndexOf("FROM")) + 4);
                    }
                    else if (pre.StartsWith("DROP"))
                        pre = pre.Substring(pre.IndexOf("TABLE") + 5, pre.Length - (pre.IndexOf("TABLE") + 5));
                    else
                        return this._DBTable;

                    pre = pre.Trim();
                    // A quoted name is cut at its closing quote, so it may hold spaces: "My Tab"
                    // gives My Tab once the opening quote is stripped below. Otherwise the name
                    // ends at the first space.
                    if (pre.StartsWith("\""))
                        pre = pre.Substring(0, pre.IndexOf("\"", 1));
                    else if (pre.IndexOf(" ") > 0)
                        pre = pre.Substring(0, pre.IndexOf(" "));

                    // Finds the first place the uppercased name occurs in the uppercased command,
                    // e.g. "select * from Data1" gives DATA1 there and Data1 from the original.
                    this._DBTable = this._SQLCommand.Substring(this._SQLCommand.ToUpper().IndexOf(pre), pre.Length);
                    foreach (string chk in replaceSymbols)
                        if (chk != " ")
                            this._DBTable = _DBTable.Replace(chk, "");

                }
                return this._DBTable;
            }
        }
        public DataSchema Schema
        {
            get { return this._Schema; }
            set { this._Schema = value; }
        }
        public string SQLCommand { get { return this._SQLCommand; } }
        public string Condition { get { return createCondition(); } }


        public SQLDatabaseCmd(string cmd)
        {
            // Line breaks are removed, not replaced by spaces, so words split only by a line break
            // run together.
            this._SQLCommand = cmd.Replace("\r", "").Replace("\n", "");
        }


        #region "private method"

        private string createCondition()
        {
            if (!string.IsNullOrEmpty(this.SQLCommand))
            {
                string result_LinqCondition = string.Empty;
                string preprocessCondition = string.Empty;
                // WHERE needs a space on both sides; 7 skips " WHERE ".
                if (this.SQLCommand.ToUpper().Contains(" WHERE "))
                {
                    preprocessCondition = this.SQLCommand.Substring(this.SQLCommand.ToUpper().IndexOf(" WHERE ") + 7);
                    string[] comparations = new string[] { "=", "!=", ">=", "<=", "<", ">" };
                    foreach (DataSchemaItem item in this.Schema)
                    {
                        // Both the Contains tests and the regex are case-sensitive, so only names
                        // written as in the schema get marked. Example: "ID >= 3 AND Name='x'"
                        // becomes "@ID >= 3 and @Name='x'".
                        foreach (string spr in comparations)
                            if (preprocessCondition.Contains(item.ColumnName + spr) || preprocessCondition.Contains(item.ColumnName + " " + spr))
                            {
                                // A name already marked (or ending a longer name) is skipped, so "ID>=" does
                                // not become "@@ID>=" when ">" is tried after ">=".
                                preprocessCondition = Regex.Replace(preprocessCondition, "(?<![@\\w])" + Regex.Escape(item.ColumnName) + "(?= ?" + Regex.Escape(spr) + ")", "@" + item.ColumnName);
                            }
                    }

                    if (preprocessCondition.EndsWith(";"))
                        preprocessCondition = preprocessCondition.Substring(0, preprocessCondition.Length - 1);
                    // Only uppercase AND and OR with spaces on both sides are lowered; "And" stays
                    // as written.
                    preprocessCondition = preprocessCondition.Replace(" AND ", " and ");
                    preprocessCondition = preprocessCondition.Replace(" OR ", " or ");

                    result_LinqCondition = preprocessCondition;
                }
                else
                    result_LinqCondition = string.Empty;

                return result_LinqCondition;
            }
            else
                return string.Empty;
        }

        #endregion


    }

}
