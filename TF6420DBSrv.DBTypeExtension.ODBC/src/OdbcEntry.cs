using System;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
	/// <summary>
	/// Speichert Informationen für Entry
	/// </summary>
	public struct OdbcEntry
	{
		public ConnStringEntryType EntryType;
		public String ParameterName;
		public String ParameterValue;
		public String UserData;
		public EventHandler CallBack;

		private OdbcEntry(ConnStringEntryType type, String para, String value)
		{
			this.EntryType = type;
			this.ParameterName = para;
			this.ParameterValue = value;
			this.UserData = "";
			this.CallBack = null;
		}

		/// <summary>
		/// Erstellt einen Fixed-Driver Entry
		/// </summary>
		/// <param name="para">Param</param>
		/// <param name="value">Wert</param>
		/// <returns></returns>
		public static OdbcEntry DriverEntry(String para, String value)
		{
			return new OdbcEntry(ConnStringEntryType.Driver_Odbc, para, value);
		}

		/// <summary>
		/// Erstellt einen Browsable Entry
		/// </summary>
		/// <param name="para">Param</param>
		/// <param name="value">Wert</param>
		/// <param name="filter">Filter</param>
		/// <returns></returns>
		public static OdbcEntry BrowsableEntry(String para, String value, String filter)
		{
			return new OdbcEntry(ConnStringEntryType.Standard, para, value) { UserData = filter };
		}

		/// <summary>
		/// Erstellt einen Callback Entry
		/// </summary>
		/// <param name="type">Typ</param>
		/// <param name="para">Param</param>
		/// <param name="value">Wert</param>
		/// <param name="callBack">Callback</param>
		/// <returns></returns>
		public static OdbcEntry CallbackEntry(ConnStringEntryType type, String para, String value, EventHandler callBack)
		{
			return new OdbcEntry(type, para, value) { CallBack = callBack };
		}

		/// <summary>
		/// Erstellt einen Password Entry
		/// </summary>
		/// <param name="para">Param</param>
		/// <param name="value">Wert</param>
		/// <returns></returns>
		public static OdbcEntry PwdEntry(String para, String value)
		{
			return new OdbcEntry(ConnStringEntryType.Password, para, value);
		}

		/// <summary>
		/// Erstellt einen Normal Entry
		/// </summary>
		/// <param name="para">Param</param>
		/// <param name="value">Wert</param>
		/// <returns></returns>
		public static OdbcEntry Entry(String para, String value)
		{
			return new OdbcEntry(ConnStringEntryType.Standard, para, value);
		}
	}
}
