/*
 * Declares JSON command creation on top of ICommandBuilder: find, insert, delete and drop commands
 * addressed by database and collection name, plus an update document built from parameters.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
	public interface IJsonCommandBuilder : ICommandBuilder
	{
		/// <summary>
		/// Each later overload appends one argument: filter, then sort, skip and limit. The second
		/// family takes the entries as ICommandParameter instead of names.
		/// </summary>
		ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList);
		ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter);
		ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter, string sort);
		ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter, string sort, int skip);
		ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter, string sort, int skip, int limit);

		ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList);
		ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList, string filter);
		ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList, string filter, string sort);
		ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList, string filter, string sort, int skip);
		ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList, string filter, string sort, int skip, int limit);

		/// <summary>
		/// Names and values come as two string arrays here. The other overloads take no entries, or
		/// parameters that carry both name and data.
		/// </summary>
		ICommand CreateCommand_Insert(string dbName, string collectionName, string[] entryList, string[] values);
		ICommand CreateCommand_Insert(string dbName, string collectionName);
		ICommand CreateCommand_Insert(string dbName, string collectionName, ICommandParameter[] entries);

		ICommand CreateCommand_Delete(string dbName, string collectionName);
		ICommand CreateCommand_Drop(string dbName, string collectionName);

		/// <summary>
		/// Takes only the entries, with no database or collection name.
		/// </summary>
		ICommand CreateDocument_Update(ICommandParameter[] entries);
	}
}
