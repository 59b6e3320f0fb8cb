/*
 * Produces an XML script that declares the SQL Server connection-string settings, their defaults,
 * the entries that use them and how those entries switch, and passes that script to the
 * ConnectionStringBuilder base in every constructor. The script has three parts: named settings
 * with optional defaults, entries that pair each setting with a connection-string keyword, and one
 * binding that adds or removes entries when the authentication list changes. Once the base has the
 * script, the parameterless constructor resets entries from the script defaults. The settings
 * constructor resets them from a DBTypeSettings object, and the collection constructor adds the
 * caller's entries directly. DBTypeID and the script's DBTypeID attribute both read cDBTypeID, so
 * they always agree.
 */
using System.Collections.Generic;
using TF6420DBSrv.DBTypeDefinition;
using System.Xml.Linq;

namespace TF6420DBSrv.DBTypeExtension.MsSQL
{
    /// <summary>
    /// The class declares no instance fields. All entry handling goes through the inherited
    /// ResetEntries and AddEntryRange, and the XML text passed to the base comes from the static
    /// Script property. Each entry's element text, such as Data Source or Initial Catalog, is the
    /// connection-string keyword for its setting. DisplayName gives the label where one is set.
    /// </summary>
    public class ConnectionStringBuilder_MsSQL : ConnectionStringBuilder
    {
        #region Members

        /// <summary>
        /// The database type ID for this connection string type
        /// </summary>
        private const int cDBTypeID = 2;

        #endregion

        #region Ctor

        /// <summary>
        /// Constructor; 
        /// Builds only the standard non-user-defined built-in entries
        /// </summary>
        public ConnectionStringBuilder_MsSQL()
        : base (Script)
        {
            // Without settings, entries come only from the script defaults.
            ResetEntries();
        }

        /// <summary>
        /// Constructor; 
        /// Builds with the supplied entries
        /// </summary>
        /// <param name="entries"> entries of connection string Entries </param>
        public ConnectionStringBuilder_MsSQL (ICollection<IConnectionStringEntry> entries)
        : base(Script)
        {
            // Takes the caller's entries as given; ResetEntries is not called, so script defaults
            // are not applied first.
            AddEntryRange(entries);
        }

        /// <summary>
        /// Constructor; 
        /// Builds with the supplied database type settings
        /// initialized with default connection string entry values 
        /// from the given database type settings
        /// </summary>
        /// <param name="settings"> Database type settings of connection string entries </param>
        public ConnectionStringBuilder_MsSQL (DBTypeSettings settings)
        : base (Script)
        {
            // Entry values start from the given database type settings instead of the script
            // defaults.
            ResetEntries(settings);
        }

        #endregion

        #region ConnectionStringBuilderBase Overrides

        /// <summary>
        /// The database type for which this build was created
        /// </summary>
        public override int DBTypeID
        {
            // Returns the same constant that is written into the script's DBTypeID attribute, so
            // changing cDBTypeID updates the property and the script together.
            get
            {
                return cDBTypeID;
            }
        }

        /// <summary>
        /// Generate the connection string script for this database type
        /// </summary>
        /// <returns> script </returns>
        public override string ToScript()
        {
            // Script is a computed property, so each call builds and serializes a new XDocument.
            // Repeated calls give equal strings, and they match the text the constructors passed
            // to the base. The defaults inside are fixed: Encrypt starts at True,
            // TrustServerCertificate at False and SecurityInfo at SSPI.
            return Script;
        }

        #endregion

        #region Helpers  

        /// <summary>
        /// Define connection String Management Template
        /// </summary>
        private static string Script
        {
            // Items and EnumIndex are paired by position, so None (Integrated Security) maps to 0
            // and Username/Password maps to 1. The AuthenticationMode default repeats the first
            // item. The binding reacts to changes of that list. Choosing the first value adds the
            // Integrated Security entry and removes UserID, Password, Encrypt and
            // TrustServerCertificate. Choosing Username/Password reverses each of those actions.
            // The credential and encryption entries are declared with Visible false, which fits
            // the integrated default. The Condition Value strings repeat the Items texts exactly
            // because the conditions are Equals tests.
            get
            {
                // Setting names link the sections: each Entry's Setting attribute, each Bind or
                // Condition Entry name, and each Settings element text must match exactly, so
                // renaming one means renaming it everywhere in this script.
                return new XDocument(new XElement("ConnStrEntryScript",
                    new XAttribute("DBTypeID", cDBTypeID),
                    new XAttribute("Version", "1.1.0.0"),

                    new XElement("BuildFormat",
                        new XAttribute("Type", "Standard")),

                    new XElement("Settings",
                        new XElement("Setting", "Connection_Server"),
                        new XElement("Setting", "Connection_Database"),
                        new XElement("Setting",
                            new XAttribute("Default", "None (Integrated Security)"),
                            "Authentication_AuthenticationMode"),
                        new XElement("Setting", "Authentication_UserID"),
                        new XElement("Setting", "Authentication_Password"),
                        new XElement("Setting",
                            new XAttribute("Default", "SSPI"),
                            "SecurityInfo"),
                        new XElement("Setting",
                            new XAttribute("Default", "True"),
                            "Authentication_Encrypt"),
                        new XElement("Setting",
                            new XAttribute("Default", "False"),
                            "Authentication_TrustServerCertificate")),

                    new XElement("Entries",
                        new XElement("Entry",
                            new XAttribute("Type", ConnStringEntryType.Standard),
                            new XAttribute("Setting", "Connection_Server"),
                            new XAttribute("DisplayName", "Server"),
                            "Data Source"),
                        new XElement("Entry",
                            new XAttribute("Type", ConnStringEntryType.Standard),
                            new XAttribute("Setting", "Connection_Database"),
                            new XAttribute("DisplayName", "Database"),
                            "Initial Catalog"),
                        new XElement("Entry",
                            new XAttribute("Type", ConnStringEntryType.List),
                            new XAttribute("Setting", "Authentication_AuthenticationMode"),
                            new XAttribute("Internal", true),
                            new XAttribute("Items", "None (Integrated Security)|Username/Password"),
                            new XAttribute("EnumIndex", "0|1"),
                            "Authentication"),
                        new XElement("Entry",
                            new XAttribute("Type", ConnStringEntryType.Additional),
                            new XAttribute("Setting", "SecurityInfo"),
                            "Integrated Security"),

                        new XElement("Entry",
                            new XAttribute("Type", ConnStringEntryType.Standard),
                            new XAttribute("Setting", "Authentication_UserID"),
                            new XAttribute("DisplayName", "Username"),
                            new XAttribute("Visible", false),
                            "User Id"),
                        new XElement("Entry",
                            new XAttribute("Type", ConnStringEntryType.Password),
                            new XAttribute("Setting", "Authentication_Password"),
                            new XAttribute("Visible", false),
                            "Password"),

                        new XElement("Entry",
                            new XAttribute("Type", ConnStringEntryType.Checked),
                            new XAttribute("Setting", "Authentication_Encrypt"),
                            new XAttribute("Visible", false),
                            "Encrypt"),

                        new XElement("Entry",
                            new XAttribute("Type", ConnStringEntryType.Checked),
                            new XAttribute("Setting", "Authentication_TrustServerCertificate"),
                            new XAttribute("Visible", false),
                            "TrustServerCertificate")),

                    new XElement("Bindings",
                        new XElement("Bind",
                            new XAttribute("Type", ConnStringScriptBindingType.EntryChange),
                            new XElement("Entry",
                                "Authentication_AuthenticationMode"),
                            new XElement("Condition",
                                new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                new XAttribute("Value", "None (Integrated Security)"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Add),
                                    "SecurityInfo"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Remove),
                                    "Authentication_Encrypt"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Remove),
                                    "Authentication_TrustServerCertificate"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Remove),
                                    "Authentication_UserID"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Remove),
                                    "Authentication_Password")),
                            new XElement("Condition",
                                new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                new XAttribute("Value", "Username/Password"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Add),
                                    "Authentication_UserID"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Add),
                                    "Authentication_Password"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Add),
                                    "Authentication_Encrypt"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Add),
                                    "Authentication_TrustServerCertificate"),
                                new XElement("Entry",
                                    new XAttribute("Action", BindingAction.ActionType.Remove),
                                    "SecurityInfo"))))
                    )
                ).ToString();
            }
        }

        #endregion
    }
}
