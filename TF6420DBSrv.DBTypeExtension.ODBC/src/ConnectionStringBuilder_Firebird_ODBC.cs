/*
 * Describes a Firebird/InterBase connection over ODBC as an XML entry script, which every
 * constructor hands to the base ODBC builder before filling entries from defaults, from a given
 * entry collection, or from DBTypeSettings. The script declares five settings (Driver, Database,
 * Client, Uid, Pwd) and the entries that edit them, preceded by a comment entry about choosing a
 * driver. ToScript returns the same script text. Its DBTypeID attribute and the DBTypeID property
 * both read one constant, so they cannot drift apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    /// <summary>
    /// Script based Connection String Builder (Firebird ODBC)
    /// </summary>
    public class ConnectionStringBuilder_Firebird_ODBC : ConnectionStringBuilder_ODBC
    {
        /// <summary>
        /// Single source for the ID written into the script's DBTypeID attribute and returned by
        /// the DBTypeID property; changing it changes both at once.
        /// </summary>
        private const int cDBTypeID = 9;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionStringBuilder_Firebird_ODBC()
            :
            base(ConnectionStringBuilder_Firebird_ODBC.Script)
        {
            // Setze Einträge
            this.ResetEntries();
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="entries">Verwendete Einträge</param>
        public ConnectionStringBuilder_Firebird_ODBC(ICollection<IConnectionStringEntry> entries)
            :
            base(ConnectionStringBuilder_Firebird_ODBC.Script)
        {
            // Setze Einträge
            this.AddEntryRange(entries);
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings">Verwendete Einstellungen</param>
        public ConnectionStringBuilder_Firebird_ODBC(DBTypeSettings settings)
            :
            base(ConnectionStringBuilder_Firebird_ODBC.Script)
        {
            // Setze Einträge
            this.ResetEntries(settings);
        }
        /// <summary>
        /// SQL Datenbank Typ ID
        /// </summary>
        public override int DBTypeID
        {
            get
            {
                // Returns the constant rather than a stored value, so it always equals the
                // DBTypeID attribute embedded in the script passed to the base constructor.
                return cDBTypeID;
            }
        }
        
        /// <summary>
        /// xml Schema
        /// </summary>
        /// <returns>Verwendetes XML</returns>
        public override string ToScript()
        {
            // No cached copy exists, so each call rebuilds the XML through the Script getter; on
            // the same machine repeated calls yield identical text.
            return ConnectionStringBuilder_Firebird_ODBC.Script;
        }

        /// <summary>
        /// Verwendetes Script
        /// </summary>
        private static string Script
        {
            // Builds a new XDocument on every read and serializes it with XDocument.ToString. Each
            // non-comment entry links to a setting through its Setting attribute, so a name used
            // there must also appear under Settings, as Driver, Database, Client, Uid and Pwd do.
            // The Client file filter is chosen by OperatingSystem.IsWindows at read time:
            // fbclient.dll on Windows, otherwise libfbclient.so* so that versioned names such as
            // libfbclient.so.2 also match. BrowserFilter strings alternate description and
            // pattern, separated by vertical bars.
            get
            {
                // Erstelle XML Dokument
                System.Xml.Linq.XDocument scriptDoc =
                    new System.Xml.Linq.XDocument(
                        new System.Xml.Linq.XElement("ConnStrEntryScript", // Dokument Element
                            new System.Xml.Linq.XAttribute("DBTypeID", cDBTypeID), // Attribute...
                            new System.Xml.Linq.XAttribute("Version", "1.0.0.0"), // Attribute...
                            new System.Xml.Linq.XElement("BuildFormat", new System.Xml.Linq.XAttribute("Type", "Standard")), // Bildungs Format
                            // Einstellungen
                            new System.Xml.Linq.XElement("Settings", 
                                new System.Xml.Linq.XElement("Setting", "Driver"),
                                new System.Xml.Linq.XElement("Setting", "Database"),
                                new System.Xml.Linq.XElement("Setting", "Client"),
                                new System.Xml.Linq.XElement("Setting", "Uid"),
                                new System.Xml.Linq.XElement("Setting", "Pwd")
                                ),
                            // Verbindungszeichenfolge Einträge
                            new System.Xml.Linq.XElement("Entries", 
                                new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Comment), 
                                    @"Attention: ODBC driver list contains all installed driver from target. Select a valid driver for Firebird/InterBase."),
                                new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Driver_Odbc), new System.Xml.Linq.XAttribute("Setting", "Driver"),
                                    "Driver"),
                                new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Browsable_File), new System.Xml.Linq.XAttribute("Setting", "Database"), new System.Xml.Linq.XAttribute("BrowserFilter", "Firebird database files (*.fdb)|*.fdb|Interbase database files (*.gdb)|*.gdb"),
                                    "Database"), 
                                new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Browsable_File), new System.Xml.Linq.XAttribute("Setting", "Client"), new System.Xml.Linq.XAttribute("BrowserFilter", OperatingSystem.IsWindows() ? "fbclient.dll (*.dll)|*.dll" : "libfbclient.so (libfbclient.so*)|libfbclient.so*"), // Linux: libfbclient.so.2 (libfbclient2)
                                    "Client"), 
                                new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard), new System.Xml.Linq.XAttribute("Setting", "Uid"),
                                    "Uid"), 
                                new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Password), new System.Xml.Linq.XAttribute("Setting", "Pwd"), 
                                    "Pwd")
                            )
                        )
                    );
                // Ausgabe
                return scriptDoc.ToString();
            }
        }
    }
}
