/*
 * Produces DB2-flavoured SQL text for the ODBC connector and passes each finished statement to the
 * inherited CreateCommand. Identifiers the builder writes itself are wrapped in double quotes and
 * joined as namespace.table when a namespace is given. String literals go through QuoteString,
 * binary data becomes blob(x'…') literals, and row limits use FETCH FIRST. The overloads that take
 * parameter objects or condition lists first turn them into text through GetColumnsAndValues or
 * CreateCondition, then call the string overloads, so each statement is formatted in one place.
 * The inherited TabStops and LineBreaks flags only add tabs and newlines.
 */
using TF6420DBSrv.DBTypeDefinition;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
	public class SQLCommandBuilder_DB2_ODBC : SQLCommandBuilder_ODBC
	{
		// Constructors...
		public SQLCommandBuilder_DB2_ODBC() : base()
		{
			// Column Types...
			ColumnTypes[(int)ColumnType.BigInt] = "BIGINT";
			// These lines index the inherited ColumnTypes table by ColumnType. Only the entries
			// set here are overridden; the others keep what the base constructor set.
			ColumnTypes[(int)ColumnType.Integer] = "INT";
			ColumnTypes[(int)ColumnType.SmallInt] = "SMALLINT";
			// TinyInt widens to SMALLINT, and Bit is stored as a one-character VARCHAR.
			ColumnTypes[(int)ColumnType.TinyInt] = "SMALLINT";
			ColumnTypes[(int)ColumnType.Bit] = "VARCHAR(1)";
			ColumnTypes[(int)ColumnType.Money] = "DECIMAL(18, 4)";
			ColumnTypes[(int)ColumnType.Float] = "DOUBLE PRECISION";
			ColumnTypes[(int)ColumnType.Real] = "FLOAT";
			ColumnTypes[(int)ColumnType.DateTime] = "TIMESTAMP";
			ColumnTypes[(int)ColumnType.NText] = "LONG VARCHAR";
			ColumnTypes[(int)ColumnType.NChar] = "CHAR";
			ColumnTypes[(int)ColumnType.Image] = "BLOB";
			ColumnTypes[(int)ColumnType.NVarChar] = "VARCHAR";
			// Image, Binary and VarBinary all map to BLOB, which matches the blob(x'…') literals
			// built in GetColumnsAndValues.
			ColumnTypes[(int)ColumnType.Binary] = "BLOB";
			ColumnTypes[(int)ColumnType.VarBinary] = "BLOB";
			ColumnTypes[(int)ColumnType.Text_WStr] = "LONG VARCHAR";
			ColumnTypes[(int)ColumnType.Char_WStr] = "CHAR";
			ColumnTypes[(int)ColumnType.VarChar_WStr] = "VARCHAR";
		}

		// Methods...
		public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
		{
			// Both flags only insert whitespace. With both off, columns a and b, table T,
			// condition x > 1 and maxRowCount 10 yield: SELECT "a", "b" FROM "T" WHERE x > 1
			// FETCH FIRST 10 ROWS ONLY
			string tabStopIfGranted = TabStops ? "\t" : "";
			string newLineIfGranted = LineBreaks ? "\n" : "";
			StringBuilder result = new StringBuilder();

			result.Append("SELECT ");

			result.Append(newLineIfGranted);

			// A null or empty column list selects every column with *.
			if (columns != null && columns.Length > 0)
			{
				for (int index = 0; index < columns.Length; index++)
				{
					result.Append(tabStopIfGranted);

					if (index + 1 < columns.Length)
					{
						result.AppendFormat("\"{0}\", ", columns[index]);
					} else
					{
						result.AppendFormat("\"{0}\" ", columns[index]);
					}

					result.Append(newLineIfGranted);
				}
			} else
			{
				result.Append(tabStopIfGranted);
				result.Append("* ");
				result.Append(newLineIfGranted);
			}

			result.Append("FROM ");
			result.Append(newLineIfGranted);
			result.Append(tabStopIfGranted);

			if (!string.IsNullOrEmpty(nameSpace))
			{
				result.AppendFormat("\"{0}\".\"{1}\" ", nameSpace, table);
			} else
			{
				result.AppendFormat("\"{0}\" ", table);
			}

			result.Append(newLineIfGranted);

			if (!string.IsNullOrEmpty(condition))
			{
				result.Append(tabStopIfGranted);
				result.Append(tabStopIfGranted);

				// A condition that already starts with WHERE, in any case, is taken as the whole
				// clause; otherwise the keyword is added in front.
				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					result.Append(condition);
				} else
				{
					result.AppendFormat("WHERE {0} ", condition);
				}
			}

			result.Append(newLineIfGranted);

			if (!string.IsNullOrEmpty(orderBy))
			{
				result.Append(tabStopIfGranted);
				result.Append(tabStopIfGranted);
				result.Append(tabStopIfGranted);
				// orderType is inserted verbatim, so ASC, DESC or an empty value all pass through;
				// only the column name is quoted.
				result.AppendFormat(" ORDER BY \"{0}\" {1}", orderBy, orderType);
			}

			// The default of -1 means no limit, while 0 still emits FETCH FIRST 0 ROWS ONLY.
			if (maxRowCount > -1)
				result.AppendFormat(" FETCH FIRST {0} ROWS ONLY", maxRowCount);

			return CreateCommand(result.ToString());
		}
		public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
		{
			StringBuilder conditionText = new StringBuilder();

			// A null or empty list leaves the text empty, so the string overload writes no WHERE
			// clause.
			if (condition != null && condition.Count > 0)
			{
				CreateCondition("WHERE ", condition, conditionText);
			}

			return CreateCommand_SELECT(nameSpace, table, columns, conditionText.ToString(), orderBy, orderType, maxRowCount);
		}
		/// <summary>
		/// Writes begin, then each condition as name, operator and value. Sibling conditions are
		/// joined with OR, and each condition's nested SQLConditions are joined with AND through
		/// recursion, so an AND binds to the condition before it. Example: A = 5 with a nested B
		/// &gt; 2, followed by C = 'x' with a quoted type ID, gives WHERE ("A" = 5 AND "B" &gt; 2
		/// OR "C" = 'x').
		/// </summary>
		private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
		{
			bool first = true;
			// Brackets are written when there is more than one condition or when any condition has
			// nested ones. A single flat condition stays bare, as the nested B in the example
			// does.
			bool writeBracket = ((conditions.Count > 1) || conditions.Any(c => c.SQLConditions.Any()));

			sb.Append(begin);

			if (writeBracket)
				sb.Append("(");

			foreach (SQLConditionParameter condition in conditions)
			{
				if (first)
				{
					first = false;
				} else
				{
					sb.Append(" OR ");
				}

				sb.Append($"\"{condition.Name}\"");

				switch (condition.Operator)
				{
					case SQLConditionParameter.ConditionOperator.GT: sb.Append(" > "); break;
					case SQLConditionParameter.ConditionOperator.LT: sb.Append(" < "); break;
					case SQLConditionParameter.ConditionOperator.EQ: sb.Append(" = "); break;
					case SQLConditionParameter.ConditionOperator.GE: sb.Append(" >= "); break;
					case SQLConditionParameter.ConditionOperator.LE: sb.Append(" <= "); break;
					case SQLConditionParameter.ConditionOperator.Like: sb.Append(" Like "); break;
					// An operator other than these six adds nothing between the name and the
					// value.
					default: break;
				}

				switch (condition.TypeID)
				{
					// Type IDs 0 to 3 append the value as it is, and 4 to 7 replace decimal commas
					// with points. The IDs in the third group are quoted. Any other ID appends no
					// value at all.
					case 0:
					case 1:
					case 2:
					case 3:
						sb.Append(condition.Value);
						break;

					case 4:
					case 5:
					case 6:
					case 7:
						sb.Append(condition.Value.ToString().Replace(",", "."));
						break;

					case 8:
					case 9:
					case 10:
					case 12:
					case 15:
					case 16:
					case 17:
						sb.Append(QuoteString(condition.Value?.ToString()));
						break;
				}

				if (condition.SQLConditions.Count > 0)
				{
					// Nested conditions are written inside this sibling's OR term, before the next
					// sibling starts.
					CreateCondition(" AND ", condition.SQLConditions, sb);
				}
			}

			if (writeBracket)
				sb.Append(")");
		}
		public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
		{
			string tabStopIfGranted = TabStops ? "\t" : "";
			string newLineIfGranted = LineBreaks ? "\n" : "";
			StringBuilder result = new StringBuilder();

			result.Append("INSERT INTO ");

			if (!string.IsNullOrEmpty(nameSpace))
			{
				result.AppendFormat("\"{0}\".\"{1}\" (", nameSpace, table);
			} else
			{
				result.AppendFormat("\"{0}\" (", table);
			}

			result.Append(newLineIfGranted);

			// With columns a and b and values 1 and 'x', the result is INSERT INTO "T" ("a", "b")
			// VALUES (1, 'x') . Each closing parenthesis is written after the last item of its
			// list.
			if (columns != null && columns.Length > 0)
			{
				for (int index = 0; index < columns.Length; index++)
				{
					result.Append(tabStopIfGranted);

					if (index + 1 < columns.Length)
					{
						result.AppendFormat("\"{0}\", ", columns[index]);
					} else
					{
						result.AppendFormat("\"{0}\") ", columns[index]);
					}

					result.Append(newLineIfGranted);
				}
			}

			// Values are inserted verbatim, so they must already be SQL literals, such as those
			// GetColumnsAndValues returns.
			if (values != null && values.Length > 0)
			{
				result.Append("VALUES (");
				result.Append(newLineIfGranted);

				for (int index = 0; index < values.Length; index++)
				{
					result.Append(tabStopIfGranted);

					if (index + 1 < values.Length)
					{
						result.AppendFormat("{0}, ", values[index]);
					} else
					{
						result.AppendFormat("{0}) ", values[index]);
					}

					result.Append(newLineIfGranted);
				}
			}

			return CreateCommand(result.ToString());
		}
		public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
		{
			// Turns the parameters into parallel name and literal arrays, then reuses the string
			// overload.
			GetColumnsAndValues(columns, out string[] col, out string[] val);
			return CreateCommand_INSERT(nameSpace, table, col, val);
		}
		public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
		{
			string tabStopIfGranted = TabStops ? "\t" : "";
			string newLineIfGranted = LineBreaks ? "\n" : "";
			StringBuilder result = new StringBuilder();

			result.Append("UPDATE ");

			if (!string.IsNullOrEmpty(nameSpace))
			{
				result.AppendFormat("\"{0}\".\"{1}\"", nameSpace, table);
			} else
			{
				result.AppendFormat("\"{0}\"", table);
			}

			result.Append(newLineIfGranted);

			if (columns != null && columns.Length > 0)
			{
				result.Append(tabStopIfGranted);
				result.Append("SET ");
				result.Append(newLineIfGranted);

				for (int index = 0; index < columns.Length; index++)
				{
					result.Append(tabStopIfGranted);

					if (index + 1 < columns.Length)
					{
						// values is read at each column index, so it needs at least as many items
						// as columns.
						result.AppendFormat("\"{0}\"={1}, ", columns[index], values[index]);
					} else
					{
						result.AppendFormat("\"{0}\"={1} ", columns[index], values[index]);
					}

					result.Append(newLineIfGranted);
				}
			}

			if (!string.IsNullOrEmpty(condition))
			{
				result.Append(newLineIfGranted);
				result.Append(tabStopIfGranted);

				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					result.Append(condition);
				} else
				{
					result.AppendFormat("WHERE {0}", condition);
				}
			}

			return CreateCommand(result.ToString());
		}
		public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
		{
			GetColumnsAndValues(columns, out string[] col, out string[] val);
			return CreateCommand_UPDATE(nameSpace, table, col, val, condition);
		}
		public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
		{
			string tabStopIfGranted = TabStops ? "\t" : "";
			string newLineIfGranted = LineBreaks ? "\n" : "";
			StringBuilder result = new StringBuilder();

			if (!string.IsNullOrEmpty(nameSpace))
			{
				result.AppendFormat("DELETE FROM \"{0}\".\"{1}\"", nameSpace, table);
			} else
			{
				result.AppendFormat("DELETE FROM \"{0}\"", table);
			}

			if (!string.IsNullOrEmpty(condition))
			{
				result.Append(newLineIfGranted);
				result.Append(tabStopIfGranted);

				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					result.Append(condition);
				} else
				{
					// Here the WHERE prefix carries its own leading space, because the table name
					// above ends without one.
					result.AppendFormat(" WHERE {0}", condition);
				}
			}

			return CreateCommand(result.ToString());
		}
		public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
		{
			var result = new StringBuilder();

			if (!string.IsNullOrEmpty(nameSpace))
			{
				result.AppendFormat("DROP TABLE \"{0}\".\"{1}\"", nameSpace, table);
			} else
			{
				result.AppendFormat("DROP TABLE \"{0}\"", table);
			}

			return CreateCommand(result.ToString());
		}
		public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig = null)
		{
			string tabStopIfGranted = TabStops ? "\t" : "";
			string newLineIfGranted = LineBreaks ? "\n" : "";
			var result = new StringBuilder();

			if (!string.IsNullOrEmpty(additionalConfig))
			{
				// The placeholders are filled out of order, so the newline and tab come before the
				// extra configuration. For example, database D with config X and both flags on
				// gives CREATE DATABASE "D" , then a newline, a tab and X.
				result.AppendFormat("CREATE DATABASE \"{0}\" {2}{3}{1}", database, additionalConfig, newLineIfGranted, tabStopIfGranted);
			} else
			{
				result.AppendFormat("CREATE DATABASE \"{0}\"", database);
			}

			return CreateCommand(result.ToString());
		}
		public override ICommand CreateCommand_DROP_DB(string database)
		{
			var result = new StringBuilder();

			result.AppendFormat("DROP DATABASE \"{0}\"", database);

			return CreateCommand(result.ToString());
		}
		public override ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
		{
			string tabStopIfGranted = TabStops ? "\t" : "";
			string newLineIfGranted = LineBreaks ? "\n" : "";
			StringBuilder result = new StringBuilder();
			string pk = string.Empty;

			result.Append("CREATE TABLE ");

			if (string.IsNullOrEmpty(nameSpace))
			{
				result.AppendFormat("\"{0}\" ", table);
			} else
			{
				result.AppendFormat("\"{0}\".\"{1}\" ", nameSpace, table);
			}

			result.Append(newLineIfGranted);
			result.Append("(");

			for (int index = 0; index < parameters.Length; index++)
			{
				ICommandParameter param = parameters[index];

				if (index > 0)
				{
					result.Append(", ");
				}

				result.Append(newLineIfGranted);
				result.Append(tabStopIfGranted);

				// A column whose Data text contains IDENTITY, in any case, becomes an identity
				// column starting at 0. Its DataLength, AdditionalInfo and Data text are then not
				// written.
				if (!string.IsNullOrEmpty(param.Data?.ToString()) && param.Data.ToString().ToUpper().IndexOf("IDENTITY") > -1)
				{
					result.AppendFormat("\"{0}\" {1} GENERATED ALWAYS AS IDENTITY (START WITH 0, INCREMENT BY 1, NO CACHE )", param.Name, param.Type.ColumnTypeName);
				} else
				{
					result.AppendFormat(" \"{0}\" ", param.Name);

					// A DataLength of 0 means no length suffix. Otherwise, for example, VARCHAR
					// with 20 becomes VARCHAR(20).
					if (param.Type.DataLength == 0)
					{
						result.Append($"{param.Type.ColumnTypeName}");
					} else
					{
						result.AppendFormat("{0}({1})", param.Type.ColumnTypeName, param.Type.DataLength);
					}

					if (!string.IsNullOrEmpty(param.Type.AdditionalInfo))
					{
						result.Append(" " + param.Type.AdditionalInfo);
					}

					// Any other Data text is appended after the type as a column option.
					if (!string.IsNullOrEmpty(param.Data?.ToString()))
					{
						result.Append(" " + param.Data.ToString());
					}
				}
			}

			if (!string.IsNullOrEmpty(pk))
			{
				result.Append(pk);
			}

			result.Append(newLineIfGranted);
			result.Append(")");

			return CreateCommand(result.ToString());
		}
		public override string GetDateTimeString(DateTime dt)
		{
			return base.GetDateTimeString(dt);
		}
		public override SQLCmdSyntaxItems GetSyntaxItems()
		{
			// The blob(x'{0}') format matches the binary literals GetColumnsAndValues builds, and
			// the double quotes match the identifier quoting used throughout.
			return new SQLCmdSyntaxItems("\"", "\"", "", "blob(x'{0}')");
		}

		// Auxiliary methods...
		protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
		{
			var resultColumns = new List<string>();
			var resultValues = new List<string>();

			// Each parameter adds its column name and, depending on its DataType name, a
			// ready-to-use SQL literal.
			foreach (ICommandParameter param in parameter)
			{
				resultColumns.Add(param.Name);

				switch (param.Type.DataType)
				{
					case "String":
						// Strings are single-quoted with embedded quotes doubled, and a null
						// string becomes ''.
						resultValues.Add(QuoteString(param.Data as string));
						break;

					case "DateTime":
						if (param.Data == null)
						{
							resultValues.Add("NULL");
						} else if (param.Data.GetType() == typeof(string))
						{
							// CURRENT_TIMESTAMP and CURRENT_DATE pass through unquoted so the
							// database evaluates them; any other string is quoted as a literal.
							if ((param.Data as string) != "CURRENT_TIMESTAMP"
								& (param.Data as string) != "CURRENT_DATE")
							{
								resultValues.Add(QuoteString(param.Data as string));
							} else
							{
								resultValues.Add(param.Data as string);
							}
						} else if (param.Data is DateTime?)
						{
							// DateTime values are written as quoted yyyy-MM-dd HH:mm:ss text,
							// which drops fractions of a second.
							resultValues.Add("'" + ((DateTime?)param.Data).Value.ToString("yyyy-MM-dd HH:mm:ss") + "'");
						}
						break;

					case "Byte[]":
						if (param.Data == null)
						{
							resultValues.Add("NULL");
						} else if (param.Data.GetType() == typeof(string))
						{
							// Dash-separated text keeps only its two-character pieces, so AB-CD
							// becomes blob(x'ABCD'). Pieces of any other length are dropped.
							if ((param.Data as string).Contains("-"))
							{
								string bytesAsString = string.Empty;
								string[] names = (param.Data as string).Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

								for (int index = 0; index < names.Length; index++)
								{
									string name = names[index];

									if (name.Length == 2)
									{
										bytesAsString += name.Substring(0, 2);
									}
								}

								resultValues.Add(string.Format("blob(x'{0}')", bytesAsString));
							} else
							{
								string hex = param.Data as string;

								// Text without dashes is used only if its length is even and it
								// has only hex digits; anything else becomes NULL.
								if (hex.Length % 2 == 0 && hex.All(Uri.IsHexDigit))
								{
									resultValues.Add(string.Format("blob(x'{0}')", hex));
								} else
								{
									resultValues.Add("NULL");
								}
							}
						} else if (param.Data is byte[])
						{
							// BitConverter.ToString gives dashed hex, such as 01-FF for bytes 1
							// and 255. Removing the dashes yields blob(x'01FF').
							resultValues.Add(string.Format("blob(x'{0}')", BitConverter.ToString(param.Data as byte[]).Replace("-", "")));
						}
						break;

					default:
						// Other types use the invariant culture, so 1.5 stays 1.5 rather than 1,5.
						// Null or empty data is written as 0.
						if (!string.IsNullOrEmpty(Convert.ToString(param.Data, System.Globalization.CultureInfo.InvariantCulture)))
						{
							resultValues.Add(Convert.ToString(param.Data, System.Globalization.CultureInfo.InvariantCulture));
						} else
						{
							resultValues.Add("0");
						}
						break;
				}
			}

			columns = resultColumns.ToArray();
			values = resultValues.ToArray();
		}
		private static string QuoteString(string value)
		{
			// Doubling single quotes keeps the value inside the literal: it's becomes 'it''s', and
			// null becomes ''.
			return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
		}
	}
}
