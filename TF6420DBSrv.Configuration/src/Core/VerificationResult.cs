/*
 * Holds one verification finding as a read-only message.
 */
namespace TF6420DBSrv.Configuration.Core;

public class VerificationResult
{
	public string Message { get; }

	public VerificationResult(string message)
	{
		Message = message;
	}
}
