/*
 * A verification rule that warns about database entries set to the OLE DB driver type.
 */
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Errors.Core.Resources;

namespace TF6420DBSrv.Configuration.Core.VerificationRules;

public class ObsoleteMsSqlOledbDriver : IVerificationRule
{
	public IEnumerable<VerificationResult> Verify(TF6420ConfigData config)
	{
		// A null config or a null database list gives an empty result instead of throwing.
		if (config?.DatabaseList == null)
		{
			return Enumerable.Empty<VerificationResult>();
		}
		List<VerificationResult> results = new List<VerificationResult>();
		foreach (var value in config.DatabaseList.Values)
		{
			// Each matching entry adds its own identical warning.
			if (value.DriverType == BaseObjects.E_DriverType.OleDB)
			{
				results.Add(new VerificationResult(ServerErrorMessages.Warning_OledbNotSupported));
			}
		}
		return results;
	}
}
