using System;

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
                if (SQLCommand.StartsWith("SELECT"))
                {
                    int startIndex = SQLCommand.ToUpper().IndexOf("SELECT ") + 7;
                    int endIndex = SQLCommand.ToUpper().IndexOf(" FROM ");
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
