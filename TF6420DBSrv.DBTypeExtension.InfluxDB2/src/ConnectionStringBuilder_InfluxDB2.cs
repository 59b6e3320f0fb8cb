/*
 * Describes the connection string for database type 24 as an XML script and hands that script to
 * the base builder from every constructor. The static Script property builds the document anew on
 * each read. It holds a conditional build format that picks a URL-style template by authentication
 * mode, the list of settings with one default, the entries offered for editing, and bindings that
 * react when the authentication mode entry changes. ToScript returns the same text, so the script
 * given to the base and the one the builder reports both come from the same property.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.InfluxDB2
{
    /// <summary>
    /// Keeps no instance state of its own; everything specific to this database type sits in the
    /// XML that Script returns and that each constructor passes to the base constructor.
    /// </summary>
    public class ConnectionStringBuilder_InfluxDB2 : ConnectionStringBuilder
    {
        /// <summary>
        /// Used both by DBTypeID and by the DBTypeID attribute of the script, so the identifier the
        /// object reports and the one written into its XML stay equal.
        /// </summary>
        private const int cDBTypeID = 24;

        /// <summary>
        /// Script has to be static because a constructor initializer cannot reach instance members;
        /// the same holds for the other two constructors.
        /// </summary>
        public ConnectionStringBuilder_InfluxDB2()
            : base(Script)
        {
            // Runs only after the base constructor has received the script, and uses the overload
            // without caller-supplied settings.
            ResetEntries();
        }

        /// <summary>
        /// Unlike the other two constructors, this one does not call ResetEntries; the given
        /// entries go straight to AddEntryRange after the base has the script.
        /// </summary>
        public ConnectionStringBuilder_InfluxDB2(ICollection<IConnectionStringEntry> entries)
            : base(Script)
        {
            AddEntryRange(entries);
        }

        /// <summary>
        /// Passes the given settings to the ResetEntries overload instead of the parameterless one
        /// used by the default constructor.
        /// </summary>
        public ConnectionStringBuilder_InfluxDB2(DBTypeSettings settings)
            : base(Script)
        {
            ResetEntries(settings);
        }

        /// <summary>
        /// Returns 24 through cDBTypeID, matching the attribute written at the root of the script.
        /// </summary>
        public override int DBTypeID
        {
            get
            {
                return cDBTypeID;
            }
        }

        /// <summary>
        /// Returns a freshly built string on each call, with the same content as the script the
        /// constructors passed to the base.
        /// </summary>
        public override string ToScript()
        {
            return Script;
        }

        /// <summary>
        /// Builds a new XDocument on every read and returns its ToString result, which is indented
        /// XML without an XML declaration. Enum values are written as their member names, the int
        /// as "24" and the bool attributes as "true" or "false".
        /// </summary>
        private static string Script
        {
            // BuildFormat is of type Conditional with "&" as parameter separator and holds one
            // Condition per value of Authentication_AuthenticationMode. The None and
            // Username/Password conditions yield the same template, so user name and password
            // never appear in the built string, while the Token condition adds a token parameter.
            get
            {
                // Each template comes from string.Format putting setting names between # markers;
                // for Token the result is
                // "#Connection_Server#?org=#Connection_Schema#&bucket=#Connection_Database#&token=#Authentication_Token#&#ADDITIONAL#".
                // The entries give display names (Server, Org, Bucket) and make the mode a List
                // whose items None, Username/Password and Token map by position to EnumIndex 0, 1
                // and 5. Token starts with Visible false, Username and Password with Visible true.
                // The EntryChange binding marks UserID and Password Remove and Token Add for
                // Username/Password, Token Remove and the others Add for Token, and all three Add
                // for None.
                return new XDocument(
                    new XElement("ConnStrEntryScript",
                        new XAttribute("DBTypeID", cDBTypeID),
                        new XAttribute("Version", "1.0.0.0"),
                        new XElement("BuildFormat",
                            new XAttribute("Type", ConnStrBuildType.Conditional),
                            new XAttribute("ParaSeparator", "&"),
                            new XElement("Condition",
                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                new XAttribute("Value", "None"),
                                string.Format("#{0}#?org=#{1}#&bucket=#{2}#&#ADDITIONAL#", "Connection_Server", "Connection_Schema", "Connection_Database")),
                            new XElement("Condition",
                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                new XAttribute("Value", "Username/Password"),
                                string.Format("#{0}#?org=#{1}#&bucket=#{2}#&#ADDITIONAL#", "Connection_Server", "Connection_Schema", "Connection_Database")),
                            //token
                            new XElement("Condition",
                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                new XAttribute("Value", "Token"),
                                string.Format("#{0}#?org=#{1}#&bucket=#{2}#&token=#{3}#&#ADDITIONAL#",
                                "Connection_Server",
                                "Connection_Schema",
                                "Connection_Database",
                                "Authentication_Token"
                                ))
                        ),
                        new XElement("Settings",
                            new XElement("Setting", "Connection_Server"),
                            new XElement("Setting", "Connection_Schema"),
                            new XElement("Setting", "Connection_Database"),
                            new XElement("Setting", new XAttribute("Default", "Username/Password"), "Authentication_AuthenticationMode"),
                            new XElement("Setting", "Authentication_UserID"),
                            new XElement("Setting", "Authentication_Password"),
                            new XElement("Setting", "Authentication_Token")
                            ),
                        new XElement("Entries",
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Connection_Server"),
                                "Server"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Connection_Schema"),
                                "Org"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Connection_Database"),
                                "Bucket"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.List),
                                new XAttribute("Setting", "Authentication_AuthenticationMode"),
                                new XAttribute("Internal", true),
                                new XAttribute("Items", "None|Username/Password|Token"),
                                new XAttribute("EnumIndex", "0|1|5"),
                                "Authentication"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Authentication_UserID"),
                                new XAttribute("Internal", true),
                                new XAttribute("Visible", true),
                                "Username"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Password),
                                new XAttribute("Setting", "Authentication_Password"),
                                new XAttribute("Internal", true),
                                new XAttribute("Visible", true),
                                "Password"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Password),
                                new XAttribute("Setting", "Authentication_Token"),
                                new XAttribute("Internal", true),
                                new XAttribute("Visible", false),
                                "Token")
                            ),
                        new XElement("Bindings",
                            new XElement("Bind",
                                new XAttribute("Type", ConnStringScriptBindingType.EntryChange),
                                new XElement("Entry", "Authentication_AuthenticationMode"),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", "None"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_UserID"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_Password"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_Token")),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", "Username/Password"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Remove),
                                        "Authentication_UserID"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Remove),
                                        "Authentication_Password"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_Token")),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", "SSL/TLS (not supported)"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_UserID"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_Password"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_Token")),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", "Integrated Security (not supported)"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_UserID"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_Password"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_Token")),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", "Token"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_UserID"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Authentication_Password"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Remove),
                                        "Authentication_Token"))
                            )
                        )
                    )).ToString();
            }
        }
    }
}
