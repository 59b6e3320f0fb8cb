using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Command Builder Basisklasse für die SQL Command Builder
    /// </summary>
    public class SQLCommandBuilder : ISQLCommandBuilder
    {
        /// <summary>
        /// This implements the command builder interface, an identification code for the builder type.
        /// </summary>
        public CommandType BuilderType
        {
            get
            {
                return CommandType.SQL;
            }
        }

        /// <summary>
        /// Legt fest, ob in der SQL-Anweisung Zeilenumbrüche eingefügt werden. Dies erhöht die Lesbarkeit, vergrößert die Abfragestring aber auch. 
        /// </summary>
        public bool LineBreaks { get; set; }
        /// <summary>
        /// Legt fest, ob in der SQL-Anweisung Tabulatoren eingefügt werden. Dies erhöht die Lesbarkeit, vergrößert die Abfragestring aber auch. 
        /// </summary>
        public bool TabStops { get; set; }

        #region ICommandBuilder Members

        /// <summary>
        /// This implements the command builder interface, creates an empty command object of the builders command class.
        /// </summary>
        /// <returns>An ICommand derivate.</returns>
        public virtual ICommand CreateCommand(string cmd)
        {
            return new SQLCommand(cmd, this.GetCommandType(cmd));
        }

        /// <summary>
        /// This implements the command builder interface, creates an empty command object of the builders command class.
        /// </summary>
        /// <returns>An ICommand derivate.</returns>
        public virtual ICommand CreateCommand(string cmd, SQLCommandType type)
        {
            return new SQLCommand(cmd, type);
        }

        /// <summary>
        /// This implements the command builder interface, wraps a prepared command object (IDbCommand or string).
        /// </summary>
        public virtual ICommand CreateCommand(object cmd)
        {
            return new SQLCommand(cmd, SQLCommandType.Unknown);
        }
        #endregion

        #region ISQLCommandBuilder Members and more Functions

        /// <summary>
        /// This implements the command builder interface, creates an empty command parameter with a given name and data but without a defined type.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual ICommandParameter CreateCmdParameter(string key, string name, ICommandParameterType type, System.Object data)
        {
            return new CommandParameter(key, name, type, data);
        }

        /// <summary>
        /// This implements the command builder interface, creates an empty command parameter type of the builders type.
        /// </summary>
        /// <param name="type">Parameter type in thact the mastertool recognizes</param>
        /// <returns>An ICommandParameterType derivate.</returns>
        public virtual ICommandParameterType CreateCmdParameterType(ParameterType type)
        {
            return this.CreateCmdParameterType(type, 0);
        }

        /// <summary>
        /// This implements the command builder interface, creates an empty command parameter type of the builders type.
        /// </summary>
        /// <param name="type">Parameter type in thact the mastertool recognizes</param>
        /// <returns>An ICommandParameterType derivate.</returns>
        public virtual ICommandParameterType CreateCmdParameterType(ParameterType type, int length)
        {
            string cDataType;
            switch (type)
            {
                case ParameterType.Boolean:
                    cDataType = "";
                    break;
                case ParameterType.Byte:
                    cDataType = "";
                    break;
                case ParameterType.SByte:
                    cDataType = "";
                    break;
                case ParameterType.Int16:
                    cDataType = "";
                    break;
                case ParameterType.Int32:
                    cDataType = "";
                    break;
                case ParameterType.Int64:
                    cDataType = "";
                    break;
                case ParameterType.UInt16:
                    cDataType = "";
                    break;
                case ParameterType.UInt32:
                    cDataType = "";
                    break;
                case ParameterType.UInt64:
                    cDataType = "";
                    break;
                case ParameterType.DateTime:
                    cDataType = "";
                    break;
                case ParameterType.DateTime2:
                    cDataType = "";
                    break;
                case ParameterType.Double64:
                    cDataType = "";
                    break;
                case ParameterType.Single32:
                    cDataType = "";
                    break;
                case ParameterType.ByteArray:
                    cDataType = "";
                    break;
                case ParameterType.VariableByteArray:
                    cDataType = "";
                    break;
                case ParameterType.String:
                    cDataType = "";
                    break;
                case ParameterType.Text:
                    cDataType = "";
                    break;
                case ParameterType.Char:
                    cDataType = "";
                    break;
                case ParameterType.WString:
                    cDataType = "";
                    break;
                case ParameterType.Structure:
                    cDataType = "";
                    break;
                case ParameterType.Pointer:
                    cDataType = "";
                    break;
                default:
                    cDataType = "";
                    break;
            }
            return this.CreateCmdParameterType(type, cDataType, length);
        }
        
        /// <summary>
        /// This implements the command builder interface, creates an empty command parameter type of the builders type.
        /// </summary>
        /// <param name="type">Parameter type in thact the mastertool recognizes</param>
        /// <returns>An ICommandParameterType derivate.</returns>
        public virtual ICommandParameterType CreateCmdParameterType(ParameterType type, string columnType, int length)
        {
            switch (type)
            {
                case ParameterType.Boolean:
                    return new CommandParameterType(typeof(Boolean).Name, SqlDbType.Bit, columnType, 0);
                case ParameterType.Byte:
                    return new CommandParameterType(typeof(Byte).Name, SqlDbType.TinyInt, columnType, 0);
                case ParameterType.SByte:
                    return new CommandParameterType(typeof(SByte).Name, SqlDbType.TinyInt, columnType, 0);
                case ParameterType.Int16:
                    return new CommandParameterType(typeof(Int16).Name, SqlDbType.SmallInt, columnType, 0);
                case ParameterType.Int32:
                    return new CommandParameterType(typeof(Int32).Name, SqlDbType.Int, columnType, 0);
                case ParameterType.Int64:
                    return new CommandParameterType(typeof(Int64).Name, SqlDbType.BigInt, columnType, 0);
                case ParameterType.UInt16:
                    return new CommandParameterType(typeof(UInt16).Name, SqlDbType.SmallInt, columnType, 0);
                case ParameterType.UInt32:
                    return new CommandParameterType(typeof(UInt32).Name, SqlDbType.Int, columnType, 0);
                case ParameterType.UInt64:
                    return new CommandParameterType(typeof(UInt64).Name, SqlDbType.BigInt, columnType, 0);
                case ParameterType.DateTime:
                    return new CommandParameterType(typeof(DateTime).Name, SqlDbType.DateTime, columnType, 0);
                case ParameterType.DateTime2:
                    return new CommandParameterType(typeof(DateTime).Name, SqlDbType.DateTime2, columnType, 0);
                case ParameterType.Double64:
                    return new CommandParameterType(typeof(Double).Name, SqlDbType.Float, columnType, 0);
                case ParameterType.Single32:
                    return new CommandParameterType(typeof(Single).Name, SqlDbType.Real, columnType, 0);
                case ParameterType.ByteArray:
                    return new CommandParameterType(typeof(Byte[]).Name, SqlDbType.Binary, columnType, length);
                case ParameterType.VariableByteArray:
                    return new CommandParameterType(typeof(Byte[]).Name, SqlDbType.VarBinary, columnType, length);
                case ParameterType.String:
                    return new CommandParameterType(typeof(string).Name, SqlDbType.VarChar, columnType, length);
                case ParameterType.Text:
                    return new CommandParameterType(typeof(string).Name, SqlDbType.Text, columnType, length);
                case ParameterType.Char:
                    return new CommandParameterType(typeof(Char).Name, SqlDbType.Char, columnType, length);
                case ParameterType.WString:
                    return new CommandParameterType(typeof(string).Name, SqlDbType.NVarChar, columnType, length);
                case ParameterType.Structure:
                    return new CommandParameterType("Struct", SqlDbType.Structured, columnType, length);
                case ParameterType.Pointer:
                    return new CommandParameterType("Pointer", SqlDbType.Variant, columnType, 0);
                default:
                    return new CommandParameterType("", SqlDbType.Variant, columnType, 0);
            }
        }

        /// <summary>
        /// This creates a SELECT command for the SQL data source. If columns is set to null the "*" wildcard is used to access all columns.
        /// </summary>
        /// <param name="table">Name of the table in which to select.</param>
        /// <param name="columns">Names of the columns to be selected.</param>
        /// <returns>A command that acts as a SELECT query.</returns>
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table)
        {
            return this.CreateCommand_SELECT(nameSpace, table, (string[])null, (string)null, null, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, (string)null, null, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, null, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy, string orderType)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, orderType, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy, string orderType, int maxRowCount)
        {
            string tStop = TabStops ? "\t" : "";
            string lBreak = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");

            if (maxRowCount > -1)
            {
                sb.AppendFormat("TOP({0}) ", maxRowCount.ToString());
            }

            sb.Append(lBreak);

            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tStop);
                    if (i + 1 < columns.Length)
                    {
                        sb.AppendFormat("{0}, ", columns[i]);
                    }
                    else
                    {
                        sb.AppendFormat("{0} ", columns[i]);
                    }
                    sb.Append(lBreak);
                }
            }
            else
            {
                sb.Append(tStop);
                sb.Append("* ");
                sb.Append(lBreak);
            }

            sb.Append("FROM ");
            sb.Append(lBreak);
            sb.Append(tStop);

            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("{0}.{1} ", nameSpace, table);
            }
            else
            {
                sb.AppendFormat("{0} ", table);
            }
            sb.Append(lBreak);

            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(tStop);
                sb.Append(tStop);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append(condition);
                }
                else
                {
                    sb.AppendFormat("WHERE {0} ", condition);
                }
            }
            sb.Append(lBreak);

            if (!string.IsNullOrEmpty(orderBy))
            {
                sb.Append(tStop);
                sb.Append(tStop);
                sb.Append(tStop);
                sb.AppendFormat(" ORDER BY {0} {1}", orderBy, orderType);
            }
            return new SQLCommand(sb.ToString(), SQLCommandType.SELECT);
        }

        /// <summary>
        /// This creates a SELECT command for the SQL data source. If columns is set to null the "*" wildcard is used to access all columns.
        /// </summary>
        /// <param name="table">Name of the table in which to select.</param>
        /// <param name="columns">Names of the columns to be selected.</param>
        /// <returns>A command that acts as a SELECT query.</returns>
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, null, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, orderType, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
        {
            StringBuilder sbCondition = new StringBuilder();
            if (condition != null && condition.Count > 0)
            {
                CreateCondition("WHERE ", condition, sbCondition);
            }
            return this.CreateCommand_SELECT(nameSpace, table, columns, sbCondition.ToString(), orderBy, orderType, maxRowCount);
        }
        
        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
        {
            bool isFirst = true;
            bool addParenthesis = (conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any()));

            sb.Append(begin);
            if (addParenthesis)
            {
                sb.Append("(");
            }
            foreach (SQLConditionParameter con in conditions)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.Append(" OR ");
                }
                sb.Append($"{con.Name}");
                switch (con.Operator)
                {
                    case (SQLConditionParameter.ConditionOperator.GT):
                        sb.Append(" > ");
                        break;
                    case (SQLConditionParameter.ConditionOperator.LT):
                        sb.Append(" < ");
                        break;
                    case (SQLConditionParameter.ConditionOperator.EQ):
                        sb.Append(" = ");
                        break;
                    case (SQLConditionParameter.ConditionOperator.GE):
                        sb.Append(" >= ");
                        break;
                    case (SQLConditionParameter.ConditionOperator.LE):
                        sb.Append(" <= ");
                        break;
                    case (SQLConditionParameter.ConditionOperator.Like):
                        sb.Append(" Like ");
                        break;
                    default:
                        break;
                }
                switch (con.TypeID)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 3:
                        if (con.Value is string)
                        {
                            sb.Append($"'{EscapeLiteral((string)con.Value)}'");
                        }
                        else
                        {
                            sb.Append(con.Value);
                        }
                        break;
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        string number = con.Value.ToString().Replace(",", ".");
                        if (con.Value is string)
                        {
                            sb.Append($"'{EscapeLiteral(number)}'");
                        }
                        else
                        {
                            sb.Append(number);
                        }
                        break;
                    case 8:
                    case 9:
                    case 10:
                    case 12:
                    case 15:
                    case 16:
                    case 17:
                        sb.Append($"'{EscapeLiteral(con.Value?.ToString())}'");
                        break;
                    case 18:
                    case 19:
                    case 20:
                    case 21:
                        break;
                    default:
                        break;
                }
                if (con.SQLConditions.Count > 0)
                {
                    CreateCondition(" AND ", con.SQLConditions, sb);
                }
            }
            if (addParenthesis)
            {
                sb.Append(")");
            }
        }

        /// <summary>
        /// This creates a SELECT command for the SQL data source. If parameters is set to null the "*" wildcard is used to access all columns.
        /// </summary>
        /// <param name="table">Name of the table in which to select.</param>
        /// <param name="parameter">Parameters that function as columns.</param>
        /// <returns>A command that acts as a SELECT query.</returns>
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, string condition)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, null, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, string condition, string orderBy)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, string condition, string orderBy, string orderType)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, orderType, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, string condition, string orderBy, string orderType, int maxRowCount)
        {
            string[] cols = null;
            if (columns != null)
            {
                List<string> tmp = new List<string>();
                foreach (ICommandParameter par in columns)
                {
                    tmp.Add(par.Name);
                }
                cols = tmp.ToArray();
            }
            return this.CreateCommand_SELECT(nameSpace, table, cols, condition, orderBy, orderType, maxRowCount);
        }
        
        /// <summary>
        /// This creates a SELECT command for the SQL data source. If columns is set to null the "*" wildcard is used to access all columns.
        /// </summary>
        /// <param name="table">Name of the table in which to select.</param>
        /// <param name="columns">Names of the columns to be selected.</param>
        /// <returns>A command that acts as a SELECT query.</returns>
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, List<SQLConditionParameter> condition)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, null, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, List<SQLConditionParameter> condition, string orderBy)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, null, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType)
        {
            return this.CreateCommand_SELECT(nameSpace, table, columns, condition, orderBy, orderType, -1);
        }
        public virtual ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
        {
            string[] cols = null;
            if (columns != null)
            {
                List<string> tmp = new List<string>();
                foreach (ICommandParameter par in columns)
                {
                    tmp.Add(par.Name);
                }
                cols = tmp.ToArray();
            }
            return this.CreateCommand_SELECT(nameSpace, table, cols, condition, orderBy, orderType, maxRowCount);
        }

        /// <summary>
        /// This creates a INSERT command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table in which to insert the values.</param>
        /// <param name="columns">Columns in which the values shall be inserted.</param>
        /// <param name="values">The values to insert into the columns in the same order as the columns.</param>
        /// <returns>A command that acts as an INSERT query.</returns>
        public virtual ICommand CreateCommand_INSERT(string nameSpace, string table)
        {
            return this.CreateCommand_INSERT(nameSpace, table, (string[])null, null);
        }
        public virtual ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns)
        {
            return this.CreateCommand_INSERT(nameSpace, table, columns, null);
        }
        public virtual ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns, string[] values)
        {
            string tStop = TabStops ? "\t" : "";
            string lBreak = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();

            sb.Append("INSERT INTO ");

            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("{0}.{1} (", nameSpace, table);
            }
            else
            {
                sb.AppendFormat("{0} (", table);
            }

            sb.Append(lBreak);

            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tStop);
                    if (i + 1 < columns.Length)
                    {
                        sb.AppendFormat("{0}, ", columns[i]);
                    }
                    else
                    {
                        sb.AppendFormat("{0}) ", columns[i]);
                    }
                    sb.Append(lBreak);
                }
            }

            if (values != null && values.Length > 0)
            {
                sb.Append("VALUES (");
                sb.Append(lBreak);
                for (int i = 0; i < values.Length; i++)
                {
                    sb.Append(tStop);
                    if (i + 1 < values.Length)
                    {
                        sb.AppendFormat("{0}, ", values[i]);
                    }
                    else
                    {
                        sb.AppendFormat("{0}) ", values[i]);
                    }
                    sb.Append(lBreak);
                }
            }
            return new SQLCommand(sb.ToString(), SQLCommandType.INSERT);
        }

        /// <summary>
        /// This creates a INSERT command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table in which to insert the values.</param>
        /// <param name="columns">Parameters that function as columns and values.</param>
        /// <returns>A command that acts as an INSERT query.</returns>
        public virtual ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns)
        {
            string[] cols;
            string[] vals;
            GetColumnsAndValues(columns, out cols, out vals);
            return this.CreateCommand_INSERT(nameSpace, table, cols, vals);
        }

        /// <summary>
        /// This creates a UPDATE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table in which to update the values.</param>
        /// <returns>A command that acts as an UPDATE query.</returns>
        public virtual ICommand CreateCommand_UPDATE(string nameSpace, string table)
        {
            return this.CreateCommand_UPDATE(nameSpace, table, (string[])null, null, null);
        }
        public virtual ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns)
        {
            return this.CreateCommand_UPDATE(nameSpace, table, columns, null, null);
        }
        public virtual ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns, string[] values)
        {
            return this.CreateCommand_UPDATE(nameSpace, table, columns, values, null);
        }

        /// <summary>
        /// This creates a UPDATE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table in which to update the values.</param>
        /// <param name="columns">Columns in which to update the values.</param>
        /// <param name="values">The new values for the columns.</param>
        /// <param name="condition">Condition to specify the rows in which the colums to be updates.</param>
        /// <returns>A command that acts as an UPDATE query.</returns>
        public virtual ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns, string[] values, string condition)
        {
            string tStop = TabStops ? "\t" : "";
            string lBreak = LineBreaks ? "\n" : "";


            StringBuilder sb = new StringBuilder();

            sb.Append("UPDATE ");

            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("{0}.{1}", nameSpace, table);
            }
            else
            {
                sb.Append(table);
            }

            sb.Append(lBreak);
            if (columns != null && columns.Length > 0)
            {
                sb.Append(tStop);
                if (tStop == "")
                {
                    sb.Append(" ");
                }
                sb.Append("SET ");
                sb.Append(lBreak);
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tStop);
                    if (i + 1 < columns.Length)
                    {
                        sb.AppendFormat("{0}={1}, ", columns[i], values?[i]);
                    }
                    else
                    {
                        sb.AppendFormat("{0}={1} ", columns[i], values?[i]);
                    }
                    sb.Append(lBreak);
                }
            }
            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(lBreak);
                sb.Append(tStop);

                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append(condition);
                }
                else
                {
                    sb.AppendFormat("WHERE {0}", condition);
                }
            }
            return new SQLCommand(sb.ToString(), SQLCommandType.UPDATE);
        }

        /// <summary>
        /// This creates a UPDATE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table in which to update the values.</param>
        /// <param name="parameter">Parameters that function as columns an values.</param>
        /// <returns>A command that acts as an UPDATE query.</returns>
        public virtual ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns)
        {
            return this.CreateCommand_UPDATE(nameSpace, table, columns, null);
        }

        /// <summary>
        /// This creates a UPDATE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table in which to update the values.</param>
        /// <param name="parameter">Parameters that function as columns an values.</param>
        /// <param name="condition">Condition to specify the rows in which the colums to be updates.</param>
        /// <returns>A command that acts as an UPDATE query.</returns>
        public virtual ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns, string condition)
        {
            string[] cols;
            string[] vals;
            GetColumnsAndValues(columns, out cols, out vals);
            return this.CreateCommand_UPDATE(nameSpace, table, cols, vals, condition);
        }

        /// <summary>
        /// This creates a DELETE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table in which to delete the values.</param>
        /// <returns>A command that acts as a DELETE query.</returns>
        public virtual ICommand CreateCommand_DELETE(string nameSpace, string table)
        {
            return this.CreateCommand_DELETE(nameSpace, table, null);
        }

        /// <summary>
        /// This creates a DELETE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table in which to delete the values.</param>
        /// <param name="condition">Condition to specify the rows in which to delete.</param>
        /// <returns>A command that acts as a DELETE query.</returns>
        public virtual ICommand CreateCommand_DELETE(string nameSpace, string table, string condition)
        {
            string tStop = TabStops ? "\t" : "";
            string lBreak = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("DELETE FROM {0}.{1}", nameSpace, table);
            }
            else
            {
                sb.AppendFormat("DELETE FROM {0}", table);
            }

            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(lBreak);
                sb.Append(tStop);

                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append(condition);
                }
                else
                {
                    sb.AppendFormat(" WHERE {0}", condition);
                }
            }

            return new SQLCommand(sb.ToString(), SQLCommandType.DELETE);
        }

        /// <summary>
        /// This creates a DROP TABLE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table to drop.</param>
        /// <returns>A command that acts as a DROP query.</returns>
        public virtual ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(nameSpace))
            {
                sb.AppendFormat("DROP TABLE {0}.{1}", nameSpace, table);
            }
            else
            {
                sb.AppendFormat("DROP TABLE {0}", table);
            }

            return new SQLCommand(sb.ToString(), SQLCommandType.DROP);
        }

        /// <summary>
        /// This creates a CREATE DATABASE command for the SQL data source.
        /// </summary>
        /// <param name="database">Name of the database</param>
        /// <returns>A command that acts as a CREATE query.</returns>
        public virtual ICommand CreateCommand_CREATE_DB(string database)
        {
            return this.CreateCommand_CREATE_DB(database, null);
        }

        /// <summary>
        /// This creates a CREATE DATABASE command for the SQL data source.
        /// </summary>
        /// <param name="database">Name of the database</param>
        /// <param name="additionalConfig">Additional Configurations</param>
        /// <returns>A command that acts as a CREATE query.</returns>
        public virtual ICommand CreateCommand_CREATE_DB(string database, string additionalConfig)
        {
            string tStop = TabStops ? "\t" : "";
            string lBreak = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(additionalConfig))
            {
                sb.AppendFormat("CREATE DATABASE {0} {2}{3}{1}", database, additionalConfig, lBreak, tStop);
            }
            else
            {
                sb.AppendFormat("CREATE DATABASE {0}", database);
            }

            return new SQLCommand(sb.ToString(), SQLCommandType.CREATE);
        }

        /// <summary>
        /// This creates a DROP DATABASE command for the SQL data source.
        /// </summary>
        /// <param name="database">Name of the database</param>
        /// <returns>A command that acts as a DROP query.</returns>
        public virtual ICommand CreateCommand_DROP_DB(string database)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("DROP DATABASE " + database);

            return new SQLCommand(sb.ToString(), SQLCommandType.DROP);
        }

        /// <summary>
        /// This creates a CREATE TABLE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="parameters">Column definitions of the table</param>
        /// <returns>A command that acts as a CREATE query.</returns>
        public virtual ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
        {
            return new SQLCommand("[AUTOGENERATED SQL STATEMENT NOT SUPPORTED]", SQLCommandType.CREATE);
        }

        /// <summary>
        /// This creates a CREATE TABLE command for the SQL data source.
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="parameters">Column definitions of the table</param>
        /// <returns>Commands that act as CREATE queries.</returns>
        public virtual ICommand[] CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters, bool multiCmds)
        {
            return new ICommand[] { CreateCommand_CREATE_TABLE(nameSpace, table, parameters) };
        }

        /// <summary>
        /// This creates a SELECT command for information about the structure of the table.
        /// </summary>
        /// <param name="args">Arguments describing the table</param>
        /// <returns>A command that acts as a SELECT query.</returns>
        public virtual ICommand CreateCommand_GET_TABLE_SCHEMA(Dictionary<string, string> args)
        {
            return new SQLCommand("[AUTOGENERATED SQL STATEMENT NOT SUPPORTED]", SQLCommandType.SELECT);
        }

        /// <summary>
        /// Create the datetime String for the where condition.
        /// </summary>
        /// <param name="dt">DateTime Parameter tu create the String from.</param>
        /// <returns>DataTimeString for where conditions</returns>
        public virtual string GetDateTimeString(DateTime dt)
        {
            string val = dt.ToString("yyyy-MM-dd HH:mm:ss");
            val = string.Format("'{0}'", val);
            return val;
        }
        #endregion

        #region privat Etc.
        /// <summary>
        /// Specifies an database specific syntax struct
        /// </summary>
        /// <returns>An struct with database specific Syntax items as char strings</returns>
        public virtual SQLCmdSyntaxItems GetSyntaxItems()
        {
            return new SQLCmdSyntaxItems("", "", "", "");
        }

        protected SQLCommandType GetCommandType(string cmd)
        {
            string strCheck = cmd.ToUpper();
            if (strCheck.StartsWith("SELECT ")) return SQLCommandType.SELECT;
            else if (strCheck.StartsWith("INSERT ")) return SQLCommandType.INSERT;
            else if (strCheck.StartsWith("UPDATE ")) return SQLCommandType.UPDATE;
            else if (strCheck.StartsWith("DELETE ")) return SQLCommandType.DELETE;
            else if (strCheck.StartsWith("CREATE ")) return SQLCommandType.CREATE;
            else if (strCheck.StartsWith("DROP ")) return SQLCommandType.DROP;
            else return SQLCommandType.Unknown;
        }

        protected virtual void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
        {
            List<string> lstCols = new List<string>();
            List<string> lstVals = new List<string>();

            foreach (ICommandParameter par in parameter)
            {
                lstCols.Add(par.Name);

                switch (par.Type.DataType)
                {
                    case "Char":
                    case "String":
                        if ((System.Data.SqlDbType)par.Type.DatabaseType == SqlDbType.NVarChar)
                        {
                            lstVals.Add("\"" + (par.Data as string)?.Replace("\"", "\"\"") + "\"");
                        }
                        else
                        {
                            lstVals.Add("'" + EscapeLiteral(par.Data as string) + "'");
                        }
                        break;
                    case "DateTime":
                        if (par.Data == null)
                        {
                            lstVals.Add("NULL");
                        }
                        else if (par.Data.GetType() == typeof(string))
                        {
                            if (((par.Data as string) == "CURRENT_TIMESTAMP") || ((par.Data as string) == "CURRENT_DATE"))
                            {
                                lstVals.Add(par.Data as string);
                            }
                            else
                            {
                                lstVals.Add("'" + EscapeLiteral(par.Data as string) + "'");
                            }
                        }
                        else if ((par.Data as DateTime?).HasValue)
                        {
                            lstVals.Add("'" + (par.Data as DateTime?).Value.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                        break;
                    case "Byte[]":
                        if (par.Data == null)
                        {
                            lstVals.Add("NULL");
                        }
                        else if (par.Data.GetType() == typeof(string))
                        {
                            lstVals.Add(string.Format("'{0}'", EscapeLiteral(par.Data as string)));
                        }
                        else if (par.Data is byte[])
                        {
                            lstVals.Add("'" + BitConverter.ToString(par.Data as byte[]) + "'");
                        }
                        break;
                    default:
                        if (string.IsNullOrEmpty(par.Data?.ToString()))
                        {
                            lstVals.Add("0");
                        }
                        else
                        {
                            lstVals.Add(Convert.ToString(par.Data, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        break;
                }
            }

            columns = lstCols.ToArray();
            values = lstVals.ToArray();
        }

        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }
        #endregion Private stuff
    }

    /// <summary>
    /// Database specific syntax items as char strings.
    /// </summary>
    public struct SQLCmdSyntaxItems
    {
        public string StartChar;
        public string EndChar;
        public string TableChar;
        public string BinaryCmd;
        /// <summary>
        /// Specifies an database specific syntax struct
        /// </summary>
        public SQLCmdSyntaxItems(string startChar, string endChar, string tableChar, string binaryCmd)
        {
            this.StartChar = startChar;
            this.EndChar = endChar;
            this.TableChar = tableChar;
            this.BinaryCmd = binaryCmd;
        }
    }
}
