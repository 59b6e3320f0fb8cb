/*
 * Builds connection strings for the database type with ID 12, using an XML script that describes
 * its settings and connection-string entries. Every constructor passes that script to the base
 * constructor first. Each one then fills entries its own way: the parameterless one resets them,
 * one copies a given entry collection, and one resets them from supplied settings. ToScript
 * returns the same script text that the base class received.
 */
using System;
using System.Collections.Generic;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.MySql
{
    public class ConnectionStringBuilder_MySql : ConnectionStringBuilder
    {
        /// <summary>
        /// Feeds both the DBTypeID override and the DBTypeID attribute inside the script, so the
        /// two always agree.
        /// </summary>
        const int cDBTypeID = 12;

        public ConnectionStringBuilder_MySql()
            :
            base(Script)
        {
            // Runs only after the base constructor has already received the script, because
            // constructor chaining fixes that order.
            ResetEntries();
        }

        public ConnectionStringBuilder_MySql(ICollection<IConnectionStringEntry> entries)
            :
            base(Script)
        {
            // Only the supplied entries are added; ResetEntries is not called on this path.
            AddEntryRange(entries);
        }

        public ConnectionStringBuilder_MySql(DBTypeSettings settings)
            :
            base(Script)
        {
            // Resets the entries using the caller's settings instead of running the parameterless
            // reset.
            ResetEntries(settings);
        }
        
        public override int DBTypeID => cDBTypeID;

        /// <summary>
        /// Each call produces a freshly built string, because the Script getter constructs a new
        /// XDocument every time it is read.
        /// </summary>
        public override string ToScript()
        {
            return ConnectionStringBuilder_MySql.Script;
        }

        /// <summary>
        /// The Settings element lists six setting names, two of them with defaults: Connection_Port
        /// defaults to 3306 and Authentication_Authentication to True. Entries links each setting
        /// to a connection-string keyword, for example Connection_Port to Port and
        /// Authentication_UserID to Uid. The password entry has type Password, and the
        /// authentication entry has type Checked and is flagged Internal.
        /// </summary>
        static string Script
        {
            get
            {
                // XDocument.ToString produces indented XML without an XML declaration.
                return new System.Xml.Linq.XDocument(
                    new object[]
                    {
                        new System.Xml.Linq.XElement("ConnStrEntryScript", 
                            new object[]
                            {
                                new System.Xml.Linq.XAttribute("DBTypeID", cDBTypeID),
                                new System.Xml.Linq.XAttribute("Version", "1.0.0.0"),
                                new System.Xml.Linq.XElement("BuildFormat",
                                    new System.Xml.Linq.XAttribute("Type", "Standard")),
                                new System.Xml.Linq.XElement("Settings",
                                    new object[]
                                    {
                                        new System.Xml.Linq.XElement("Setting", "Connection_Server"),
                                        new System.Xml.Linq.XElement("Setting", "Connection_Database"),
                                        new System.Xml.Linq.XElement("Setting",
                                            new System.Xml.Linq.XAttribute("Default", "3306"),
                                            "Connection_Port"),
                                        new System.Xml.Linq.XElement("Setting", "Authentication_UserID"),
                                        new System.Xml.Linq.XElement("Setting", "Authentication_Password"),
                               new System.Xml.Linq.XElement("Setting",
                                   new System.Xml.Linq.XAttribute("Default", "True"),
                                   "Authentication_Authentication")
                                    }),
                                new System.Xml.Linq.XElement("Entries",
                                    new object[]
                                    {
                                        new System.Xml.Linq.XElement("Entry",
                                            new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard),
                                            new System.Xml.Linq.XAttribute("Setting", "Connection_Server"),
                                            "Server"),
                                        new System.Xml.Linq.XElement("Entry",
                                            new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard),
                                            new System.Xml.Linq.XAttribute("Setting", "Connection_Database"),
                                            "Database"),
                                        new System.Xml.Linq.XElement("Entry",
                                            new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard),
                                            new System.Xml.Linq.XAttribute("Setting", "Connection_Port"),
                                            "Port"),
                                        new System.Xml.Linq.XElement("Entry",
                                            new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard),
                                            new System.Xml.Linq.XAttribute("Setting", "Authentication_UserID"),
                                            new System.Xml.Linq.XAttribute("DisplayName", "Username"),
                                            "Uid"),
                                        new System.Xml.Linq.XElement("Entry",
                                            new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Password),
                                            new System.Xml.Linq.XAttribute("Setting", "Authentication_Password"),
                                            new System.Xml.Linq.XAttribute("DisplayName", "Password"),
                                            "Pwd"),
                                        new System.Xml.Linq.XElement("Entry",
                                            new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Checked),
                                            new System.Xml.Linq.XAttribute("Setting", "Authentication_Authentication"),
                                            new System.Xml.Linq.XAttribute("Internal", true),
                                            "Authentication")
                                    })
                            })
                    }).ToString();
            }
        }
        
    }
}
