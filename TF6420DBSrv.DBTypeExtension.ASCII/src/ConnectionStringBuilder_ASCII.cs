/*
 * Builds the XML script that defines the ASCII database type's connection dialog and the
 * connection string derived from it. A static property builds a fresh document on every read. Each
 * constructor hands that text to the base builder, then fills the entries from one of three
 * sources: the script defaults, a caller's entry collection, or stored settings. The script
 * declares four settings with defaults, a file-browser entry and three entries marked Internal. A
 * binding adds or removes the hidden value-type list when the format checkbox changes.
 */
using System;
using System.Collections.Generic;

using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ASCII
{
    /// <summary>
    /// Supplies the dialog definition and connection string for database type 3. All three
    /// constructors pass the same script text to the base class and differ only in how the entries
    /// are filled afterwards.
    /// </summary>
    public class ConnectionStringBuilder_ASCII: ConnectionStringBuilder
    {
        /// <summary>
        /// Must equal the DBTypeID returned by DBType_ASCII, because both identify the same
        /// database type.
        /// </summary>
        private const int cDBTypeID = 3;

        #region Construction/Destruction

        /// <summary>
        /// Starts from the default entries declared in Script.
        /// </summary>
        public ConnectionStringBuilder_ASCII(): base(Script)
        {
            // Script can be used in the base(...) initializer only because it is static; C# does
            // not allow instance members in a constructor initializer.
            ResetEntries();
        }

        /// <summary>
        /// Takes the given entries as they are. ResetEntries is not called, so script defaults are
        /// not applied first.
        /// </summary>
        public ConnectionStringBuilder_ASCII(ICollection<IConnectionStringEntry> entries): base(Script)
        {
            // Only the caller's entries are added here. This constructor itself supplies nothing
            // for settings that the collection leaves out.
            AddEntryRange(entries);
        }

        /// <summary>
        /// Fills the entries from stored settings instead of the script defaults.
        /// </summary>
        public ConnectionStringBuilder_ASCII(DBTypeSettings settings) : base(Script)
        {
            // Gives the same entries as assigning Settings on DBType_ASCII, which calls
            // ResetEntries with its settings on a builder that already exists.
            ResetEntries(settings);
        }

        #endregion

        #region Interface IConnectionStringBuilder

        /// <summary>
        /// Returns the same constant that the script writes into its DBTypeID attribute, so the
        /// property and the XML cannot disagree.
        /// </summary>
        public override int DBTypeID
        {
            get
            {
                return cDBTypeID;
            }
        }

        /// <summary>
        /// Returns a new XML string on every call, because Script rebuilds the document each time
        /// it is read.
        /// </summary>
        public override string ToScript()
        {
            return Script;
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Describes the connection dialog: settings with defaults, the visible entries, and
        /// bindings that show or hide entries.
        /// </summary>
        private static string Script
        {
            // Nothing is cached, so this static property holds no state between reads. The
            // Bindings block ties the format checkbox to the hidden DBValueType list. The
            // conditions for 1 and true add the list entry, and those for 0 and false remove it,
            // so both the numeric and the boolean form of the checkbox value are matched. The
            // defaults are separator ";", format false, and value type "Double", which is one of
            // the three Items.
            get
            {
                // BuildFormat makes the connection string only the selected file path. Separator,
                // format and value type are marked Internal and stay out of it.
                XDocument connStrScript = new XDocument(
                    new XElement("ConnStrEntryScript",
                        new XAttribute("DBTypeID", cDBTypeID),
                        new XAttribute("Version", "1.0.0.0"),
                        new XElement("BuildFormat",
                            new XAttribute("Type", "Formated"), "#Connection_Server#"),
                        new XElement("Settings",
                            new XElement("Setting", "Connection_Server"),
                            new XElement("Setting", new XAttribute("Default", ";"), "Connection_ASCIISeparator"),
                            new XElement("Setting", new XAttribute("Default", false), "Connection_ASCIIFormat"),
                            new XElement("Setting", new XAttribute("Default", "Double"), "Connection_ASCIIDBValueType")),
                        new XElement("Entries",
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Browsable_File),
                                new XAttribute("Setting", "Connection_Server"),
                                new XAttribute("BrowserFilter", "ASCII files (*.asc)|*.asc|CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*"),
                                "ASCII File"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Standard),
                                new XAttribute("Setting", "Connection_ASCIISeparator"),
                                new XAttribute("Internal", true),
                                "Value Separator"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.Checked),
                                new XAttribute("Setting", "Connection_ASCIIFormat"),
                                new XAttribute("DisplayName", "ASCII-DB 3.0 Format"),
                                new XAttribute("Internal", true),
                                "ASCII-DB Format"),
                            new XElement("Entry",
                                new XAttribute("Type", ConnStringEntryType.List),
                                new XAttribute("Setting", "Connection_ASCIIDBValueType"),
                                new XAttribute("Internal", true),
                                new XAttribute("Visible", false),
                                new XAttribute("Items", "None|Double|Bytes"),
                                "DBValueType"
                                )
                            ),
                        new XElement("Bindings",
                            new XElement("Bind",
                                new XAttribute("Type", ConnStringScriptBindingType.EntryChange),
                                new XElement("Entry", "Connection_ASCIIFormat"),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", "1"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Connection_ASCIIDBValueType")),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", "0"),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Remove),
                                        "Connection_ASCIIDBValueType")),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", true),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Add),
                                        "Connection_ASCIIDBValueType")),
                                new XElement("Condition",
                                    new XAttribute("Type", ConnStringScriptConditionType.Equals),
                                    new XAttribute("Value", false),
                                    new XElement("Entry",
                                        new XAttribute("Action", BindingAction.ActionType.Remove),
                                        "Connection_ASCIIDBValueType"))
                            )
                        )
                    )
                );

                // The attribute values were turned into text when the attributes were created. The
                // bool values become "false" and "true", the ID becomes "3", and each enum value
                // becomes its member name, for example "Browsable_File".
                return connStrScript.ToString();
            }
        }

        #endregion
    }
}
