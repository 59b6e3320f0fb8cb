namespace TF6420DBSrv.DBTypeDefinition
{
	/// <summary>
	/// The document commands of the builder. Their text depends on the document database, so a
	/// plug-in's builder overrides them; the base builder has no dialect of its own.
	/// </summary>
	public partial class JsonCommandBuilder
	{
		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter, string sort, int skip, int limit)
		{
			throw new NotSupportedException();
		}

		public virtual ICommand CreateCommand_Insert(string dbName, string collectionName, string[] entryList, string[] values)
		{
			throw new NotSupportedException();
		}

		public virtual ICommand CreateCommand_Insert(string dbName, string collectionName, ICommandParameter[] entries)
		{
			throw new NotSupportedException();
		}

		public virtual ICommand CreateCommand_Delete(string dbName, string collectionName)
		{
			throw new NotSupportedException();
		}

		public virtual ICommand CreateCommand_Drop(string dbName, string collectionName)
		{
			throw new NotSupportedException();
		}

		public virtual ICommand CreateDocument_Update(ICommandParameter[] entries)
		{
			throw new NotSupportedException();
		}
	}
}
