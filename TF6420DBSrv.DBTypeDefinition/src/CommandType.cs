/*
 * Separates SQL commands from JSON commands; ICommand.Type and ICommandBuilder.BuilderType carry
 * it.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
	public enum CommandType
	{
		SQL,
		Json
	}
}
