/*
 * Builds SQLite connection strings from an XML entry script that is handed to the base
 * ConnectionStringBuilder at construction and also returned by ToScript. The script declares a
 * browsable database file entry named "Data Source", a checked "Authentication" entry whose
 * setting defaults to false, and a hidden "Password" entry. A binding ties the password entry to
 * the authentication flag. The three constructors differ only in how the entries are then filled:
 * by reset, from a supplied collection, or from DBTypeSettings.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml.Linq;

using Microsoft.Data.Sqlite;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.SQLite
{
	public class ConnectionStringBuilder_SQLite : ConnectionStringBuilder
	{
		/// <summary>
		/// The same ID is written into the script's DBTypeID attribute and returned by the DBTypeID
		/// property, so the two always agree.
		/// </summary>
		private const int cDBTypeID = 18;

		public ConnectionStringBuilder_SQLite() : base(Script)
		{
			ResetEntries();
		}

		/// <summary>
		/// Unlike the other constructors, this one calls no ResetEntries and only adds the supplied
		/// entries.
		/// </summary>
		public ConnectionStringBuilder_SQLite(ICollection<IConnectionStringEntry> entries) : base(Script)
		{
			AddEntryRange(entries);
		}

		public ConnectionStringBuilder_SQLite(DBTypeSettings settings) : base(Script)
		{
			ResetEntries(settings);
		}

		public override int DBTypeID => cDBTypeID;

		public override string ToScript()
		{
			return Script;
		}

		/// <summary>
		/// The XML is rebuilt on every access, so each constructor call and each ToScript call gets
		/// its own new string.
		/// </summary>
		private static string Script
		{
			get
			{
				// The binding reacts to changes of the Authentication_Authentication entry: a
				// value of true adds the Authentication_Password entry, and false removes it.
				return new XDocument(
					new XElement("ConnStrEntryScript",
						new XAttribute("DBTypeID", cDBTypeID),
						new XAttribute("Version", "1.0.0.0"),
						new XElement("BuildFormat", new XAttribute("Type", "Standard")),
						new XElement("Settings",
							new XElement("Setting", "Connection_Server"),
							new XElement("Setting", new XAttribute("Default", bool.FalseString), "Authentication_Authentication"),
							new XElement("Setting", "Authentication_Password")
						),
						new XElement("Entries",
							new XElement("Entry",
								new XAttribute("Type", ConnStringEntryType.Browsable_File),
								new XAttribute("Setting", "Connection_Server"),
								new XAttribute("DisplayName", "SQLite Database File"),
								new XAttribute("BrowserFilter", "SQLite files (*.db)|*.db|All files (*.*)|*.*"),
								"Data Source"
							),
							new XElement("Entry",
								new XAttribute("Type", ConnStringEntryType.Checked),
								new XAttribute("Setting", "Authentication_Authentication"),
								new XAttribute("Internal", true),
								"Authentication"
							),
							new XElement("Entry",
								new XAttribute("Type", ConnStringEntryType.Password),
								new XAttribute("Setting", "Authentication_Password"),
								new XAttribute("Visible", false),
								"Password"
							)
						),
						new XElement("Bindings",
							new XElement("Bind",
								new XAttribute("Type", ConnStringScriptBindingType.EntryChange),
								new XElement("Entry", "Authentication_Authentication"),
								new XElement("Condition",
									new XAttribute("Type", ConnStringScriptConditionType.Equals),
									new XAttribute("Value", true),
									new XElement("Entry",
										new XAttribute("Action", BindingAction.ActionType.Add),
										"Authentication_Password"
									)
								),
								new XElement("Condition",
									new XAttribute("Type", ConnStringScriptConditionType.Equals),
									new XAttribute("Value", false),
									new XElement("Entry",
										new XAttribute("Action", BindingAction.ActionType.Remove),
										"Authentication_Password"
									)
								)
							)
						)
					)
				).ToString();
			}
		}
	}
}
