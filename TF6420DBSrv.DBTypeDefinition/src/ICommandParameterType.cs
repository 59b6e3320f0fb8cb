/*
 * Type description of a parameter; of its members, only AdditionalInfo is settable.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
	public interface ICommandParameterType
	{
		string DataType { get; }
		int DataLength { get; }
		object DatabaseType { get; }
		string DatabaseTypeName { get; }
		string ColumnTypeName { get; }
		string AdditionalInfo { get; set; }
	}
}
