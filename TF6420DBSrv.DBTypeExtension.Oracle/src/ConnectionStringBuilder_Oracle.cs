/*
 * Describes an Oracle connection string as an XML script and passes it to the shared
 * ConnectionStringBuilder base. Each constructor hands the same script text to the base
 * constructor first. It then fills entries in one of three ways: a plain reset, a reset from given
 * DBTypeSettings, or adding a collection the caller supplies. The script links named settings to
 * entries and gives a format with #name# placeholders. It also declares a binding that adds or
 * removes the credential entries when the authentication flag changes.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.Oracle
{
    public class ConnectionStringBuilder_Oracle : ConnectionStringBuilder
    {
        /// <summary>
        /// Written into the script's DBTypeID attribute and returned by DBTypeID, so the two always
        /// match.
        /// </summary>
        private const int cDBTypeID = 19;

        /// <summary>
        /// Calls the reset with no settings argument, after the base has already received the
        /// script.
        /// </summary>
        public ConnectionStringBuilder_Oracle()
            : base(Script)
        {
            ResetEntries();
        }

        /// <summary>
        /// No reset call here; the given entries are added directly after the base constructor
        /// runs.
        /// </summary>
        public ConnectionStringBuilder_Oracle(ICollection<IConnectionStringEntry> entries)
            : base(Script)
        {
            AddEntryRange(entries);
        }

        /// <summary>
        /// Same as the default constructor, except the reset takes its values from the given
        /// settings.
        /// </summary>
        public ConnectionStringBuilder_Oracle(DBTypeSettings settings)
            : base(Script)
        {
            ResetEntries(settings);
        }

        public override int DBTypeID => cDBTypeID;

        /// <summary>
        /// Returns a newly built copy of the script, equal in content to the text the constructors
        /// pass to the base.
        /// </summary>
        public override string ToScript()
        {
            return Script;
        }

        /// <summary>
        /// Rebuilt on every access. The format string resolves to
        /// "...(PROTOCOL=#Connection_Protocol#)(HOST=#Connection_Server#)(PORT=#Connection_Port#)...(SERVER=DEDICATED)(SERVICE_NAME=#Connection_Database#)));#ADDITIONAL#",
        /// so index 3 becomes fixed text with no # markers, while the other four become
        /// placeholders. Defaults are TCP, 1521 and false. Schema has an entry but no placeholder
        /// in the format. User Id and Password are the only Additional entries and are hidden. The
        /// binding adds them when Authentication equals true and removes them when it equals false.
        /// Enum and bool attribute values are written as their text names.
        /// </summary>
        static string Script => new XDocument(
                new XElement("ConnStrEntryScript",
                    new XAttribute("DBTypeID", cDBTypeID),
                    new XAttribute("Version", "1.0.0.0"),

                    new XElement("BuildFormat",
                        new XAttribute("Type", "Formated"),
                        string.Format("Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=#{0}#)(HOST=#{1}#)(PORT=#{2}#)))(CONNECT_DATA=(SERVER={3})(SERVICE_NAME=#{4}#)));#ADDITIONAL#", "Connection_Protocol", "Connection_Server", "Connection_Port", "DEDICATED", "Connection_Database")
                    ),

                    new XElement("Settings",
                        new XElement("Setting", new XAttribute("Default", "TCP"), "Connection_Protocol"),
                        new XElement("Setting", "Connection_Server"),
                        new XElement("Setting", "Connection_Database"),
                        new XElement("Setting", "Connection_Schema"),
                        new XElement("Setting", new XAttribute("Default", "1521"), "Connection_Port"),

                        new XElement("Setting", new XAttribute("Default", false), "Authentication_Authentication"),
                        new XElement("Setting", "Authentication_UserID"),
                        new XElement("Setting", "Authentication_Password")
                    ),

                    new XElement("Entries",
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Server"), new XAttribute("Internal", true), "Host"),
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Database"), new XAttribute("DisplayName", "Service Name"), new XAttribute("Internal", true), "ServiceName"),
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Schema"), new XAttribute("Internal", true), "Schema"),
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Protocol"), new XAttribute("Internal", true), "Protocol"),
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Port"), new XAttribute("Internal", true), "Port"),
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Checked), new XAttribute("Setting", "Authentication_Authentication"), new XAttribute("Internal", true), "Authentication"),
                        new XElement("Entry", new XAttribute("Id", "1"), new XAttribute("Type", ConnStringEntryType.Additional), new XAttribute("Setting", "Authentication_UserID"), new XAttribute("Visible", false), "User Id"),
                        new XElement("Entry", new XAttribute("Id", "2"), new XAttribute("Type", ConnStringEntryType.Additional_Pwd), new XAttribute("Setting", "Authentication_Password"), new XAttribute("Visible", false), "Password")
                    ),

                    new XElement("Bindings",
                        new XElement("Bind", new XAttribute("Type", ConnStringScriptBindingType.EntryChange),
                            new XElement("Entry", "Authentication_Authentication"),
                            new XElement("Condition", new XAttribute("Type", ConnStringScriptConditionType.Equals), new XAttribute("Value", true),
                                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Add), "Authentication_UserID"),
                                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Add), "Authentication_Password")),
                            new XElement("Condition", new XAttribute("Type", ConnStringScriptConditionType.Equals), new XAttribute("Value", false),
                                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_UserID"),
                                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_Password"))))
                    )
            ).ToString();
    }
}
