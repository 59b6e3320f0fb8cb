/*
 * Describes how an InfluxDB connection string is assembled, as an XML script that each constructor
 * hands to the ConnectionStringBuilder base before filling the entry set from defaults, a supplied
 * entry collection or DBTypeSettings. The script has four parts. A conditional build format picks
 * an http or https URL template from the authentication mode. Settings carry their defaults,
 * Entries list what is offered for editing, and Bindings add or remove credential entries when the
 * mode changes. DBTypeID and the script's DBTypeID attribute read one constant, and ToScript
 * returns the script text again.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.InfluxDB
{
    /// <summary>
    /// Setting names such as Connection_Port are plain strings repeated across the BuildFormat,
    /// Settings, Entries and Bindings sections, so renaming one means changing every occurrence in
    /// the script.
    /// </summary>
    public class ConnectionStringBuilder_InfluxDB : ConnectionStringBuilder
    {
        /// <summary>
        /// This single value feeds both DBTypeID and the DBTypeID attribute of the script, so the
        /// two cannot disagree.
        /// </summary>
        private const int cDBTypeID = 23; // 23 = InfluxDB

        /// <summary>
        /// Initialize a InfluxDB Connection String instance using default entries
        /// </summary>
        public ConnectionStringBuilder_InfluxDB() : base(Script)
        {
            // This fills the entry set via ResetEntries. The entries constructor does not call it,
            // so there only the passed entries are added.
            ResetEntries();
        }

        /// <summary>
        /// Initialize a InfluxDB Connection String instance using custom interface
        /// </summary>
        /// <param name="entries">Connection String Entries</param>
        public ConnectionStringBuilder_InfluxDB(ICollection<IConnectionStringEntry> entries) : base(Script)
        {
            // The collection is handed to AddEntryRange as it arrives. The script text given to
            // the base is the same as in the other constructors, so DBTypeID, build format and
            // bindings do not depend on which entries are passed.
            AddEntryRange(entries);
        }

        /// <summary>
        /// Initialize a InfluxDB Connection String instance using custom settings
        /// </summary>
        /// <param name="settings">InfluxDB Settings</param>
        public ConnectionStringBuilder_InfluxDB(DBTypeSettings settings) : base(Script)
        {
            // Entries are initialised from the supplied settings instead of the script defaults.
            ResetEntries(settings);
        }

        /// <summary>
        /// Data Base Type Identity
        /// </summary>
        public override int DBTypeID
        {
            // The value is a compile-time constant, identical for every instance whichever
            // constructor ran.
            get { return cDBTypeID; }
        }

        public override bool TryParse(string connectionString)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// This returns the same script the base class was constructed with, so callers see the
        /// exact definition in use.
        /// </summary>
        public override string ToScript()
        {
            // Each call runs the Script getter again and builds a new XDocument, so the result is
            // a newly created string with the same text on every call.
            return Script;
        }

        /// <summary>
        /// The script is static because every constructor passes it to the base constructor, before
        /// any instance state exists. It is rebuilt as a new string on every access.
        /// </summary>
        private static string Script
        {
            // The getter reads no instance or outside state, so every call yields the same XML,
            // with Connection_Port defaulting to 8086 and Authentication_AuthenticationMode to
            // Username/Password.
            get
            {
                var main = new XDocument(
               new XElement("ConnStrEntryScript",
                new XAttribute("DBTypeID", cDBTypeID)
                , new XAttribute("Version", "1.0.0.1")

                , new XElement("BuildFormat",
                new XAttribute("Type", ConnStrBuildType.Conditional)
                , new XElement("Condition"
                , new XAttribute("Entry", "Authentication_AuthenticationMode")
                , new XAttribute("Value", "None (not supported by driver)")
                , @"http://#" + "Connection_Server" + "#:#" + "Connection_Port" + "#/")
                , new XElement("Condition"
                , new XAttribute("Entry", "Authentication_AuthenticationMode")
                , new XAttribute("Value", "Username/Password")
                , @"http://#" + "Connection_Server" + "#:#" + "Connection_Port" + "#/")
                , new XElement("Condition"
                , new XAttribute("Entry", "Authentication_AuthenticationMode")
                , new XAttribute("Value", "Integrated Security")
                , @"http://#" + "Connection_Server" + "#:#" + "Connection_Port" + "#/")
                , new XElement("Condition"
                , new XAttribute("Entry", "Authentication_AuthenticationMode")
                , new XAttribute("Value", "SSL/TLS")
                , @"https://#" + "Connection_Server" + "#:#" + "Connection_Port" + "#/"))

                , new XElement("Settings"
                , new XElement("Setting", "Connection_Server")
                , new XElement("Setting", "Connection_Database")
                , new XElement("Setting", new XAttribute("Default", 8086), "Connection_Port")
                , new XElement("Setting", new XAttribute("Default", "Username/Password"), "Authentication_AuthenticationMode")
                , new XElement("Setting", "Authentication_UserID")
                , new XElement("Setting", "Authentication_Password")
                , new XElement("Setting", "Authentication_SslCert")
                , new XElement("Setting", "Authentication_SslCertPassword")
                )

                 , new XElement("Entries"
                , new XElement("Entry"
                , new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Server"), "Server")
                , new XElement("Entry"
                , new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Port"), "Port")
                , new XElement("Entry"
                , new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Database"), new XAttribute("Internal", true), "Database")

                , new XElement("Entry"
                , new XAttribute("Type", ConnStringEntryType.List)
                , new XAttribute("Setting", "Authentication_AuthenticationMode")
                , new XAttribute("Internal", true)
                , new XAttribute("Items", "None (not supported by driver)|Username/Password|SSL/TLS|Integrated Security")
                , new XAttribute("EnumIndex", "0|1|2|3")
                , "Authentication")

                , new XElement("Entry"
                , new XAttribute("Type", ConnStringEntryType.Standard)
                , new XAttribute("Setting", "Authentication_UserID")
                , new XAttribute("Internal", true)
                , new XAttribute("Visible", true), "Username")
                , new XElement("Entry"
                , new XAttribute("Type", ConnStringEntryType.Password), new XAttribute("Setting", "Authentication_Password"), new XAttribute("Internal", true), new XAttribute("Visible", true), "Password")

                , new XElement("Entry"
                , new XAttribute("Type", ConnStringEntryType.Browsable_File), new XAttribute("Setting", "Authentication_SslCert")
                , new XAttribute("BrowserFilter", "Certificate Files|*.crt;*.pem;*.key|All Files|*.*")
                , new XAttribute("Internal", true), new XAttribute("Visible", false), "Client Certificate")
                , new XElement("Entry"
                , new XAttribute("Type", ConnStringEntryType.Password), new XAttribute("Setting", "Authentication_SslCertPassword"), new XAttribute("Internal", true), new XAttribute("Visible", false), "Client Certificate Password")
                )

                , new XElement("Bindings"
                , new XElement("Bind"
                , new XAttribute("Type", ConnStringScriptBindingType.EntryChange), new XElement("Entry", "Authentication_AuthenticationMode")
                , new XElement("Condition", new XAttribute("Type", ConnStringScriptConditionType.Equals), new XAttribute("Value", "None (not supported by driver)"),
                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_UserID"),
                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_Password")
                , new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_SslCert")
                , new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_SslCertPassword"))

                , new XElement("Condition", new XAttribute("Type", ConnStringScriptConditionType.Equals), new XAttribute("Value", "Username/Password"),
                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Add), "Authentication_UserID"),
                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Add), "Authentication_Password")
                , new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_SslCert")
                , new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_SslCertPassword"))

                , new XElement("Condition", new XAttribute("Type", ConnStringScriptConditionType.Equals), new XAttribute("Value", "SSL/TLS"),
                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Add), "Authentication_UserID"),
                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Add), "Authentication_Password"))

                , new XElement("Condition", new XAttribute("Type", ConnStringScriptConditionType.Equals), new XAttribute("Value", "Integrated Security"),
                new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_UserID")
                , new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_Password")
                , new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_SslCert")
                , new XElement("Entry", new XAttribute("Action", BindingAction.ActionType.Remove), "Authentication_SslCertPassword"))
                )
                )
                )
                );

                // XDocument.ToString returns indented XML without an XML declaration. The same
                // text is handed to the base class and returned by ToScript.
                return main.ToString();
            }
        }
    }
}
