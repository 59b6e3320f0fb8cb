/*
 * Describes the IBM DB2 connection string for ODBC as an XML script. Each constructor hands this
 * script to the base builder before filling the entries, and ToScript returns it unchanged. The
 * Settings section names the keys the string is built from, with defaults for Port, Protocol and
 * LONGDATACOMPAT. The Entries section lists, in order, a comment line and then one entry per
 * setting, each tied to its key by its Setting attribute and typed as driver selection, plain
 * value or password. The script carries the same type ID, 7, that DBTypeID reports.
 */
using TF6420DBSrv.DBTypeDefinition;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class ConnectionStringBuilder_DB2_ODBC : ConnectionStringBuilder_ODBC
    {
        // Fields...
        private const int cDBTypeID = 7;

        // Constructors...
        public ConnectionStringBuilder_DB2_ODBC()
            : base(Script)
        {
            // Without arguments, the entries come from ResetEntries rather than from caller data.
            ResetEntries();
        }
        public ConnectionStringBuilder_DB2_ODBC(ICollection<IConnectionStringEntry> entries)
            : base(Script)
        {
            // Entries supplied by the caller are added as given, and no reset runs first.
            AddEntryRange(entries);
        }
        public ConnectionStringBuilder_DB2_ODBC(DBTypeSettings settings)
            : base(Script)
        {
            // The settings object is passed on to ResetEntries, which fills the entries from it.
            ResetEntries(settings);
        }

        // Properties...
        public override int DBTypeID { get { return cDBTypeID; } }

        // Methods...
        public override string ToScript()
        {
            // Script is a computed property, so the XML is built anew on every call and is
            // identical each time.
            return Script;
        }

        private static string Script {
            get {
                // Entry order below is the order of the Entries element. The comment entry has no
                // Setting attribute, unlike every other entry.
                return new XDocument(
                    new XElement("ConnStrEntryScript",
                        new XAttribute("DBTypeID", cDBTypeID),
                        new XAttribute("Version", "1.0.0.0"),
                        new XElement("BuildFormat",
                            new XAttribute("Type", "Standard")),
                        new XElement("Settings",
                            new XElement("Setting", "Driver"),
                            new XElement("Setting", "Hostname"),
                            new XElement("Setting", "Database"),
                            new XElement("Setting",
                                new XAttribute("Default", "50000"),
                                "Port"),
                            new XElement("Setting",
                                new XAttribute("Default", "TCP"),
                                "Protocol"),
                            new XElement("Setting", "Uid"),
                            new XElement("Setting", "Pwd"),
                            new XElement("Setting",
                                new XAttribute("Default", "1"),
                                "LONGDATACOMPAT")),
                        new XElement("Entries",
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Comment),
                                "Attention: ODBC driver list contains all installed driver from target. Select a valid driver for IBM DB2."),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Driver_Odbc),
                                new XAttribute("Setting", "Driver"),
                                "Driver"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Hostname"),
                                "Hostname"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Database"),
                                "Database"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Port"),
                                "Port"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Protocol"),
                                "Protocol"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Uid"),
                                "Uid"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Password),
                                new XAttribute("Setting", "Pwd"),
                                "Pwd"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "LONGDATACOMPAT"),
                                "LONGDATACOMPAT")))).ToString();
            }
        }   
    }
}
