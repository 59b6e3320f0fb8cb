/*
 * Generates MySQL SQL text for the ODBC connector by string building, with names quoted in
 * backticks and optional tabs and line breaks controlled by TabStops and LineBreaks. The overloads
 * taking ICommandParameter arrays or condition lists first turn them into literal text through
 * GetColumnsAndValues or CreateCondition. They then call the string-based builders, which hand the
 * finished text to base.CreateCommand. Values and conditions given as strings are inserted
 * verbatim, so quoting and escaping happen only in those helpers and EscapeStringLiteral.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
	public class SQLCommandBuilder_MySQL_ODBC : SQLCommandBuilder_ODBC
	{
		/// <summary>
		/// Replaces base ColumnTypes entries 0 to 17 with MySQL type names; several indexes share
		/// the same name (BLOB, TEXT, CHAR, VARCHAR).
		/// </summary>
		public SQLCommandBuilder_MySQL_ODBC()
		{
			ColumnTypes[0] = "BIGINT";
			ColumnTypes[1] = "INT";
			ColumnTypes[2] = "SMALLINT";
			ColumnTypes[3] = "TINYINT";
			ColumnTypes[4] = "CHAR(1)";
			ColumnTypes[5] = "DECIMAL(18, 4)";
			ColumnTypes[6] = "DOUBLE";
			ColumnTypes[7] = "FLOAT";
			ColumnTypes[8] = "DATETIME";
			ColumnTypes[9] = "TEXT";
			ColumnTypes[10] = "CHAR";
			ColumnTypes[11] = "BLOB";
			ColumnTypes[12] = "VARCHAR";
			ColumnTypes[13] = "BLOB";
			ColumnTypes[14] = "BLOB";
			ColumnTypes[15] = "TEXT";
			ColumnTypes[16] = "CHAR";
			ColumnTypes[17] = "VARCHAR";
		}

		public override ICommandParameterType CreateCmdParameterType(ParameterType type, String columntype, Int32 length = 0)
		{
			switch (type)
			{
				//Unicode-String String Overload
				case ParameterType.WString:
					// Wide strings are stored as VARCHAR with a utf16 character set, and
					// CreateCommand_CREATE_TABLE appends this AdditionalInfo after the column
					// type.
					return new CommandParameterType(typeof(String).Name, OdbcType.VarChar, columntype, length) { AdditionalInfo = "CHARACTER SET 'utf16'" };
				default:
					return base.CreateCmdParameterType(type, columntype, length);
			}
		}

		/// <summary>
		/// Null or empty columns select *. A condition already starting with "WHERE " in any case
		/// is used as is; otherwise WHERE is prefixed. orderType is appended unchecked after the
		/// quoted orderBy column, and any maxRowCount of 0 or more adds LIMIT. Example with no tabs
		/// or line breaks: columns {a, b}, table t, maxRowCount 5 give SELECT `a`, `b` FROM `t`
		/// LIMIT 5.
		/// </summary>
		public override ICommand CreateCommand_SELECT(String nameSpace, String table, String[] columns = null, String condition = null, String orderBy = null, String orderType = null, Int32 maxRowCount = -1)
		{
			String tab = (TabStops ? "\t" : "");
			String lb = (LineBreaks ? "\n" : "");

			StringBuilder sb = new StringBuilder();
			sb.Append("SELECT ");
			sb.Append(lb);
			if (columns != null && columns.Length > 0)
			{
				for (Int32 i = 0; i < columns.Length; i++)
				{
					sb.Append(tab);
					if (i + 1 < columns.Length)
					{
						sb.AppendFormat("`{0}`, ", columns[i]);
					}
					else
					{
						sb.AppendFormat("`{0}` ", columns[i]);
					}
					sb.Append(lb);
				}
			}
			else
			{
				sb.Append(tab);
				sb.Append("* ");
				sb.Append(lb);
			}
			sb.Append("FROM ");
			sb.Append(lb);
			sb.Append(tab);
			if (!String.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("`{0}`.`{1}` ", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("`{0}` ", table);
			}
			sb.Append(lb);
			if (!String.IsNullOrEmpty(condition))
			{
				sb.Append(tab);
				sb.Append(tab);
				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					sb.Append(condition);
				}
				else
				{
					sb.AppendFormat("WHERE {0} ", condition);
				}
			}
			sb.Append(lb);
			if (!String.IsNullOrEmpty(orderBy))
			{
				sb.Append(tab);
				sb.Append(tab);
				sb.Append(tab);
				sb.AppendFormat(" ORDER BY `{0}` {1}", orderBy, orderType);
			}
			if (maxRowCount > -1)
			{
				sb.AppendFormat(" LIMIT {0}", maxRowCount.ToString());
			}
			return base.CreateCommand(sb.ToString());
		}

		/// <summary>
		/// A null or empty list leaves the builder empty, so the string overload adds no WHERE.
		/// Otherwise the text already starts with "WHERE " and is not prefixed twice.
		/// </summary>
		public override ICommand CreateCommand_SELECT(String nameSpace, String table, String[] columns, List<SQLConditionParameter> condition, String orderBy, String orderType, Int32 maxRowCount)
		{
			StringBuilder sb = new StringBuilder();
			if (condition != null && condition.Count > 0)
			{
				CreateCondition("WHERE ", condition, sb);
			}

			return CreateCommand_SELECT(nameSpace, table, columns, sb.ToString(), orderBy, orderType, maxRowCount);
		}

		/// <summary>
		/// Siblings are joined with OR, and each item's nested SQLConditions follow it with AND,
		/// recursively. Brackets are added when there are several siblings or any nested
		/// conditions. Example: a = 1 with nested b &gt; 2 gives WHERE (`a` = 1 AND `b` &gt; 2);
		/// the nested call has one item and no children, so it adds no brackets.
		/// </summary>
		private void CreateCondition(String begin, List<SQLConditionParameter> conditions, StringBuilder sb)
		{
			Boolean first = true;
			Boolean more = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());

			sb.Append(begin);
			if (more) sb.Append("(");
			foreach (SQLConditionParameter c in conditions)
			{
				if (first) first = false;
				else sb.Append(" OR ");

				sb.Append(String.Format("`{0}`", c.Name));
				switch (c.Operator)
				{
					case SQLConditionParameter.ConditionOperator.GT: sb.Append(" > "); break;
					case SQLConditionParameter.ConditionOperator.LT: sb.Append(" < "); break;
					case SQLConditionParameter.ConditionOperator.EQ: sb.Append(" = "); break;
					case SQLConditionParameter.ConditionOperator.GE: sb.Append(" >= "); break;
					case SQLConditionParameter.ConditionOperator.LE: sb.Append(" <= "); break;
					case SQLConditionParameter.ConditionOperator.Like: sb.Append(" Like "); break;
				}
				// The value form depends on TypeID. Types 0 to 3 are written raw. Types 4 to 7
				// have commas turned into dots, so a culture-formatted 1,5 becomes 1.5. The quoted
				// group is escaped. Any other TypeID, including 18 to 21, writes no value.
				switch (c.TypeID)
				{
					// SByte, Int16, Int32, Int64
					case 0: case 1: case 2: case 3: sb.Append(c.Value); break;
					// Single, Double, Decimal, Boolean
					case 4: case 5: case 6: case 7: sb.Append(c.Value.ToString().Replace(",", ".")); break;
					// DateTime, String, Char, WString, Guid, Array, ByteArray
					case 8: case 9: case 10: case 12: case 15: case 16: case 17: sb.Append(String.Format("'{0}'", EscapeStringLiteral(c.Value?.ToString()))); break;
					//Byte
					case 18:
						break;
					//Byte[]
					case 19:
						break;
					//Color
					case 20:
						break;
					//Color[]
					case 21:
						break;
				}
				if (c.SQLConditions.Count > 0)
				{
					CreateCondition(" AND ", c.SQLConditions, sb);
				}
			}
			if (more) sb.Append(")");
		}

		/// <summary>
		/// Column names are quoted and the column list is closed after the last one. Values are
		/// written verbatim, so callers pass ready SQL literals such as those GetColumnsAndValues
		/// produces.
		/// </summary>
		public override ICommand CreateCommand_INSERT(String nameSpace, String table, String[] columns = null, String[] values = null)
		{
			String tab = (TabStops ? "\t" : "");
			String lb = (LineBreaks ? "\n" : "");

			StringBuilder sb = new StringBuilder();
			sb.Append("INSERT INTO ");
			if (!String.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("`{0}`.`{1}` (", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("`{0}` (", table);
			}
			sb.Append(lb);
			if (columns != null && columns.Length > 0)
			{
				for (Int32 i = 0; i < columns.Length; i++)
				{
					sb.Append(tab);
					if (i + 1 < columns.Length)
					{
						sb.AppendFormat("`{0}`, ", columns[i]);
					}
					else
					{
						sb.AppendFormat("`{0}`) ", columns[i]);
					}
					sb.Append(lb);
				}
			}
			if (values != null && values.Length > 0)
			{
				sb.Append("VALUES (");
				sb.Append(lb);
				for (Int32 i = 0; i < values.Length; i++)
				{
					sb.Append(tab);
					if (i + 1 < values.Length)
					{
						sb.AppendFormat("{0}, ", values[i]);
					}
					else
					{
						sb.AppendFormat("{0}) ", values[i]);
					}
					sb.Append(lb);
				}
			}

			return base.CreateCommand(sb.ToString());
		}


		public override ICommand CreateCommand_INSERT(String nameSpace, String table, ICommandParameter[] columns = null)
		{
			String[] cols;
			String[] vals;

			// Converts the parameters into column names and SQL literal strings, then reuses the
			// string overload.
			GetColumnsAndValues(columns, out cols, out vals);

			return CreateCommand_INSERT(nameSpace, table, cols, vals);
		}

		/// <summary>
		/// Создаёт команду для изменения записей в таблице
		/// </summary>
		/// <param name="nameSpace">Пространство имён</param>
		/// <param name="table">Имя таблицы</param>
		/// <param name="columns">Список образов изменяемых столбцов</param>
		/// <param name="values">Список вставляемых значений, соответствующих своему столбцу</param>
		/// <param name="condition">Выражение создающее условие</param>
		/// <returns>SQL-Команда для изменения содержимого таблицы</returns>
		public override ICommand CreateCommand_UPDATE(String nameSpace, String table, String[] columns = null, String[] values = null, String condition = null)
		{
			String tab = (TabStops ? "\t" : "");
			String lb = (LineBreaks ? "\n" : "");
			StringBuilder sb = new StringBuilder();
			sb.Append("UPDATE ");
			if (!String.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("`{0}`.`{1}`", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("`{0}`", table);
			}
			sb.Append(lb);
			// Writes `col`=value pairs with each value inserted raw; a null values array leaves
			// every right-hand side empty, and without columns no SET clause is written.
			if (columns != null && columns.Length > 0)
			{
				sb.Append(tab);
				sb.Append("SET ");
				sb.Append(lb);
				for (Int32 i = 0; i < columns.Length; i++)
				{
					sb.Append(tab);
					if (i + 1 < columns.Length)
					{
						sb.AppendFormat("`{0}`={1}, ", columns[i], values?[i]);
					}
					else
					{
						sb.AppendFormat("`{0}`={1} ", columns[i], values?[i]);
					}
					sb.Append(lb);
				}
			}
			if (!String.IsNullOrEmpty(condition))
			{
				sb.Append(lb);
				sb.Append(tab);
				// As in SELECT, an existing WHERE prefix is kept; otherwise WHERE is added.
				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					sb.Append(condition);
				}
				else
				{
					sb.AppendFormat("WHERE {0}", condition);
				}
			}
			return base.CreateCommand(sb.ToString());
		}

		public override ICommand CreateCommand_UPDATE(String nameSpace, String table, ICommandParameter[] columns = null, String condition = null)
		{
			String[] cols;
			String[] vals;

			// Same conversion as the INSERT overload, so the values are already SQL literals.
			GetColumnsAndValues(columns, out cols, out vals);

			return CreateCommand_UPDATE(nameSpace, table, cols, vals, condition);
		}

		public override ICommand CreateCommand_DELETE(String nameSpace, String table, String condition = null)
		{
			String tab = (TabStops ? "\t" : "");
			String lb = (LineBreaks ? "\n" : "");
			StringBuilder sb = new StringBuilder();
			if (!String.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("DELETE FROM `{0}`.`{1}`", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("DELETE FROM `{0}`", table);
			}
			// Without a condition the statement removes every row of the table.
			if (!String.IsNullOrEmpty(condition))
			{
				sb.Append(lb);
				sb.Append(tab);
				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					sb.Append(condition);
				}
				else
				{
					sb.AppendFormat(" WHERE {0}", condition);
				}
			}
			return base.CreateCommand(sb.ToString());
		}

		public override ICommand CreateCommand_DROP_Table(String nameSpace, String table)
		{
			StringBuilder sb = new StringBuilder();
			if (!String.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("DROP TABLE `{0}`.`{1}`", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("DROP TABLE `{0}`", table);
			}
			return base.CreateCommand(sb.ToString());
		}

		/// <summary>
		/// Создаёт команду для создания новой базы данных
		/// </summary>
		/// <param name="database">Имя базы данных</param>
		/// <param name="additionalConfig">Любая дополнительная конфигурация</param>
		/// <returns>SQL-Команда для создания новой базы данных</returns>
		public override ICommand CreateCommand_CREATE_DB(String database, String additionalConfig = null)
		{
			String tab = (TabStops ? "\t" : "");
			String lb = (LineBreaks ? "\n" : "");
			StringBuilder sb = new StringBuilder();
			if (!String.IsNullOrEmpty(additionalConfig))
			{
				// The placeholder order puts the optional line break and tab between the name and
				// additionalConfig. For example, database d with CHARACTER SET utf8 and no
				// formatting gives CREATE DATABASE `d` CHARACTER SET utf8.
				sb.AppendFormat("CREATE DATABASE `{0}` {2}{3}{1}", database, additionalConfig, lb, tab);
			}
			else
			{
				sb.AppendFormat("CREATE DATABASE `{0}`", database);
			}
			return base.CreateCommand(sb.ToString());
		}

		public override ICommand CreateCommand_DROP_DB(String database)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("DROP DATABASE `{0}`", database);
			return base.CreateCommand(sb.ToString());
		}

		public override ICommand CreateCommand_CREATE_TABLE(String nameSpace, String table, ICommandParameter[] parameters)
		{
			String tab = (TabStops ? "\t" : "");
			String lb = (LineBreaks ? "\n" : "");
			StringBuilder sb = new StringBuilder();
			sb.Append("CREATE TABLE ");
			if (String.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("`{0}` ", table);
			}
			else
			{
				sb.AppendFormat("`{0}`.`{1}` ", nameSpace, table);
			}
			sb.Append(lb);
			sb.Append("(");

			String primary_key = String.Empty;

			for (Int32 i = 0; i < parameters.Length; i++)
			{
				ICommandParameter p = parameters[i];

				if (i > 0) sb.Append(", ");

				sb.Append(lb);
				sb.Append(tab);
				// Data text containing IDENTITY in any case marks an auto-increment column and
				// queues a PRIMARY KEY clause. That clause is written after all columns with a
				// fixed line break and tab, regardless of LineBreaks and TabStops. Example: id INT
				// with IDENTITY and name VARCHAR of length 50 give (`id` INT NOT NULL
				// AUTO_INCREMENT,  `name` VARCHAR(50),\n\n\t PRIMARY KEY (id)).
				if (!String.IsNullOrEmpty(p.Data?.ToString()) && ((String)p.Data).ToUpper().IndexOf("IDENTITY") > -1)
				{
					sb.AppendFormat("`{0}` {1} NOT NULL AUTO_INCREMENT", p.Name, p.Type.ColumnTypeName);
					primary_key += String.Format(",\n\n\t PRIMARY KEY ({0})", p.Name);
				}
				else
				{
					sb.AppendFormat(" `{0}` ", p.Name);

					// A DataLength of 0 means no size suffix; otherwise, e.g., VARCHAR with 50
					// becomes VARCHAR(50).
					if (p.Type.DataLength == 0)
					{
						sb.Append(p.Type.ColumnTypeName);
					}
					else
					{
						sb.AppendFormat("{0}({1})", p.Type.ColumnTypeName, p.Type.DataLength);
					}

					if (!String.IsNullOrEmpty(p.Type.AdditionalInfo))
					{
						sb.Append(" " + p.Type.AdditionalInfo);
					}
					// Any other Data text is appended raw after the type and AdditionalInfo.
					if (!String.IsNullOrEmpty(p.Data?.ToString()))
					{
						sb.Append(" " + p.Data);
					}
				}
			}

			if (!String.IsNullOrEmpty(primary_key))
			{
				sb.Append(primary_key);
			}
			sb.Append(lb);
			sb.Append(")");

			return base.CreateCommand(sb.ToString());
		}

		public override String GetDateTimeString(DateTime dt)
		{
			return base.GetDateTimeString(dt);
		}

		public override SQLCmdSyntaxItems GetSyntaxItems()
		{
			// Backticks quote identifiers, and "0x{0}" is the same hex literal form
			// GetColumnsAndValues writes for hex strings.
			return new SQLCmdSyntaxItems("`", "`", "", "0x{0}");
		}

		/// <summary>
		/// Builds parallel lists of column names and SQL literals, chosen by the parameter's
		/// DataType name. Strings are quoted and escaped, so a null string becomes ''. Other types
		/// fall to the default branch, where null or empty data becomes 0 and values are formatted
		/// with the invariant culture, so 1.5 stays 1.5 under any current culture.
		/// </summary>
		protected override void GetColumnsAndValues(ICommandParameter[] parameter, out String[] columns, out String[] values)
		{
			List<String> cols = new List<String>();
			List<String> vals = new List<String>();

			foreach (ICommandParameter p in parameter)
			{
				cols.Add(p.Name);
				switch (p.Type.DataType)
				{
					case "String":
						{
							vals.Add("'" + EscapeStringLiteral(p.Data as String) + "'");
							break;
						}
					case "DateTime":
						{
							// Missing dates become NULL, and the two SQL keywords pass verbatim
							// only in that exact case. Other strings are quoted, and DateTime
							// values use yyyy-MM-dd HH:mm:ss. Any other data type adds no value.
							if (p.Data == null)
							{
								vals.Add("NULL");
							}
							else if (p.Data is String)
							{
								if (((String)p.Data) == "CURRENT_TIMESTAMP" || ((String)p.Data) == "CURRENT_DATE")
								{
									vals.Add((String)p.Data);
								}
								else
								{
									vals.Add("'" + EscapeStringLiteral((String)p.Data) + "'");
								}
							}
							else
							{
								if (p.Data is DateTime?)
								{
									vals.Add("'" + ((DateTime?)p.Data).Value.ToString("yyyy-MM-dd HH:mm:ss") + "'");
								}
								else continue;
							}
							break;
						}
					case "Byte[]":
						{
							if (p.Data == null)
								vals.Add("NULL");
							else if (p.Data.GetType() == typeof(String))
							{
								// Dashed text keeps only two-character hex pairs, e.g. 0a-FF-x
								// gives 0x0AFF.
								if (((String)p.Data).Contains("-"))
								{
									String hexString = String.Empty;
									String[] hexStringArray = ((String)p.Data).Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
									for (Int32 i = 0; i < hexStringArray.Length; i++)
									{
										String SingleHex = hexStringArray[i];
										Byte singleByte;
										if (SingleHex.Length == 2 && Byte.TryParse(SingleHex, System.Globalization.NumberStyles.AllowHexSpecifier, null, out singleByte))
											hexString = hexString + singleByte.ToString("X2");
									}
									vals.Add(String.Format("0x{0}", hexString));
								}
								else
								{
									// Undashed text is read in pairs and an odd last character is
									// dropped, e.g. abc gives 0xAB. Text shorter than two
									// characters, or with no valid pair, adds no value.
									if (((String)p.Data).Length >= 2)
									{
										Byte result;
										String hexString = String.Empty;
										for (Int32 i = 0; i + 1 < ((String)p.Data).Length; i += 2)
										{
											if (Byte.TryParse(((String)p.Data).Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out result))
												hexString = hexString + result.ToString("X2");
										}
										if (hexString.Length > 0)
										{
											vals.Add(String.Format("0x{0}", hexString));
										}
									}
								}
							}
							else
							{
								if (p.Data is Byte[])
								{
									// Actual byte arrays use the X'..' form, e.g. {1, 255} gives
									// X'01FF'.
									vals.Add("X'" + BitConverter.ToString((Byte[])p.Data).Replace("-", "") + "'");
								}
								else continue;
							}
							break;
						}
					default:
						{
							if (String.IsNullOrEmpty(p.Data?.ToString()))
							{
								vals.Add("0");

							}
							else
							{
								vals.Add(Convert.ToString(p.Data, System.Globalization.CultureInfo.InvariantCulture));
							}
							break;
						}
				}
			}

			columns = cols.ToArray();
			values = vals.ToArray();
		}

		/// <summary>
		/// Doubles backslashes and single quotes for a MySQL string literal, e.g. it's becomes
		/// it''s and a\b becomes a\\b; null stays null.
		/// </summary>
		private static String EscapeStringLiteral(String value)
		{
			if (value == null) return null;
			return value.Replace("\\", "\\\\").Replace("'", "''");
		}
	}
}
