/*
 * A check run over the whole configuration that yields zero or more verification results.
 */
using System.Collections.Generic;
namespace TF6420DBSrv.Configuration.Core
{
    public interface IVerificationRule
    {
        IEnumerable<VerificationResult> Verify(TF6420ConfigData config);
    }
}
