/*
 * Holds a fixed description of a parameter's data type: a type name, a database-specific type
 * object with its string form, a column type name and a length. Only AdditionalInfo can change
 * after construction.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
	/// <summary>
	/// Simple command parameter implementation indicating ICommandParameterType<see cref="ICommandParameterType"/>
	/// </summary>
	public class CommandParameterType : ICommandParameterType
	{
		public CommandParameterType(string datatype, object dbCmdType, int length) :
			this(datatype, dbCmdType, "", length)
		{ }

		public CommandParameterType(string datatype, object dbCmdType,
			string columnTypeName, int length)
		{
			DataType = datatype;
			DatabaseType = dbCmdType;
			// A null database type leaves DatabaseTypeName null.
			DatabaseTypeName = (dbCmdType != null ? dbCmdType.ToString() : null)!;
			ColumnTypeName = columnTypeName;
			DataLength = length;
		}

		public string DataType { get; private set; }

		public int DataLength { get; private set; }

		public object DatabaseType { get; private set; }

		public string DatabaseTypeName { get; }

		public string ColumnTypeName { get; private set; }

		public string AdditionalInfo { get; set; }
	}
}
