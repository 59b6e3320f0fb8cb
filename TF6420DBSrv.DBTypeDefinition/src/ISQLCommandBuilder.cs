/*
 * Declares SQL command creation on top of ICommandBuilder. SELECT, INSERT, UPDATE, DELETE, DROP
 * and CREATE commands are addressed by namespace and table, alongside a table schema query,
 * DateTime formatting and the syntax items.
 */
using System;
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
	public interface ISQLCommandBuilder : ICommandBuilder
	{
		/// <summary>
		/// SELECT overloads vary two ways: columns as names or as ICommandParameter, and the
		/// condition as raw text or a list of SQLConditionParameter. Each longer form then appends
		/// orderBy, orderType and maxRowCount in that order.
		/// </summary>
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns);
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition);
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy);
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy, string orderType);
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, string condition, string orderBy, string orderType, int maxRowCount);
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition);
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy);
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType);
		ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount);

		ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, string condition);
		ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, string condition, string orderBy);
		ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, string condition, string orderBy, string orderType);
		ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, string condition, string orderBy, string orderType, int maxRowCount);
		ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, List<SQLConditionParameter> condition);
		ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, List<SQLConditionParameter> condition, string orderBy);
		ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType);
		ICommand CreateCommand_SELECT(string nameSpace, string table, ICommandParameter[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount);

		/// <summary>
		/// INSERT grows from table only, to column names, to names with values; the
		/// ICommandParameter form carries name and data together.
		/// </summary>
		ICommand CreateCommand_INSERT(string nameSpace, string table);
		ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns);
		ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns, string[] values);
		ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns);

		/// <summary>
		/// UPDATE follows the same steps as INSERT and adds a condition string at the end, for both
		/// string and ICommandParameter columns.
		/// </summary>
		ICommand CreateCommand_UPDATE(string nameSpace, string table);
		ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns);
		ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns, string[] values);
		ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns, string[] values, string condition);
		ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns);
		ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns, string condition);

		ICommand CreateCommand_DELETE(string nameSpace, string table);
		ICommand CreateCommand_DELETE(string nameSpace, string table, string condition);

		ICommand CreateCommand_DROP_DB(string database);
		ICommand CreateCommand_DROP_Table(string nameSpace, string table);

		ICommand CreateCommand_CREATE_DB(string database);
		ICommand CreateCommand_CREATE_DB(string database, string additionalConfig);
		ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] columns);
		/// <summary>
		/// Returns an array, so with multiCmds the table creation can span more than one command.
		/// </summary>
		ICommand[] CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] columns, bool multiCmds);

		/// <summary>
		/// Takes its arguments as a string-to-string dictionary instead of fixed parameters.
		/// </summary>
		ICommand CreateCommand_GET_TABLE_SCHEMA(Dictionary<string, string> args);

		/// <summary>
		/// Formats a DateTime as text for use in a command.
		/// </summary>
		string GetDateTimeString(DateTime dt);
        SQLCmdSyntaxItems GetSyntaxItems();
	}
}
