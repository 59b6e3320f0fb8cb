/*
 * Creates commands and their parameters for the one CommandType reported by BuilderType;
 * LineBreaks and TabStops are settable flags. The CreateCmdParameterType overloads add a length,
 * or a column type name and a length, to the ParameterType.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
	/// <summary>
	/// Helper to create commands
	/// </summary>
	public interface ICommandBuilder
	{
		CommandType BuilderType { get; }
		bool LineBreaks { get; set; }
		bool TabStops { get; set; }
		ICommand CreateCommand(string cmd);
		ICommand CreateCommand(object cmd);
		ICommandParameter CreateCmdParameter(string key, string name, ICommandParameterType type, object data);
		ICommandParameterType CreateCmdParameterType(TF6420DBSrv.DBTypeDefinition.ParameterType type);
		ICommandParameterType CreateCmdParameterType(TF6420DBSrv.DBTypeDefinition.ParameterType type, int length);
		ICommandParameterType CreateCmdParameterType(TF6420DBSrv.DBTypeDefinition.ParameterType type, string columntype, int length);
	}
}
