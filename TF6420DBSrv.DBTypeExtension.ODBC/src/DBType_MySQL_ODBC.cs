/*
 * Plugs MySQL into the generic ODBC connector. The constructor wires up the MySQL connection
 * string builder, the command builder and the quoting and limit syntax, and the class reports its
 * ID and display name. After the base wide-string handling, it asks information_schema for the
 * character set of each column in StringColumnList and adjusts the matching schema columns. UTF-16
 * and UCS-2 columns become WString and may gain one length unit, while UTF-32 columns grow by
 * three. ODBC errors during that lookup are rethrown as DBTypeException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Text;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
	public class DBType_MySQL_ODBC : DBType_ODBC
	{
		private ConnectionStringBuilder_MySQL_ODBC connStrBuilder;

		/// <summary>
		/// Maps MySQL character set names to .NET encodings; utf16 and ucs2 both map to
		/// Encoding.Unicode and get the same treatment. A charset missing from the map leaves the
		/// column unchanged, and utf8 is mapped but triggers no change.
		/// </summary>
		private Dictionary<String, Encoding> MySqlEncodingDict = new Dictionary<String, Encoding>
		{
			   { "utf8" , Encoding.UTF8 },
			   { "utf16" , Encoding.Unicode },
			   { "utf32" , Encoding.UTF32 },
			   { "ucs2" , Encoding.Unicode }
		};

		public DBType_MySQL_ODBC()
		{
			connStrBuilder = new ConnectionStringBuilder_MySQL_ODBC();
			commandBuilder = new SQLCommandBuilder_MySQL_ODBC();
			SQLCmdCharSet = new OdbcCharSet('`', "LIKE", "LIMIT 10", true);
			// Records the type name used for each role; the builder names match the instances
			// created above.
			ClassNames = new ClassDictionary
				(
					new KeyValuePair<ClassType, String>(ClassType.Connector, this.GetType().Name),
					new KeyValuePair<ClassType, String>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_MySQL_ODBC).Name),
					new KeyValuePair<ClassType, String>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_MySQL_ODBC).Name)
				);
		}

		public override Int32 DBTypeID
		{
			get
			{
				return 4;
			}
		}

		public override String Name
		{
			get
			{
				return "ODBC MySQL";
			}
		}

		public override String Description
		{
			get
			{
				return @"TF6420 Database Server Connector (""ODBC MySQL"")";
			}
		}

		public override void WStringSupport(DataSchema schema, Boolean withSizeCheck, Int32 MaxStringLength)
		{
			base.WStringSupport(schema, withSizeCheck, MaxStringLength);
			if (schema != null)
			{
				GetColumnEncodings(schema, Settings.GetSetting<String>("Connection_Database"), withSizeCheck, MaxStringLength);
			}
		}

		/// <summary>
		/// Searches backwards, so with duplicate entries the last one wins. Null names compare as
		/// empty, case is ignored, and -1 means no match.
		/// </summary>
		private Int32 FindStringColumn(String tableName, String columnName)
		{
			for (Int32 i = StringColumnList.Count - 1; i >= 0; i--)
			{
				if (String.Equals(StringColumnList[i].TableName ?? String.Empty, tableName, StringComparison.OrdinalIgnoreCase)
					&& String.Equals(StringColumnList[i].ColumnName ?? String.Empty, columnName, StringComparison.OrdinalIgnoreCase)) return i;
			}
			return -1;
		}

		private void GetColumnEncodings(DataSchema schema, String database, Boolean withSizeCheck, Int32 MaxStringLength)
		{
			if (StringColumnList == null || StringColumnList.Count == 0 || schema == null) return;
			try
			{
				// Builds one query with a table/column pair per string column, e.g. two columns
				// give table_schema = ? AND ((..) OR(..)). Parameters are positional, so they are
				// added in placeholder order. The trailing " OR" is then cut off before the
				// bracket is closed.
				using (OdbcCommand cmd = Conn.CreateCommand())
				{
					cmd.CommandText = "SELECT character_set_name, TABLE_NAME, COLUMN_NAME FROM information_schema.`COLUMNS` WHERE table_schema = ? AND (";
					cmd.Parameters.AddWithValue("table_schema", database ?? String.Empty);

					foreach (StringColumnInfo sci in StringColumnList)
					{
						cmd.CommandText += "(TABLE_NAME = ? AND COLUMN_NAME = ?) OR";
						cmd.Parameters.AddWithValue("table_name", (Object)sci.TableName ?? String.Empty);
						cmd.Parameters.AddWithValue("column_name", (Object)sci.ColumnName ?? String.Empty);
					}
					cmd.CommandText = cmd.CommandText.Remove(cmd.CommandText.LastIndexOf(" OR"));
					cmd.CommandText += ");";

					using (OdbcDataReader reader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
					{
						Int32 index = 0;
						while (reader.Read())
						{
							index = FindStringColumn(reader.GetString(1), reader.GetString(2));
							if (reader.HasRows && index >= 0)
							{
								String charset = reader.GetString(0);
								Encoding enc;

								if (MySqlEncodingDict.TryGetValue(charset, out enc))
								{
									if (enc == Encoding.Unicode)
									{
										// The type becomes "WString". The length grows by one only
										// while it is below MaxStringLength: e.g. 255 with a limit
										// of 256 becomes 256, but 256 stays 256.
										schema[StringColumnList[index].Index].TypeName = (new String('W', 1)) + String.Format("{0}", typeof(String).Name);

										if (withSizeCheck)
										{
											if (schema[StringColumnList[index].Index].Length < MaxStringLength) schema[StringColumnList[index].Index].Length += 1;
										}
									}
									else if (enc == Encoding.UTF32)
									{
										if (withSizeCheck)
										{
											// No upper bound is checked here, so e.g. 100 becomes
											// 103.
											schema[StringColumnList[index].Index].Length += 3;
										}
									}
								}
							}
						}
					}
				}
			}

			catch (OdbcException ex)
			{
				if (ex.Errors != null && ex.Errors.Count > 0)
				{
					// The first ODBC error's SQLState is used when available; otherwise the
					// numeric error code is passed as text.
					throw new DBTypeException(ex.ErrorCode, ex.Errors[0].SQLState, ex.Message, ex);
				}
				else
				{
					throw new DBTypeException(ex.ErrorCode, ex.ErrorCode.ToString(), ex.Message, ex);
				}
			}
		}
	}
}
