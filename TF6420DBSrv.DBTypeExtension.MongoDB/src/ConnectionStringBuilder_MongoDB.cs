/*
 * Defines the connection string builder for database type 21, with every rule it uses written as
 * one XML script that is passed to the ConnectionStringBuilder base in each constructor. The
 * script has four parts: connection string templates chosen by nested conditions, the settings
 * they read (two with defaults), the editable entries bound to those settings, and bindings that
 * add or remove authentication entries when the authentication mode changes. The values of
 * ConnString_Type and Authentication_AuthenticationMode work as keys in all of these parts. Build
 * conditions, binding conditions, list Items and defaults must all use exactly the same text, or
 * no template or binding will match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.MongoDB
{
    /// <summary>
    /// Each constructor passes the same generated Script to the base constructor before filling the
    /// entry list, so the base always receives the full rule set before any entries exist. Two
    /// constructors then run ResetEntries, one with no arguments and one with the given
    /// DBTypeSettings. The third adopts an existing entry collection through AddEntryRange and does
    /// not reset it, so entries already chosen by the caller keep their values.
    /// </summary>
    public class ConnectionStringBuilder_MongoDB : ConnectionStringBuilder
    {
        // DB type id number
        private const int cDBTypeID = 21;

        #region Constructor
        /// <summary>
        /// Constructor of MongoDB connection string builder. Connection string entries, blindings 
        /// that shall be supported are defined in configuration XML script.
        /// </summary>
        /// <remarks>
        /// With this constructors the connection string builder is initialized with the 
        /// connection string and parameter string read from XML construction script.
        /// </remarks>
        public ConnectionStringBuilder_MongoDB() : base(ConnectionStringBuilder_MongoDB.Script)
        {
            // Call method to generate (discover) connection string entries, bindings
            // depending on settigns that affect connection string building and depend
            // on dynamically changing conditions. 
            ResetEntries();
        }

        /// <summary>
        /// Constructor of MongoDB connection string builder. Discovered connection string entries 
        /// and their values are handed as parameter (e.g. for further manipulation)
        /// </summary>
        /// <param name="entries">ConnectionStringEntry list</param>
        public ConnectionStringBuilder_MongoDB(ICollection<IConnectionStringEntry> entries) : base(ConnectionStringBuilder_MongoDB.Script)
        {
            // Initially add connection string entries
            AddEntryRange(entries);
        }

        /// <summary>
        /// Constructor of MongoDb connection string parser with settings handed over to 
        /// datbase type settings.
        /// </summary>
        /// <param name="settings">MongoDB settings settings</param>
        public ConnectionStringBuilder_MongoDB(DBTypeSettings settings) : base(ConnectionStringBuilder_MongoDB.Script)
        {
            // Call method to generate (discover) connection string entries, bindings
            // depending on settigns that affect connection string building and depend
            // on dynamically changing conditions. 
            ResetEntries(settings);
        }
        #endregion

        #region DBTypeID
        /// <summary>
        /// ID of MongoDB database type.
        /// </summary>
        public override int DBTypeID
        {
            // The value comes from the same cDBTypeID constant that Script writes into the root
            // DBTypeID attribute, so the property and the script cannot disagree.
            get
            {
                // Returns 21 for every instance. Change only the constant so that the script
                // attribute stays in step with this value.
                return cDBTypeID;
            }
        }
        #endregion

        #region ToScript
        /// <summary>
        /// Return connection string builder XML configuration script
        /// </summary>
        /// <returns>Configuration Script</returns>
        public override string ToScript()
        {
            // Returns newly generated XML text rather than a stored string. Two calls give equal
            // text but separate string instances, and the text matches what the constructors
            // passed to the base class.
            return ConnectionStringBuilder_MongoDB.Script;
        }
        #endregion

        #region MongoDB_Script
        /// <summary>
        /// Configuration Script for connection string builder
        /// </summary>
        private static string Script
        {
            // Builds a new XDocument and serializes it on every read, so each constructor call and
            // each ToScript call pays the cost of building the XML. Enum values such as
            // ConnStrBuildType.Conditional, ConnStringEntryType.List and
            // BindingAction.ActionType.Add are stored in attributes as text produced by
            // XAttribute's string conversion. Booleans such as Internal and Visible are stored the
            // same way. The int constant becomes the text "21".
            get
            {
                // BuildFormat is of the Conditional type with "&" as ParaSeparator.
                // ConnString_Type picks the outer condition, and Authentication_AuthenticationMode
                // picks one of five inner templates, which gives ten templates in total. For
                // example, "DNS Seedlist Connection Format" with "x509 Certificate" selects the
                // mongodb+srv template, which puts authMechanism=MONGODB-X509& before
                // #ADDITIONAL#. The #Name# tokens use the setting names declared under Settings.
                // The GSSAPI templates append a literal %40REALM.com to the user ID; %40 is the
                // percent-encoded @, so it does not end the user part of the URI. The Bind on
                // Authentication_AuthenticationMode lists all five authentication entries in every
                // Equals condition, so the entries present after a change depend only on the new
                // mode.
                return new XDocument(
                        // 
                        // Root element: <ConnStrEntryScript>
                        // 
                        new XElement("ConnStrEntryScript",
                                new XAttribute("DBTypeID", cDBTypeID), // DB Type ID of MongoDB (21)
                                new XAttribute("Version", "1.0.0.1"),
                                // 
                                // Connection String Format: <BuildFormat>
                                // 
                                new XElement("BuildFormat",
                                        new XAttribute("Type", TF6420DBSrv.DBTypeDefinition.ConnStrBuildType.Conditional),  // raw connection string
                                        new XAttribute("ParaSeparator", "&"),
                                        // Mongo shall support connection strind format mongodb://
                                        new XElement("Condition",
                                                new XAttribute("Entry", "ConnString_Type"),
                                                new XAttribute("Value", "Standard Connection String Format"),
                                                        // No authentication required
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "None"),
                                                "mongodb://#Connection_Server#/#Connection_Database#?#ADDITIONAL#"),
                                                        // With Authentication with UserID and Password, PKI Certificate or LDAP (PLAIN) or GSSAPI/Kerberos
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "Username/Password"),
                                                "mongodb://#Authentication_UserID#:#Authentication_Password#@#Connection_Server#/#Connection_Database#?#ADDITIONAL#"),
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "x509 Certificate"),
                                                "mongodb://#Authentication_UserID#@#Connection_Server#/#Connection_Database#?authMechanism=MONGODB-X509&#ADDITIONAL#"),
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "LDAP (PLAIN)"),
                                                "mongodb://#Authentication_UserID#:#Authentication_Password#@#Connection_Server#/#Connection_Database#?authSource=$external&authMechanism=PLAIN&#ADDITIONAL#"),
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "GSSAPI/Kerberos"),
                                                "mongodb://#Authentication_UserID#%40REALM.com:#Authentication_Password#@#Connection_Server#/#Connection_Database#?authMechanism=GSSAPI&#ADDITIONAL#")
                                        ), 
                                        // Format 2: mongodb+srv with DNS seedlist
                                        new XElement("Condition",
                                                new XAttribute("Entry", "ConnString_Type"),
                                                new XAttribute("Value", "DNS Seedlist Connection Format"),
                                                        // No authentication required
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "None"),
                                                "mongodb+srv://#Connection_Server#/#Connection_Database#?#ADDITIONAL#"),
                                                        // With Authentication with UserID and Password or PKI Certificate
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "Username/Password"),
                                                "mongodb+srv://#Authentication_UserID#:#Authentication_Password#@#Connection_Server#/#Connection_Database#?#ADDITIONAL#"),
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "x509 Certificate"),
                                                "mongodb+srv://#Authentication_UserID#@#Connection_Server#/#Connection_Database#?authMechanism=MONGODB-X509&#ADDITIONAL#"),
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "LDAP (PLAIN)"),
                                                "mongodb+srv://#Authentication_UserID#:#Authentication_Password#@#Connection_Server#/#Connection_Database#?authSource=$external&authMechanism=PLAIN&#ADDITIONAL#"),
                                                        new XElement("Condition",
                                                                new XAttribute("Entry", "Authentication_AuthenticationMode"),
                                                                new XAttribute("Value", "GSSAPI/Kerberos"),
                                                "mongodb+srv://#Authentication_UserID#%40REALM.com:#Authentication_Password#@#Connection_Server#/#Connection_Database#?authMechanism=GSSAPI&#ADDITIONAL#")
                                        )
                                ),   // end of <BuildFormat>                        
                                // 
                                // Setting that allows conditional construction of the connection string (e.g. different components) 
                                // is defined here (Name and default value) (Collection of <Setting>)
                                // 
                                new XElement("Settings",
                                        new XElement("Setting", new XAttribute("Default", "Standard Connection String Format"), "ConnString_Type"),
                                        new XElement("Setting", "Connection_Server"),
                                        new XElement("Setting", "Connection_Database"),
                                        new XElement("Setting", new XAttribute("Default", "None"), "Authentication_AuthenticationMode"),
                                        new XElement("Setting", "Authentication_UserID"),
                                        new XElement("Setting", "Authentication_Password"),
                                        new XElement("Setting", "Authentication_SslCa"),
                                        new XElement("Setting", "Authentication_SslCert"),
                                        new XElement("Setting", "Authentication_SslCertPassword")
                                ),  // end of Settings
                                // 
                                // List of inline connection string entry definitions (Collection of <Entry>)
                                // 
                                new XElement("Entries",
                                        // Connection String Type
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.List),
                                                new XAttribute("Setting", "ConnString_Type"), 
                                                new XAttribute("Internal",true),
                                                new XAttribute("Items", "Standard Connection String Format|DNS Seedlist Connection Format"),
                                                "ConnectionString Type"),
                                        // Connection String Server
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.Standard),
                                                new XAttribute("Setting", "Connection_Server"),
                                                "Server"),
                                        // Connection String Database (must be internal because default definition from ConnString_Type must be taken)
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.Standard),
                                                new XAttribute("Setting", "Connection_Database"),
                                                new XAttribute("Internal", true),
                                                "Database"),
                                        // Authentication Mode
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.List),
                                                new XAttribute("Setting", "Authentication_AuthenticationMode"),
                                                new XAttribute("Internal", true),
                                                new XAttribute("Items", "None|Username/Password|x509 Certificate|GSSAPI/Kerberos|LDAP (PLAIN)"),
                                                new XAttribute("EnumIndex", "0|1|2|3|4"),
                                                "Authentication"),
                                        // Internal because values depend on the Authentication Mode (not visible)
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.Standard),
                                                new XAttribute("Setting", "Authentication_UserID"),
                                                new XAttribute("Internal", true),
                                                new XAttribute("Visible", false),
                                                "Username"),
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.Password),
                                                new XAttribute("Setting", "Authentication_Password"),
                                                new XAttribute("Internal", true),
                                                new XAttribute("Visible", false),
                                                "Password"),
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.Browsable_File),
                                                new XAttribute("Setting", "Authentication_SslCa"),
                                                new XAttribute("BrowserFilter", "Certificate Files|*.crt;*.pem;*.key|All Files|*.*"),
                                                new XAttribute("Internal", true),
                                                new XAttribute("Visible", false),
                                                "Certificate Authority"),
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.Browsable_File),
                                                new XAttribute("Setting", "Authentication_SslCert"),
                                                new XAttribute("BrowserFilter", "Certificate Files|*.crt;*.pem;*.key|All Files|*.*"),
                                                new XAttribute("Internal", true),
                                                new XAttribute("Visible", false),
                                                "Client Certificate"),
                                        new XElement("Entry",
                                                new XAttribute("Type", ConnStringEntryType.Password),
                                                new XAttribute("Setting", "Authentication_SslCertPassword"),
                                                new XAttribute("Internal", true),
                                                new XAttribute("Visible", false),
                                                "Client Certificate Password")
                                ),  // end of InlineEntries
                                // 
                                // External script for condition evaluation and binding exection (Sections 0..n)
                                // 
                                new XElement("Bindings",
                                        new XElement("Bind",
                                                new XAttribute("Type", ConnStringScriptBindingType.EntryChange),
                                                new XElement("Entry", "Authentication_AuthenticationMode"),
                                                // 
                                                // No Authentication because value is default value of Authentication_AuthenticationMode
                                                // 
                                                new XElement("Condition",
                                                        new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                                        new XAttribute("Value", "None"),
                                                        // No user ID, password and files from file open dialog
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_UserID"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_Password"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCa"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCert"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCertPassword")
                                                ),  // end of Condition
                                                // 
                                                // Username/Password authentication mode
                                                // 
                                                new XElement("Condition",
                                                        new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                                        new XAttribute("Value", "Username/Password"),
                                                        // Allow to write user ID and password
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Add),
                                                                "Authentication_UserID"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Add),
                                                                "Authentication_Password"),
                                                        // No files from file open dialog
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCa"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCert"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCertPassword")
                                                ),  // end of Condition
                                                // 
                                                // x509 authentication mode
                                                // 
                                                new XElement("Condition",
                                                        new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                                        new XAttribute("Value", "x509 Certificate"),
                                                        // Allow user ID (no password)
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Add),
                                                                "Authentication_UserID"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_Password"),
                                                        // Client certificate and its password from file open dialog (no CA file)
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCa"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Add),
                                                                "Authentication_SslCert"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Add),
                                                                "Authentication_SslCertPassword")
                                                ),  // end of Condition
                                                // 
                                                // GSSAPI/Kerberos authentication mode 
                                                // 
                                                new XElement("Condition",
                                                        new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                                        new XAttribute("Value", "GSSAPI/Kerberos"),
                                                        // Allow to write user ID and password
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Add),
                                                                "Authentication_UserID"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Add),
                                                                "Authentication_Password"),
                                                        // No files from file open dialog
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCa"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCert"),
                                                        new XElement("Entry",
                                                                new XAttribute("Action", BindingAction.ActionType.Remove),
                                                                "Authentication_SslCertPassword")
                                                ),  // end of Condition
                                                // 
                                                // LDAP authentication mode     
                                                // 
                                                new XElement("Condition",
                                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                                    new XAttribute("Value", "LDAP (PLAIN)"),
                                                    // Allow to write user ID and password
                                                    new XElement("Entry",
                                                            new XAttribute("Action", BindingAction.ActionType.Add),
                                                            "Authentication_UserID"),
                                                    new XElement("Entry",
                                                            new XAttribute("Action", BindingAction.ActionType.Add),
                                                            "Authentication_Password"),
                                                    // No files from file open dialog
                                                    new XElement("Entry",
                                                            new XAttribute("Action", BindingAction.ActionType.Remove),
                                                            "Authentication_SslCa"),
                                                    new XElement("Entry",
                                                            new XAttribute("Action", BindingAction.ActionType.Remove),
                                                            "Authentication_SslCert"),
                                                    new XElement("Entry",
                                                            new XAttribute("Action", BindingAction.ActionType.Remove),
                                                            "Authentication_SslCertPassword")
                                                )  // end of Condition
                                        ) // end of Bind
                                ) // end of Bindings
                        ) // end of ConnStrEntryScript
                        ).ToString();
            }
        }
        #endregion
    };
}
