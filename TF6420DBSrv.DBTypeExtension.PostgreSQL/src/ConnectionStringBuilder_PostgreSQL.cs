using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.PostgreSQL
{
    /// <summary>
    /// Script based connection string builder for Npgsql ("Host=..;Port=..;Database=..;Username=..;Password=..").
    /// </summary>
    public class ConnectionStringBuilder_PostgreSQL : ConnectionStringBuilder
    {
        /// <summary>
        /// Must equal DBType_PostgreSQL.DBTypeID.
        /// </summary>
        private const int cDBTypeID = 22;

        /// <summary>
        /// The base class reads DBTypeID from the script and returns the script from ToScript.
        /// </summary>
        public ConnectionStringBuilder_PostgreSQL() : base(Script)
        {
            ResetEntries();
        }

        /// <summary>
        /// The Setting names are the DBTypeSettings keys of the configured database; the Entry text is the Npgsql keyword.
        /// </summary>
        private static string Script => new XDocument(
            new XElement("ConnStrEntryScript",
                new XAttribute("DBTypeID", cDBTypeID),
                new XAttribute("Version", "1.0.0.0"),
                new XElement("BuildFormat", new XAttribute("Type", ConnStrBuildType.Standard)),
                new XElement("Settings",
                    new XElement("Setting", "Connection_Server"),
                    new XElement("Setting", new XAttribute("Default", "5432"), "Connection_Port"),
                    new XElement("Setting", "Connection_Database"),
                    new XElement("Setting", "Authentication_UserID"),
                    new XElement("Setting", "Authentication_Password")
                ),
                new XElement("Entries",
                    new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Server"), "Host"),
                    new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Port"), "Port"),
                    new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Connection_Database"), "Database"),
                    new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Standard), new XAttribute("Setting", "Authentication_UserID"), new XAttribute("DisplayName", "Username"), "Username"),
                    new XElement("Entry", new XAttribute("Type", ConnStringEntryType.Password), new XAttribute("Setting", "Authentication_Password"), new XAttribute("DisplayName", "Password"), "Password")
                )
            )
        ).ToString();
    }
}
