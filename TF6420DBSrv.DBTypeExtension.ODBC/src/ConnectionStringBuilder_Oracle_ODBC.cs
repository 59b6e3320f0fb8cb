/*
 * Builds the Oracle-over-ODBC connection-string script as an XML string and passes it to the ODBC
 * base builder. Each constructor hands the base the same script, then fills the entries in one of
 * three ways: reset to defaults, add the caller's entries, or reset from saved settings. The
 * script lists the available settings and the entries shown to the user, in order. It also holds
 * one binding that swaps the Dbq and Server entries depending on the selected driver name.
 */
using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class ConnectionStringBuilder_Oracle_ODBC : ConnectionStringBuilder_ODBC
    {
        /// <summary>
        /// Written into the script's DBTypeID attribute and returned by DBTypeID;
        /// DBType_Oracle_ODBC also reports 6.
        /// </summary>
        private const int cDBTypeID = 6;

        /// <summary>
        /// The script is passed to the base constructor first, so the base already holds it when
        /// ResetEntries runs in the body.
        /// </summary>
        public ConnectionStringBuilder_Oracle_ODBC() : base(Script)
        {
            ResetEntries();
        }

        /// <summary>
        /// No ResetEntries call here, so only the supplied entries are added; null or empty
        /// handling is left to AddEntryRange.
        /// </summary>
        public ConnectionStringBuilder_Oracle_ODBC(ICollection<IConnectionStringEntry> entries) : base(Script)
        {
            AddEntryRange(entries);
        }

        /// <summary>
        /// Rebuilds the entries from stored settings rather than from defaults.
        /// </summary>
        public ConnectionStringBuilder_Oracle_ODBC(DBTypeSettings settings) : base(Script)
        {
            ResetEntries(settings);
        }

        public override int DBTypeID { get { return cDBTypeID; } }

        /// <summary>
        /// Returns a newly built string on every call, because the Script getter builds a new
        /// XDocument each time.
        /// </summary>
        public override string ToScript()
        {
            return Script;
        }

        /// <summary>
        /// Static because a constructor's base(...) call cannot use instance members; all three
        /// constructors rely on this.
        /// </summary>
        static string Script
        {
            get
            {
                // Dbq starts visible and Server hidden, which matches the state the binding sets
                // for a driver whose name contains "microsoft odbc for oracle". When the Driver
                // entry changes, that match adds Dbq and removes Server; any other driver removes
                // Dbq and adds Server.
                return new XDocument(
                    new XElement("ConnStrEntryScript",
                        new XAttribute("DBTypeID", cDBTypeID),
                        new XAttribute("Version", "1.0.0.0"),
                        new XElement("BuildFormat",
                            new XAttribute("Type", "Standard")),
                        //Settings is only a list of all available entries, but in any order. This list is do not contain builder informantions like tipp, etc...
                        new XElement("Settings",
                            new XElement("Setting", "Driver"),
                            new XElement("Setting", "Dbq"),
                            new XElement("Setting", "Server"),
                            new XElement("Setting", "Uid"),
                            new XElement("Setting", "Pwd")),
                        new XElement("Entries",
                            new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Comment),
                                "Attention: ODBC driver list contains all installed driver from target. Select a valid driver for Oracle."),
                            new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Driver_Odbc), new XAttribute("Setting", "Driver"),
                                "Driver"),
                            new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Dbq"), new XAttribute("Visible", true),
                                "Dbq"),
                            new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Server"), new XAttribute("Visible", false),
                                "Server"),
                            new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Uid"),
                                "Uid"),
                            new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Password), new XAttribute("Setting", "Pwd"),
                                "Pwd")),

                        new XElement("Bindings",
                            new XElement("Bind", new XAttribute("Type", ConnStringScriptBindingType.EntryChange),
                                new XElement("Entry", "Driver"),
                                new XElement("Condition", new XAttribute("Type", ConnStringScriptConditionType.Contains), new XAttribute("Value", @"microsoft odbc for oracle"),
                                    new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Add), "Dbq"),
                                    new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Server")),
                                new XElement("Condition", new XAttribute("Type", ConnStringScriptConditionType.NotContains), new XAttribute("Value", @"microsoft odbc for oracle"),
                                    new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Dbq"),
                                    new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Add), "Server")
                                )))
                        )).ToString();
            }
        }
    }
}
