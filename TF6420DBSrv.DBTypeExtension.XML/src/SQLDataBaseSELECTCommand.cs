using System;
using System.Text.RegularExpressions;

using System.Xml.XPath;



namespace TF6420DBSrv.DBTypeExtension.XML
{
    public class SQLDataBaseSELECTCommand : SQLDatabaseCmd
    {
        public SQLDataBaseSELECTCommand(string cmd) : base(cmd)
        {
        }

        /// <summary>
        /// Gives null unless the command starts with SELECT in any casing. Columns are split on
        /// commas after removing replaceSymbols, e.g. "SELECT [a], b FROM t" gives {"a","b"}.
        /// </summary>
        public string[] SelectedColumns
        {
            get
            {
                if (SQLCommand.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    int start = this.SQLCommand.ToUpper().IndexOf("SELECT ") + 7;
                    // The column list ends at FROM after any white space, or at the end without FROM.
                    Match fromMatch = Regex.Match(this.SQLCommand, @"\sFROM\s", RegexOptions.IgnoreCase);
                    int end = fromMatch.Success ? fromMatch.Index : this.SQLCommand.Length;

                    string cols = SQLCommand.Substring(start, end - start);
                    foreach (string ss in replaceSymbols)
                        cols = cols.Replace(ss, "");

                    return cols.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                    return null;
            }
        }

    }
}
