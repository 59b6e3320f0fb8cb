/*
 * Describes ODBC connections for database type 17 by passing the base class an XML script. The
 * script declares one Driver setting, a comment entry and a driver-selection entry. The public
 * constructors differ only in how entries are filled: the base reset, a supplied collection, or
 * stored settings.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
  public class ConnectionStringBuilder_ODBC : ConnectionStringBuilder
  {
    private const int cDBTypeID = 17;

    public ConnectionStringBuilder_ODBC()
      : base(Script)
    {
      ResetEntries();
    }

    public ConnectionStringBuilder_ODBC(ICollection<IConnectionStringEntry> entries)
      : base(Script)
    {
      AddEntryRange(entries);
    }
    
    public ConnectionStringBuilder_ODBC(DBTypeSettings settings)
      : base(Script)
    {
      ResetEntries(settings);
    }

    /// <summary>
    /// Calls no entry-filling method, so a derived type supplies its own script and fills its own
    /// entries.
    /// </summary>
    protected ConnectionStringBuilder_ODBC(string script)
      : base(script)
    {
    }

    public override int DBTypeID => cDBTypeID;

    public override string ToScript() => Script;

    /// <summary>
    /// Each read builds a new string. The Driver entry's Setting attribute must match the "Driver"
    /// name under Settings to link the two.
    /// </summary>
    static string Script => new XDocument(
      new XElement("ConnStrEntryScript", 
        new XAttribute("DBTypeID", cDBTypeID),
        new XAttribute("Version", "1.0.0.0"),
        new XElement("BuildFormat", new XAttribute("Type", "Standard")),
        new XElement("Settings",
          new XElement("Setting", "Driver")
        ),
        new XElement("Entries",
          new XElement("Entry",
            new XAttribute("Type", ConnStringEntryType.Comment),
            "Attention: ODBC driver list contains all installed driver from target. It's possible, that some driver are not supported by the TwinCAT Database Server."
          ),
          new XElement("Entry",
            new XAttribute("Type", ConnStringEntryType.Driver_Odbc),
            new XAttribute("Setting", "Driver"),
            "Driver"
          )
        )
      )
    ).ToString();
  }
}
