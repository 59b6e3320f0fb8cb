/*
 * Describes a PostgreSQL ODBC connection string as an XML script and hands it to the base class in
 * all three constructors. The static Script property builds a ConnStrEntryScript document with two
 * lists: the settings (Driver, Server, Database, Port with default 5432, Uid, Pwd) and the entries
 * that show them, each entry pointing back to a setting by name. ToScript returns the same text.
 * The constructors differ only in how entries are filled: ResetEntries, ResetEntries with
 * DBTypeSettings, or AddEntryRange.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class ConnectionStringBuilder_PostgreSQL_ODBC : ConnectionStringBuilder_ODBC
    {
        /// <summary>
        /// Written into the script's DBTypeID attribute and returned by DBTypeID, so the two always
        /// agree.
        /// </summary>
        private const int cDBTypeID = 5;

        public ConnectionStringBuilder_PostgreSQL_ODBC() : base(Script) { ResetEntries(); }

        /// <summary>
        /// Unlike the other constructors, this one calls no ResetEntries; only the given entries
        /// are added.
        /// </summary>
        public ConnectionStringBuilder_PostgreSQL_ODBC(ICollection<IConnectionStringEntry> entries) : base(Script)
        {
            AddEntryRange(entries);
        }

        public ConnectionStringBuilder_PostgreSQL_ODBC(DBTypeSettings settings) : base(Script)
        {
            this.ResetEntries(settings);
        }

        public override int DBTypeID => cDBTypeID;

        public override string ToScript() => Script;

        /// <summary>
        /// Must be static because constructor initializers like base(Script) cannot reach instance
        /// members. The XML is rebuilt on every read.
        /// </summary>
        private static string Script
        {
            get => new XDocument(
                new XElement("ConnStrEntryScript",
                    new XAttribute("DBTypeID", cDBTypeID),
                    new XAttribute("Version", "1.0.0.0"),

                    new XElement("BuildFormat", new XAttribute("Type", "Standard")),

                    new XElement("Settings",
                        new XElement("Setting", "Driver"),
                        new XElement("Setting", "Server"),
                        new XElement("Setting", "Database"),
                        new XElement("Setting", new XAttribute("Default", "5432"), "Port"),
                        new XElement("Setting", "Uid"),
                        new XElement("Setting", "Pwd")
                    ),

                    new XElement("Entries",
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Comment),
                            "Attention: ODBC driver list contains all installed driver from target. Select a valid driver for PostgreSQL."),

                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Driver_Odbc), new XAttribute("Setting", "Driver"), "Driver"),

                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Server"), "Server"),
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Database"), "Database"),
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Port"), "Port"),

                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Uid"), "Uid"),
                        new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Password), new XAttribute("Setting", "Pwd"), "Pwd")
                    )
                )
            ).ToString();
        }
    }
}
