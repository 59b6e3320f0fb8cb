/*
 * Describes the MySQL-over-ODBC connection string layout as an XML script and hands it to the ODBC
 * base builder. The script declares the settings a connection needs, with defaults for Port (3306)
 * and Option (3). It also holds an ordered list of entries, each bound to one setting by name.
 * Every constructor passes the same script to the base class and then fills entries in one of
 * three ways: with defaults, from a given collection, or from stored settings.
 */
using System;
using System.Collections.Generic;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
	public class ConnectionStringBuilder_MySQL_ODBC : ConnectionStringBuilder_ODBC
	{
		/// <summary>
		/// Same value that DBType_MySQL_ODBC.DBTypeID returns; it is written into the script's
		/// DBTypeID attribute.
		/// </summary>
		private const Int32 cDBTypeID = 4;

		public ConnectionStringBuilder_MySQL_ODBC() : base(Script)
		{
			ResetEntries();
		}

		/// <summary>
		/// Takes the supplied entries as they are instead of resetting to defaults.
		/// </summary>
		public ConnectionStringBuilder_MySQL_ODBC(ICollection<IConnectionStringEntry> entries) : base(Script)
		{
			AddEntryRange(entries);
		}

		public ConnectionStringBuilder_MySQL_ODBC(DBTypeSettings settings) : base(Script)
		{
			ResetEntries(settings);
		}

		public override Int32 DBTypeID
		{
			get
			{
				return cDBTypeID;
			}
		}

		public override String ToScript()
		{
			return Script;
		}

		/// <summary>
		/// Static because the constructors pass it to base(...), where instance members cannot be
		/// referenced. A new XML string is built on every read, so ToScript and each constructor
		/// get their own copy. Entries keep the listed order, starting with a comment entry, and
		/// each entry's Setting attribute names one of the Setting elements above.
		/// </summary>
		private static String Script
		{
			get
			{
				return new System.Xml.Linq.XDocument(
					new System.Xml.Linq.XElement("ConnStrEntryScript",
						new System.Xml.Linq.XAttribute("DBTypeID", cDBTypeID),
						new System.Xml.Linq.XAttribute("Version", "1.0.0.0"),
						new System.Xml.Linq.XElement("BuildFormat", new System.Xml.Linq.XAttribute("Type", "Standard")),
						new System.Xml.Linq.XElement("Settings",
							new System.Xml.Linq.XElement("Setting", "Driver"),
							new System.Xml.Linq.XElement("Setting", "Server"),
							new System.Xml.Linq.XElement("Setting", "Database"),
							new System.Xml.Linq.XElement("Setting", new System.Xml.Linq.XAttribute("Default", "3306"), "Port"),
							new System.Xml.Linq.XElement("Setting", "Uid"),
							new System.Xml.Linq.XElement("Setting", "Pwd"),
							new System.Xml.Linq.XElement("Setting", new System.Xml.Linq.XAttribute("Default", "3"), "Option")
						),
						new System.Xml.Linq.XElement("Entries",
							new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Comment),
								"Attention: ODBC driver list contains all installed driver from target. Select a valid driver for MySQL."),
							new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Driver_Odbc), new System.Xml.Linq.XAttribute("Setting", "Driver"), "Driver"),
							new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard), new System.Xml.Linq.XAttribute("Setting", "Server"), "Server"),
							new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard), new System.Xml.Linq.XAttribute("Setting", "Database"), "Database"),
							new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard), new System.Xml.Linq.XAttribute("Setting", "Port"), "Port"),
							new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard), new System.Xml.Linq.XAttribute("Setting", "Uid"), "Uid"),
							new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Password), new System.Xml.Linq.XAttribute("Setting", "Pwd"), "Pwd"),
							new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Type", ConnStringEntryType.Standard), new System.Xml.Linq.XAttribute("Setting", "Option"), "Option")
						)
					)
				).ToString();
			}
		}
	}
}
