namespace TF6420DBSrv.DBTypeExtension.XML
{
	using System.Collections.Generic;
	using System.Xml.Linq;

	using TF6420DBSrv.DBTypeDefinition;

	/// <summary>
	/// XML ConnectionStringBuilder
	/// </summary>
	public class ConnectionStringBuilder_XML
		: ConnectionStringBuilder
	{
		/// <summary>
		/// Returned by DBTypeID and written into the script's DBTypeID attribute, so both always
		/// report the same type.
		/// </summary>
		private const int cDBTypeID = 10;


		/// <summary>
		/// Initialize a new instance of <see cref="ConnectionStringBuilder_XML"/>
		/// </summary>
		public ConnectionStringBuilder_XML()
			: base(Script)
		{
			ResetEntries();
		}

		/// <summary>
		/// Initialize a new instance of <see cref="ConnectionStringBuilder_XML"/>
		/// </summary>
		/// <param name="entries">List of <see cref="IConnectionStringEntry"/>, for connection probing.</param>
		public ConnectionStringBuilder_XML(ICollection<IConnectionStringEntry> entries)
			: base(Script)
		{
			// Takes the given entries as they are, with no ResetEntries call, so only the supplied
			// entries are present.
			AddEntryRange(entries);
		}

		/// <summary>
		/// Initialize a new instance of <see cref="ConnectionStringBuilder_XML"/>
		/// </summary>
		/// <param name="settings">Connection settings collection</param>
		public ConnectionStringBuilder_XML(DBTypeSettings settings)
			: base(Script)
		{
			ResetEntries(settings);
		}

		/// <summary>
		/// Database Type ID (enum <see cref="DBType"/>)
		/// </summary>
		public override int DBTypeID
		{ get { return cDBTypeID; } }


		/// <summary>
		/// Get script part of XML connection string builder.
		/// </summary>
		public override string ToScript()
		{
			return Script;
		}



		/// <summary>
		/// Built fresh on every read, so each constructor's base call and ToScript get an identical
		/// document. Settings, Entries and BuildFormat must agree by name: each Entry's Setting
		/// attribute must appear under Settings.
		/// </summary>
		private static string Script
		{
			get
			{
				// Only Connection_Server feeds the BuildFormat, so the connection text is just the
				// data file path; schema and database values are gathered but left out of it.
				return new XDocument(
					new XElement("ConnStrEntryScript",
						new XAttribute("DBTypeID", cDBTypeID),
						new XAttribute("Version", "1.0.0.0"),

						new XElement("BuildFormat",
							new XAttribute("Type", "Formated"),
							@"#Connection_Server#"),

						new XElement("Settings",
							new XElement("Setting", "Connection_Server"),
							new XElement("Setting", "Connection_Schema"),
							new XElement("Setting", "Connection_Database")),

						new XElement("Entries",
							new XElement("Entry",
								new XAttribute("Type", ConnStringEntryType.Browsable_File),
								new XAttribute("Setting", "Connection_Server"),
								new XAttribute("BrowserFilter", "XML files (*.xml)|*.xml|All files (*.*)|*.*"),
								new XAttribute("Internal", true), "XML Database File"),
							new XElement("Entry",
								new XAttribute("Type", ConnStringEntryType.Browsable_File),
								new XAttribute("Setting", "Connection_Schema"),
								new XAttribute("BrowserFilter", "XML schema files (*.xsd)|*.xsd|All files (*.*)|*.*"),
								new XAttribute("Internal", true), "XML Schema File"),
							new XElement("Entry",
								new XAttribute("Type", ConnStringEntryType.Standard),
								new XAttribute("Setting", "Connection_Database"),
								new XAttribute("Internal", true), "Database")))).ToString();
			}
		}


	}
}
