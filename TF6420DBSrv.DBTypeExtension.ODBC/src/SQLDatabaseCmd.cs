/*
 * Holds one SQL command text and derives from it a table name (DBTable) and a parameter-style
 * WHERE clause (Condition); the INSERT and SELECT subclasses parse the same text further.
 * SQLCommand is fixed by the constructor. Schema is assigned afterwards and must be set before
 * Condition is read on a command with a WHERE clause. The subclasses share replaceSymbols to strip
 * identifier delimiters.
 */
using System;
using System.Text.RegularExpressions;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    /// <summary>
    /// SQL Datenbank Kommando ODBC
    /// </summary>
    public class SQLDatabaseCmd
    {
        private DataSchema _Schema;
        private string _DBDataBase = String.Empty;
        private string _DBTable = String.Empty;
        private string _SQLCommand = String.Empty;

        /// <summary>
        /// Replace Symbols
        /// </summary>
        protected string[] replaceSymbols = new string[] { " ", "[", "]", "\"", "'", "`", ";"};

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cmd">SQL Kommando</param>
        public SQLDatabaseCmd(string cmd)
        {
            this._SQLCommand = cmd;
        }

        /// <summary>
        /// Datanbank für die Operation
        /// </summary>
        public string DBDatabase
        {
            get
            {
                return this._DBDataBase;
            }
            set
            {
                this._DBDataBase = value;
            }
        }
        /// <summary>
        /// Datenbank Tabelle für die Operation
        /// </summary>
        public string DBTable
        {
            get
            {
                // Recomputed from SQLCommand on every read. Commands other than INSERT, SELECT,
                // DELETE and DROP give an empty name.
                this._DBTable = String.Empty;
                if (!String.IsNullOrEmpty(this._SQLCommand))
                {
                    // Kreiere DB Tabellen Namen
                    string tmp = this._SQLCommand.ToUpper();
                    if (tmp.StartsWith("INSERT"))
                    {
                        // Every INSERT and INTO is removed, so the table name comes first after
                        // trimming.
                        tmp = tmp.Replace("INSERT", "").Replace("INTO", "");
                    }
                    else if (tmp.StartsWith("SELECT") || tmp.StartsWith("DELETE"))
                    {
                        // Skips past the first whole word FROM.
                        tmp = tmp.Substring(Regex.Match(tmp, @"\bFROM\b").Index + 4);
                    }
                    else if (tmp.StartsWith("DROP"))
                    {
                        // The +5 skips the word TABLE.
                        tmp = tmp.Substring(tmp.IndexOf("TABLE") + 5, tmp.Length - (tmp.IndexOf("TABLE") + 5));
                    }
                    else
                    {
                        return this._DBTable;
                    }
                    tmp = tmp.Trim();
                    // A double-quoted name keeps its opening quote here and is cut at the closing
                    // one, so it may contain spaces. An unquoted name ends at the first space.
                    if (tmp.StartsWith("\""))
                    {
                        tmp = tmp.Substring(0, tmp.IndexOf("\"", 1));
                    }
                    else if (tmp.IndexOf(" ") > 0)
                    {
                        tmp = tmp.Substring(0, tmp.IndexOf(" "));
                    }

                    #region Tabellennamen SQLiteAdministrator Bug fix (getTableName())
                    // tmp comes from the uppercase copy, so its position is looked up in uppercase
                    // text and the same span is cut from the original to keep its casing. For
                    // example, insert into MyTab (a) values (1) gives MYTAB and then MyTab.
                    this._DBTable = this._SQLCommand.Substring(this._SQLCommand.ToUpper().IndexOf(tmp), tmp.Length);
                    foreach (string replaceSymbol in this.replaceSymbols)
                    {
                        // Spaces are kept so that a quoted name such as "My Tab" survives.
                        // Brackets, quotes, backticks and semicolons are removed, so [Orders];
                        // becomes Orders.
                        if ((replaceSymbol != " "))
                        {
                            this._DBTable = this._DBTable.Replace(replaceSymbol, "");
                        }
                    }
                    #endregion

                }


                return this._DBTable;
            }
        }
        /// <summary>
        /// Schema der Datenbank
        /// </summary>
        public DataSchema Schema
        {
            get
            {
                return this._Schema;
            }
            set
            {
                this._Schema = value;
            }
        }
        /// <summary>
        /// SQL Kommando
        /// </summary>
        public string SQLCommand
        {
            get
            {
                return this._SQLCommand;
            }
        }

        /// <summary>
        /// Zusätzliche Bedingung
        /// </summary>
        public string Condition
        {
            get
            {
                // Built anew from SQLCommand and Schema on every read.
                return this.createCondition();
            }
        }

        /// <summary>
        /// Bilde die Anweisung nach Wehre
        /// </summary>
        /// <returns>Where Anweisung</returns>
        private string createCondition()
        {
            // Schema Daten verarbeiten
            if (!String.IsNullOrEmpty(this.SQLCommand))
            {
                string tmp = String.Empty;
                string result = String.Empty;
                // Only WHERE with a space on each side counts, in any casing; otherwise the result
                // is empty.
                if (this.SQLCommand.ToUpper().Contains(" WHERE "))
                {
                    tmp = this.SQLCommand.Substring(this.SQLCommand.ToUpper().IndexOf(" WHERE ") + 7);
                    // Operators are tried longest first, and with the @@ collapse below each
                    // column reference ends up with a single @ prefix.
                    string[] symbols = new string[] { ">=", "<=", "!=", ">", "<", "=" };
                    foreach (DataSchemaItem schemaItem in this.Schema)
                    {
                        foreach (string symbol in symbols)
                        {
                            if (tmp.Contains(schemaItem.ColumnName + symbol) || tmp.Contains(schemaItem.ColumnName + " " + symbol)) // Spalten Name Fixen
                            {
                                // For id >= 5, the >= pass gives @id >= 5, then the later > pass
                                // matches again inside it and gives @@id >= 5.
                                tmp = tmp.Replace(schemaItem.ColumnName + symbol, "@" + schemaItem.ColumnName + symbol);
                                tmp = tmp.Replace(schemaItem.ColumnName + " " + symbol, "@" + schemaItem.ColumnName + " " + symbol);
                            }
                        }
                        // Collapses the doubled prefix left when a shorter operator matched inside
                        // a longer one. Column names are matched with case-sensitive ordinal
                        // Contains and Replace.
                        tmp = tmp.Replace("@@" + schemaItem.ColumnName, "@" + schemaItem.ColumnName);

                    }
                    // Drops one trailing semicolon. Only upper-case AND and OR with a space on
                    // each side are lowered, so id >= 5 AND name='x'; becomes @id >= 5 and
                    // @name='x'.
                    if (tmp.EndsWith(";")) { tmp = tmp.Substring(0, tmp.Length - 1); }
                    tmp = tmp.Replace(" AND ", " and ");
                    tmp = tmp.Replace(" OR ", " or ");
                    result = tmp;
                }

                return result;
            }
            else
            {
                return String.Empty;
            }
        }
    }
}
