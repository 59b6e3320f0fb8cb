/*
 * Reads the select list of a SELECT command as column names, with spaces, brackets, quotes,
 * backticks and semicolons removed through the inherited replaceSymbols; any other command gives
 * null.
 */
using System;
using System.Text.RegularExpressions;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class SQLDataBaseSELECTCommand : SQLDatabaseCmd
    {
        // Constructors...
        public SQLDataBaseSELECTCommand(string cmd)
            : base(cmd) { }

        // Properties...
        public string[] SelectedColumns {
            get {
                if (SQLCommand.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    // The list runs from after the first "SELECT " to the first FROM with
                    // whitespace on both sides, or to the end. For example, SELECT [a], b FROM t
                    // gives a and b.
                    int startIndex = SQLCommand.ToUpper().IndexOf("SELECT ") + 7;
                    Match fromMatch = Regex.Match(SQLCommand, @"\sFROM\s", RegexOptions.IgnoreCase);
                    int endIndex = fromMatch.Success ? fromMatch.Index : SQLCommand.Length;
                    string set = SQLCommand.Substring(startIndex, endIndex - startIndex);

                    foreach (string symbol in replaceSymbols)
                    {
                        set = set.Replace(symbol, "");
                    }

                    return set.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                } else
                {
                    return null;
                }
            }
        }
    }
}
