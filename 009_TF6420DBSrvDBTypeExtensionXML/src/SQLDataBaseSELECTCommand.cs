using System;

using System.Xml.XPath;



namespace TF6420DBSrv.DBTypeExtension.XML
{
    public class SQLDataBaseSELECTCommand : SQLDatabaseCmd
    {
        public SQLDataBaseSELECTCommand(string cmd) : base(cmd)
        {
        }

        /// <summary>
        /// The StartsWith check is case-sensitive, so a lower-case "select" gives null. Columns are
        /// split on commas after removing replaceSymbols, e.g. "SELECT [a], b FROM t" gives
        /// {"a","b"}.
        /// </summary>
        public string[] SelectedColumns
        {
            get
            {
                if (SQLCommand.StartsWith("SELECT"))
                {
                    int start = this.SQLCommand.ToUpper().IndexOf("SELECT ") + 7;
                    int end = this.SQLCommand.ToUpper().IndexOf(" FROM ");

                    // Requires " FROM " to follow the column list; without it, end is -1 and
                    // Substring throws.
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
