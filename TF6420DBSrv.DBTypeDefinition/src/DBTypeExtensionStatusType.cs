/*
 * Three kinds of status message: status, debug and error.
 */
namespace TF6420DBSrv.DBTypeDefinition
{
	public enum DBTypeExtensionStatusType
	{
		StatusInfo,
		DebugInfo,
		ErrorInfo
	}
}
