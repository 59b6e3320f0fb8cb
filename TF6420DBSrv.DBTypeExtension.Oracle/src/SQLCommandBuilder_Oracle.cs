/*
 * Turns table, column, condition and parameter descriptions into Oracle SQL text and wraps each
 * statement with the inherited CreateCommand. Parameter types are resolved in two steps: the
 * length-only CreateCmdParameterType picks an Oracle column type string and hands it to the
 * overload that adds the .NET type name and OracleDbType. The parameter-array INSERT and UPDATE
 * overloads use GetColumnsAndValues to render each parameter's data as SQL literal text, then pass
 * the result to the string-based builders. Identifiers are wrapped in double quotes, and the
 * inherited TabStops and LineBreaks flags only change whitespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TF6420DBSrv.DBTypeDefinition;
using Oracle.ManagedDataAccess.Client;
using System.Globalization;

namespace TF6420DBSrv.DBTypeExtension.Oracle
{
	/// <summary>
	/// Oracle dialect of SQLCommandBuilder; the builder methods read no instance state other than
	/// the inherited TabStops and LineBreaks flags.
	/// </summary>
	public class SQLCommandBuilder_Oracle : SQLCommandBuilder
	{
		/// <summary>
		/// Parallel to DBTypes: both hold 18 entries, and entry i here is the column type for entry
		/// i there. Positions 8, 9, 10, 12, 15, 16 and 17 hold the date and character types, which
		/// are the same TypeID numbers CreateCondition wraps in quotes.
		/// </summary>
		public readonly string[] ColumnTypes = new string[]
		{
			"NUMBER(19,0)", "NUMBER(10,0)", "NUMBER(5,0)", "NUMBER(3,0)", "CHAR(1)", "NUMBER(19, 4)",
			"FLOAT(126)", "FLOAT(53)", "DATE", "VARCHAR2(255)", "CHAR", "BLOB",
			"VARCHAR2", "BLOB", "BLOB", "NVARCHAR2(255)", "NCHAR", "NVARCHAR2"
		};
		/// <summary>
		/// Oracle client type for the column type at the same index in ColumnTypes, so the two
		/// arrays must be edited together.
		/// </summary>
		public readonly OracleDbType[] DBTypes = new OracleDbType[]
		{
			OracleDbType.Int64, OracleDbType.Int32, OracleDbType.Int16, OracleDbType.Byte, OracleDbType.Char, OracleDbType.Decimal,
			OracleDbType.Double, OracleDbType.Single, OracleDbType.Date, OracleDbType.Varchar2, OracleDbType.Char, OracleDbType.Blob,
			OracleDbType.Varchar2, OracleDbType.Blob, OracleDbType.Blob, OracleDbType.NVarchar2, OracleDbType.NChar, OracleDbType.NVarchar2
		};


		/// <summary>
		/// Erstellt einen benutzerdefinierten Parametertyp für Datenbankanfragen.
		/// </summary>
		/// <remarks>
		/// DATARAW_BLOB bis DATARAW_VARCHAR: Spaltentyp des Parameters.
		/// </remarks>
		/// <param name="type"> Typ des Parameters.</param>
		/// <param name="length">Länge für DATARAW_BLOB - DATARAW_VARCHAR.</param>
		/// <returns>Parameter-Objekt</returns>
		public override ICommandParameterType CreateCmdParameterType(ParameterType type, int length = 0)
		{
			// Fixed-size types get a complete column type and length 0, so CREATE TABLE prints the
			// type unchanged. Variable types pass length through: String with length 80 yields
			// "VARCHAR2" and later VARCHAR2(80). Text is fixed at VARCHAR2(255) and ignores
			// length. Structure and Pointer get an empty column type, and unknown types fall back
			// to BLOB.
			switch (type)
			{
				// Boolean is stored as a single character column.
				case ParameterType.Boolean:
					return CreateCmdParameterType(type, "CHAR(1)", length: 0);
				case ParameterType.Byte:
					return CreateCmdParameterType(type, "NUMBER(3,0)", length: 0);
				case ParameterType.SByte:
					return CreateCmdParameterType(type, "NUMBER(3,0)", length: 0);
				case ParameterType.Int16:
					return CreateCmdParameterType(type, "NUMBER(5,0)", length: 0);
				case ParameterType.Int32:
					return CreateCmdParameterType(type, "NUMBER(10,0)", length: 0);
				case ParameterType.Int64:
					return CreateCmdParameterType(type, "NUMBER(19,0)", length: 0);
				case ParameterType.UInt16:
					return CreateCmdParameterType(type, "NUMBER(5,0)", length: 0);
				case ParameterType.UInt32:
					return CreateCmdParameterType(type, "NUMBER(10,0)", length: 0);
				case ParameterType.UInt64:
					return CreateCmdParameterType(type, "NUMBER(19,0)", length: 0);
				case ParameterType.DateTime:
					return CreateCmdParameterType(type, "DATE", length: 0);
				case ParameterType.DateTime2:
					return CreateCmdParameterType(type, "DATE", length: 0);
				case ParameterType.Double64:
					return CreateCmdParameterType(type, "FLOAT(126)", length: 0);
				case ParameterType.Single32:
					return CreateCmdParameterType(type, "FLOAT(53)", length: 0);
				// The length is kept for BLOB, but the CREATE TABLE builders never print a length
				// for a type named BLOB.
				case ParameterType.ByteArray:
					return CreateCmdParameterType(type, "BLOB", length: length);
				case ParameterType.VariableByteArray:
					return CreateCmdParameterType(type, "BLOB", length: length);
				case ParameterType.String:
					return CreateCmdParameterType(type, "VARCHAR2", length: length);
				case ParameterType.Text:
					return CreateCmdParameterType(type, "VARCHAR2(255)", length: 0);
				case ParameterType.Char:
					return CreateCmdParameterType(type, "CHAR", length: length);
				case ParameterType.WString:
					return CreateCmdParameterType(type, "NVARCHAR2", length: length);
				case ParameterType.Structure:
					return CreateCmdParameterType(type, "", length: length);
				case ParameterType.Pointer:
					return CreateCmdParameterType(type, "", length: 0);
				default:
					return CreateCmdParameterType(type, "BLOB", length: length);
			}
		}

		/// <summary>
		/// Erstellt einen benutzerdefinierten Parametertyp für Datenbankanfragen.
		/// </summary>
		/// <param name="type">Typ des Parameters.</param>
		/// <param name="columnType">Spaltentyp des Parameters.</param>
		/// <param name="length">Länge für Spaltentyp (falls vorhanden).</param>
		/// <returns>Parameter-Objekt</returns>
		public override ICommandParameterType CreateCmdParameterType(ParameterType type, string columnType, int length)
		{
			// The first argument becomes the parameter's DataType name, for example "String",
			// "Char", "DateTime" or "Byte[]". GetColumnsAndValues switches on these names to
			// decide how to quote values. Fixed-size types always get length 0, whatever length
			// was passed.
			switch (type)
			{
				case ParameterType.Boolean:
					// typeof(bool).Name is "Boolean", which matches no named case in
					// GetColumnsAndValues, so its default branch renders the value as 1 or 0.
					return new CommandParameterType(typeof(bool).Name, OracleDbType.Byte, columnType, 0);
				case ParameterType.Byte:
					return new CommandParameterType(typeof(byte).Name, OracleDbType.Byte, columnType, 0);
				case ParameterType.SByte:
					return new CommandParameterType(typeof(sbyte).Name, OracleDbType.Byte, columnType, 0);
				case ParameterType.Int16:
					return new CommandParameterType(typeof(short).Name, OracleDbType.Int16, columnType, 0);
				case ParameterType.Int32:
					return new CommandParameterType(typeof(int).Name, OracleDbType.Int32, columnType, 0);
				case ParameterType.Int64:
					return new CommandParameterType(typeof(long).Name, OracleDbType.Int64, columnType, 0);
				// Unsigned types use the signed Oracle type of the same width.
				case ParameterType.UInt16:
					return new CommandParameterType(typeof(ushort).Name, OracleDbType.Int16, columnType, 0);
				case ParameterType.UInt32:
					return new CommandParameterType(typeof(uint).Name, OracleDbType.Int32, columnType, 0);
				case ParameterType.UInt64:
					return new CommandParameterType(typeof(ulong).Name, OracleDbType.Int64, columnType, 0);
				case ParameterType.DateTime:
					return new CommandParameterType(typeof(DateTime).Name, OracleDbType.Date, columnType, 0);
				// DateTime2 shares the "DateTime" name, and therefore the same literal rendering,
				// but binds as TimeStamp instead of Date.
				case ParameterType.DateTime2:
					return new CommandParameterType(typeof(DateTime).Name, OracleDbType.TimeStamp, columnType, 0);
				case ParameterType.Double64:
					return new CommandParameterType(typeof(double).Name, OracleDbType.Double, columnType, 0);
				case ParameterType.Single32:
					return new CommandParameterType(typeof(float).Name, OracleDbType.Single, columnType, 0);
				case ParameterType.ByteArray:
					return new CommandParameterType(typeof(byte[]).Name, OracleDbType.Blob, columnType, length);
				case ParameterType.VariableByteArray:
					return new CommandParameterType(typeof(byte[]).Name, OracleDbType.Blob, columnType, length);
				case ParameterType.String:
					return new CommandParameterType(typeof(string).Name, OracleDbType.Varchar2, columnType, length);
				case ParameterType.Text:
					return new CommandParameterType(typeof(string).Name, OracleDbType.Varchar2, columnType, length);
				case ParameterType.Char:
					return new CommandParameterType(typeof(char).Name, OracleDbType.Char, columnType, length);
				// A wide string also gets the name "String", so its values are quoted exactly like
				// VARCHAR2 values.
				case ParameterType.WString:
					return new CommandParameterType(typeof(string).Name, OracleDbType.NVarchar2, columnType, length);
				case ParameterType.Structure:
					// "Struct" and "Pointer" fall into the default branch of GetColumnsAndValues.
					return new CommandParameterType("Struct", OracleDbType.XmlType, columnType, length);
				case ParameterType.Pointer:
					return new CommandParameterType("Pointer", OracleDbType.RefCursor, columnType, 0);
				default:
					return new CommandParameterType("", OracleDbType.Byte, columnType, 0);
			}
		}

		/// <summary>
		/// maxRowCount -1 means no limit, and 0 gives ROWNUM &lt;= 0, which returns no rows.
		/// Without orderBy the limit is added to the WHERE clause. With orderBy the whole query is
		/// wrapped in an outer SELECT, because Oracle assigns ROWNUM before ORDER BY and a limit
		/// inside would keep arbitrary rows rather than the first sorted ones.
		/// </summary>
		public override ICommand CreateCommand_SELECT(
			string nameSpace, string table, string[] columns = null, string condition = null, 
			string orderBy = null, string orderType = null, int maxRowCount = -1)
		{
			string tab = TabStops ? "\t" : "";
			string lb = LineBreaks ? "\n" : "";
			StringBuilder sb = new StringBuilder();
			sb.Append("SELECT ");
			sb.Append(lb);
			#region  Column(s)/Columns
			if (columns != null && columns.Length != 0)
			{
				for (int i = 0; i < columns.Length; i++)
				{
					sb.Append(tab);
					// Every column except the last is followed by a comma.
					if (i + 1 < columns.Length)
					{
						sb.AppendFormat("\"{0}\", ", columns[i]);
					}
					else
					{
						sb.AppendFormat("\"{0}\" ", columns[i]);
					}
					sb.Append(lb);
				}
			}
			//Alle mit Wildcard auswählen
			else
			{
				sb.Append(tab);
				sb.Append("* ");
				sb.Append(lb);
			}
			#endregion
			#region FROM
			sb.Append("FROM ");
			sb.Append(lb);
			sb.Append(tab);
			// With no namespace, only the quoted table name is emitted.
			if (!string.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("\"{0}\".\"{1}\" ", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("\"{0}\" ", table);
			}
			sb.Append(lb);
			#endregion
			#region WHERE
			if (!string.IsNullOrEmpty(condition))
			{
				sb.Append(tab);
				sb.Append(tab);
				// The limit goes into the WHERE clause only when there is no ORDER BY; otherwise
				// it is added by the wrapper below.
				bool limitHere = maxRowCount > -1 && string.IsNullOrEmpty(orderBy);
				// Substring(6) removes the six characters "WHERE " so the remaining predicate can
				// be put in parentheses. For example, "WHERE a=1 OR b=2" with limit 10 becomes
				// WHERE (a=1 OR b=2)  AND ROWNUM <= 10, and the OR cannot escape the limit. When
				// there is no limit, the condition is appended unchanged.
				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					sb.Append(limitHere ? $"WHERE ({condition.Substring(6)}) " : condition);
				}
				else
				{
					sb.AppendFormat(limitHere ? "WHERE ({0}) " : "WHERE {0} ", condition);
				}

				if (limitHere)
				{
					sb.AppendFormat(" AND ROWNUM <= {0} ", maxRowCount);
				}
			}
			else
			{
				// With no condition, no ORDER BY and a limit, ROWNUM becomes the only predicate.
				if (maxRowCount > -1 && string.IsNullOrEmpty(orderBy))
				{
					sb.AppendFormat("WHERE ROWNUM <= {0} ", maxRowCount);
				}
			}
			sb.Append(lb);
			#endregion
			#region ORDER_BY
			if (!string.IsNullOrEmpty(orderBy))
			{
				sb.Append(tab);
				sb.Append(tab);
				sb.Append(tab);
				// orderBy is quoted as an identifier, while orderType (for example ASC or DESC) is
				// appended as raw text.
				sb.AppendFormat(" ORDER BY \"{0}\" {1}", orderBy, orderType);
				if (maxRowCount > -1)
				{
					// The builder is wrapped in place. With limit 5 the result is SELECT * FROM
					// (SELECT ... ORDER BY "t" DESC) WHERE ROWNUM <= 5.
					sb.Insert(0, "SELECT * FROM (");
					sb.AppendFormat(") WHERE ROWNUM <= {0}", maxRowCount);
				}
			}
			#endregion
			return CreateCommand(sb.ToString());
		}

		public override ICommand CreateCommand_SELECT(
			string nameSpace, string table, string[] columns, 
			List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
		{
			// A null or empty list leaves this empty, so the string overload adds no condition and
			// applies only the row limit.
			StringBuilder innerCondition = new StringBuilder();
			if (condition != null && condition.Count > 0)
				CreateCondition("WHERE ", condition, innerCondition);
			return CreateCommand_SELECT(
				nameSpace, 
				table, 
				columns,
				innerCondition.ToString(),
				orderBy,
				orderType,
				maxRowCount);
		}

		/// <summary>
		/// Recursive. The entries of one list are joined with OR, and each entry's nested
		/// SQLConditions follow it after " AND ". A list is put in parentheses when it has several
		/// entries or any nested ones. Trace: x GT 5 with nested y EQ 1 gives WHERE ("x" &gt; 5 AND
		/// "y" = 1). SQLConditions must not be null, because Any and Count are called on it.
		/// </summary>
		private void CreateCondition(string begin, List<SQLConditionParameter> conditions, System.Text.StringBuilder sb)
		{
			bool firstCondition = true;
			bool OutbreakCondition = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());
			sb.Append(begin);
			if (OutbreakCondition)
				sb.Append("(");
			foreach (SQLConditionParameter condition in conditions)
			{
				if (!firstCondition)
					sb.Append(" OR ");
				else
					firstCondition = false;
				sb.Append($"\"{condition.Name}\"");
				// An operator not listed here adds no text between the name and the value.
				switch (condition.Operator)
				{
					case SQLConditionParameter.ConditionOperator.GT: sb.Append(" > "); break;
					case SQLConditionParameter.ConditionOperator.LT: sb.Append(" < "); break;
					case SQLConditionParameter.ConditionOperator.EQ: sb.Append(" = "); break;
					case SQLConditionParameter.ConditionOperator.GE: sb.Append(" >= "); break;
					case SQLConditionParameter.ConditionOperator.LE: sb.Append(" <= "); break;
					case SQLConditionParameter.ConditionOperator.Like: sb.Append(" Like "); break;
				}
				switch (condition.TypeID)
				{
					// IDs 0 to 3 are appended as the value's own text, without quotes.
					case 0:
					case 1:
					case 2:
					case 3:
						sb.Append(condition.Value);
						break;
					// IDs 4 to 7 have any comma replaced by a dot, so a value written as "3,5"
					// under a decimal-comma culture becomes 3.5.
					case 4:
					case 5:
					case 6:
					case 7:
						sb.Append(condition.Value.ToString().Replace(",", "."));
						break;
					// The text is wrapped in single quotes, and embedded quotes are doubled:
					// O'Brien becomes 'O''Brien'.
					case 8:
					case 9:
					case 10:
					case 12:
					case 15:
					case 16:
					case 17:
						sb.Append($"'{Convert.ToString(condition.Value).Replace("'", "''")}'");
						break;
					// IDs 11, 13, 14, 18 and above add no value text.
					case 18:
						break;
					case 19:
						break;
					case 20:
						break;
					case 21:
						break;
					default:
						break;
				}
				if (condition.SQLConditions.Count > 0)
					CreateCondition(" AND ", condition.SQLConditions, sb);
			}
			if (OutbreakCondition)
				sb.Append(")");
		}

		/// <summary>
		/// values are inserted as given, so each entry must already be a SQL literal such as
		/// 'text', NULL or 42. GetColumnsAndValues produces literals in that form.
		/// </summary>
		public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
		{
			string tab = TabStops ? "\t" : "";
			string lb = LineBreaks ? "\n" : "";
			StringBuilder sb = new StringBuilder();
			sb.Append("INSERT INTO ");
			if (!string.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("\"{0}\".\"{1}\" (", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("\"{0}\" (", table);
			}
			sb.Append(lb);
			#region Spalten (zu befüllende)
			if (columns != null && columns.Length != 0)
			{
				for (int i = 0; i < columns.Length; i++)
				{
					sb.Append(tab);
					if (i + 1 < columns.Length)
					{
						sb.AppendFormat("\"{0}\", ", columns[i]);
					}
					else
					{
						// The last column closes the parenthesis that was opened after the table
						// name.
						sb.AppendFormat("\"{0}\") ", columns[i]);
					}
					sb.Append(lb);
				}
			}
			#endregion
			#region Values (zu befüllende)
			if (values != null && values.Length != 0)
			{
				sb.Append("VALUES (");
				sb.Append(lb);
				for (int i = 0; i < values.Length; i++)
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
			#endregion
			return CreateCommand(sb.ToString());
		}

		/// <summary>
		/// GetColumnsAndValues enumerates columns, so the array must not be null.
		/// </summary>
		public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
		{
			GetColumnsAndValues(columns, out string[] ncolumns, out string[] nvalues);
			return CreateCommand_INSERT(nameSpace, table, ncolumns, nvalues);
		}

		/// <summary>
		/// values is matched to columns by index and needs at least as many entries as columns.
		/// Unlike SELECT, a WHERE condition here gets no row limit.
		/// </summary>
		public override ICommand CreateCommand_UPDATE(
			string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
		{
			string tab = TabStops ? "\t" : "";
			string lb = LineBreaks ? "\n" : "";
			StringBuilder sb = new StringBuilder();
			sb.Append("UPDATE ");
			if (!string.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("\"{0}\".\"{1}\"", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("\"{0}\"", table);
			}
			sb.Append(lb);
			#region SETs
			if (columns != null && columns.Length != 0)
			{
				sb.Append(tab);
				sb.Append("SET ");
				sb.Append(lb);
				for (int i = 0; i < columns.Length; i++)
				{
					sb.Append(tab);
					if (i + 1 < columns.Length)
					{
						sb.AppendFormat("\"{0}\"={1}, ", columns[i], values?[i]);
					}
					else
					{
						sb.AppendFormat("\"{0}\"={1} ", columns[i], values?[i]);
					}
					sb.Append(lb);
				}
			}
			#endregion
			#region WHERE
			if (!string.IsNullOrEmpty(condition))
			{
				sb.Append(lb);
				sb.Append(tab);
				// A condition that already starts with "WHERE " (any case) is used as is;
				// otherwise the keyword is added.
				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					sb.Append(condition);
				}
				else
				{
					sb.AppendFormat("WHERE {0}", condition);
				}
			}
			#endregion
			return CreateCommand(sb.ToString());
		}

		public override ICommand CreateCommand_UPDATE(
			string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
		{
			// Literal rendering is the same as for INSERT, so strings and timestamps come out
			// already quoted.
			GetColumnsAndValues(columns, out string[] ncolumns, out string[] nvalues);
			return CreateCommand_UPDATE(nameSpace, table, ncolumns, nvalues, condition);
		}

		public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
		{
			string tab = TabStops ? "\t" : "";
			string lb = LineBreaks ? "\n" : "";
			StringBuilder sb = new StringBuilder();
			if (!string.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("DELETE FROM \"{0}\".\"{1}\"", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("DELETE FROM \"{0}\"", table);
			}
			#region WHERE
			if (!string.IsNullOrEmpty(condition))
			{
				sb.Append(lb);
				sb.Append(tab);
				if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
				{
					sb.Append(condition);
				}
				else
				{
					// The leading space separates the keyword from the table name when line breaks
					// and tabs are off.
					sb.AppendFormat(" WHERE {0}", condition);
				}
			}
			#endregion
			return CreateCommand(sb.ToString());
		}

		public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
		{
			StringBuilder sb = new StringBuilder();
			if (!string.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("DROP TABLE \"{0}\".\"{1}\"", nameSpace, table);
			}
			else
			{
				sb.AppendFormat("DROP TABLE \"{0}\"", table);
			}
			return CreateCommand(sb.ToString());
		}

		/// <summary>
		/// Format slots are placed in the order name, line break, tab, then additionalConfig, which
		/// is appended as raw text.
		/// </summary>
		public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig = null)
		{
			string tab = TabStops ? "\t" : "";
			string lb = LineBreaks ? "\n" : "";
			StringBuilder sb = new StringBuilder();
			if (!string.IsNullOrEmpty(additionalConfig))
			{
				sb.AppendFormat("CREATE DATABASE \"{0}\" {2}{3}{1}", database, additionalConfig, lb, tab);
			}
			else
			{
				sb.AppendFormat("CREATE DATABASE \"{0}\"", database);
			}
			return CreateCommand(sb.ToString());
		}

		public override ICommand CreateCommand_DROP_DB(string database)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("DROP DATABASE \"{0}\"", database);
			return CreateCommand(sb.ToString());
		}

		/// <summary>
		/// Each parameter becomes one column. A type with DataLength 0, or one named BLOB, is
		/// printed bare; any other type gets its length, for example VARCHAR2(80). Non-empty Data
		/// is appended as raw column clause text, and it must then be a string because of the cast.
		/// </summary>
		public override ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
		{
			string tab = TabStops ? "\t" : "";
			string lb = LineBreaks ? "\n" : "";
			StringBuilder sb = new StringBuilder();
			sb.Append("CREATE TABLE ");
			if (string.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("\"{0}\" ", table);
			}
			else
			{
				sb.AppendFormat("\"{0}\".\"{1}\" ", nameSpace, table);
			}
			sb.Append(lb);
			sb.Append("(");

			for (int i = 0; i < parameters.Length; i++)
			{
				ICommandParameter parameter = parameters[i];
				if (i > 0)
				{
					sb.Append(", ");
				}
				sb.Append(lb);
				sb.Append(tab);
				// ToUpper makes the IDENTITY check case-insensitive. A single statement cannot
				// create the sequence and trigger an identity column needs, so a placeholder of
				// type Unknown is returned instead; the multiCmds overload builds those
				// statements.
				if (!string.IsNullOrEmpty(parameter.Data?.ToString()) && ((string)parameter.Data).ToUpper().IndexOf("IDENTITY") > -1)
				{
					return CreateCommand("[AUTOGENERATED SQL STATEMENT NOT SUPPORTED]", SQLCommandType.Unknown);
				}
				sb.AppendFormat(" \"{0}\" ", parameter.Name);
				if (parameter.Type.DataLength == 0 || parameter.Type.ColumnTypeName == "BLOB")
				{
					sb.Append(parameter.Type.ColumnTypeName);
				}
				else
				{
					sb.AppendFormat("{0}({1})", parameter.Type.ColumnTypeName, parameter.Type.DataLength);
				}
				if (!string.IsNullOrEmpty(parameter.Data?.ToString()))
				{
					sb.Append(" " + parameter.Data.ToString());
				}
			}
			sb.Append(lb);
			// AppendLine adds Environment.NewLine after the closing parenthesis.
			sb.AppendLine(")");
			return CreateCommand(sb.ToString());
		}

		/// <summary>
		/// Returns one command, or three when a Data clause contains IDENTITY: CREATE TABLE, CREATE
		/// SEQUENCE, CREATE TRIGGER. They must run in that order, because the trigger uses both the
		/// table and the sequence. Only the last identity column found is used by the trigger.
		/// </summary>
		public override ICommand[] CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters, bool multiCmds)
		{
			string tab = TabStops ? "\t" : "";
			string lb = LineBreaks ? "\n" : "";
			List<ICommand> temp = new List<ICommand>();
			bool foundIdentity = false;
			string identityCol = string.Empty;
			StringBuilder sb = new StringBuilder();
			sb.Append("CREATE TABLE ");
			if (string.IsNullOrEmpty(nameSpace))
			{
				sb.AppendFormat("\"{0}\" ", table);
			}
			else
			{
				sb.AppendFormat("\"{0}\".\"{1}\" ", nameSpace, table);
			}
			sb.Append(lb);
			sb.Append("(");

			for (int i = 0; i < parameters.Length; i++)
			{
				ICommandParameter parameter = parameters[i];
				if (i > 0)
				{
					sb.Append(", ");
				}
				sb.Append(lb);
				sb.Append(tab);
				if (!string.IsNullOrEmpty(parameter.Data?.ToString()) && ((string)parameter.Data).ToUpper().IndexOf("IDENTITY") > -1)
				{
					// The identity column gets its bare type name plus NOT NULL ENABLE; its length
					// and Data text are not printed.
					sb.AppendFormat("\"{0}\" {1} NOT NULL ENABLE", parameter.Name, parameter.Type.ColumnTypeName);
					foundIdentity = true;
					identityCol = parameter.Name;
				}
				else
				{
					sb.AppendFormat(" \"{0}\" ", parameter.Name);
					if (parameter.Type.DataLength == 0 || parameter.Type.ColumnTypeName == "BLOB")
					{
						sb.Append(parameter.Type.ColumnTypeName);
					}
					else
					{
						sb.AppendFormat("{0}({1})", parameter.Type.ColumnTypeName, parameter.Type.DataLength);
					}
					if (!string.IsNullOrEmpty(parameter.Data?.ToString()))
					{
						sb.Append(" " + parameter.Data.ToString());
					}
				}
			}
			sb.Append(lb);
			sb.AppendLine(")");
			temp.Add(CreateCommand(sb.ToString()));
			#region AUTO_INCREMENT
			if (foundIdentity)
			{
				// The sequence name is the upper-case table name with quotes removed and dots
				// turned into underscores: table Log.Data gives LOG_DATA_SEQ. The sequence is not
				// qualified with nameSpace.
				temp.Add(CreateCommand(
					$"CREATE SEQUENCE " + table.ToUpper().Replace("\"", "").Replace(".", "_") + "_SEQ " +
					"MINVALUE 1 MAXVALUE 9999999999999999999999999999 " +
					"INCREMENT BY 1 " +
					"START WITH 1 " +
					"CACHE 20 " +
					"NOORDER " +
					"NOCYCLE"));
				// Unlike the sequence and trigger names, the target table keeps its schema and
				// original case inside quotes.
				string onTable = string.IsNullOrEmpty(nameSpace) ? $"\"{table}\"" : $"\"{nameSpace}\".\"{table}\"";
				// The table statement has already been captured with ToString, so the builder can
				// be reused for the trigger.
				sb.Clear();
				// For table Log.Data with identity column Id, the trigger is named LOG_DATA_ID_TRG
				// and, before each inserted row, selects LOG_DATA_SEQ.NEXTVAL into :NEW."Id".
				sb.AppendLine($"CREATE TRIGGER {table.ToUpper().Replace("\"", "").Replace(".", "_")}_{identityCol.ToUpper()}_TRG BEFORE INSERT ON {onTable}");
				sb.AppendLine($"{tab}FOR EACH ROW ");
				sb.AppendLine($"{tab}BEGIN");
				sb.Append($"{tab}{tab}");
				sb.AppendLine($"SELECT {table.ToUpper().Replace("\"", "").Replace(".", "_")}_SEQ.NEXTVAL INTO :NEW.\"{identityCol}\" FROM DUAL;");
				sb.AppendLine($"{tab}END;");

				temp.Add(CreateCommand(sb.ToString()));
			}
			#endregion
			return temp.ToArray();
		}

		/// <summary>
		/// Produces an Oracle TIMESTAMP literal with a 24-hour clock and whole seconds; fractional
		/// seconds are dropped.
		/// </summary>
		public override string GetDateTimeString(DateTime dt)
		{
			string si = dt.ToString("yyyy-MM-dd HH:mm:ss");
			si = string.Format("TIMESTAMP '{0}'", si);
			return si;
		}

		/// <summary>
		/// The two double quotes match the identifier quoting used throughout this class, and '{0}'
		/// matches the single-quoted literal form that values receive.
		/// </summary>
		public  override SQLCmdSyntaxItems GetSyntaxItems()
		{
			return new SQLCmdSyntaxItems(
				"\"",
				"\"",
				"",
				"'{0}'");
		}

		/// <summary>
		/// Produces parallel arrays of column names and literal texts, selected by the DataType
		/// name set in CreateCmdParameterType.
		/// </summary>
		protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
		{
			List<string> _columns = new List<string>();
			List<string> _values = new List<string>();
			foreach (var p in parameter)
			{
				_columns.Add(p.Name);
				// Default for DateTime parameters: the local time when the command is built, not
				// the database time. It is used for null data, for the strings CURRENT_TIMESTAMP
				// and CURRENT_DATE, and for non-string data that is not a DateTime.
				string d = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				switch (p.Type.DataType)
				{
					case "Char":
					case "String":
						// Null data gives '', the empty literal, which Oracle treats as NULL.
						_values.Add("'" + (p.Data as string)?.Replace("'", "''") + "'");
						break;
					case "DateTime":
						if (p.Data is string)
						{
							string ds = p.Data as string;
							if (ds != "CURRENT_TIMESTAMP" && ds != "CURRENT_DATE")
							{
								// Parsable text is normalised to yyyy-MM-dd HH:mm:ss. Text that
								// does not parse is placed inside the TIMESTAMP literal as is,
								// with its quotes doubled.
								if (DateTime.TryParse(ds, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
								{
									d = parsedDate.ToString("yyyy-MM-dd HH:mm:ss");
								}
								else
								{
									d = ds.Replace("'", "''");
								}
							}
						}
						else
						{
							if ((p.Data as DateTime?).HasValue)
							{
								d = (p.Data as DateTime?).Value.ToString("yyyy-MM-dd HH:mm:ss");
							}
						}
						_values.Add(string.Format("TIMESTAMP '{0}'", d));
						break;
					case "Byte[]":
						if (p.Data == null)
						{
							_values.Add("NULL");
						}
						else if (p.Data.GetType() == typeof(string))
						{
							_values.Add(string.Format("'{0}'", ((string)p.Data).Replace("'", "''")));
						}
						else if (p.Data is byte[] inArray)
						{
							// Bytes are written as hex without separators: { 0x0A, 0xFF } becomes
							// '0AFF'.
							_values.Add("'" + BitConverter.ToString(inArray).Replace("-", "") + "'");
						}
						break;
					default:
						if (!string.IsNullOrEmpty(p.Data?.ToString()))
						{
							// Invariant culture keeps the dot as the decimal separator, and bool
							// becomes 1 or 0, which matches the NUMBER(3,0) and CHAR(1) columns.
							// Null or empty text becomes 0.
							_values.Add(p.Data is bool bv ? (bv ? "1" : "0") : Convert.ToString(p.Data, CultureInfo.InvariantCulture));
						}
						else
						{
							_values.Add("0");
						}
						break;
				}
			}
			columns = _columns.ToArray();
			values = _values.ToArray();
		}
	}
}
