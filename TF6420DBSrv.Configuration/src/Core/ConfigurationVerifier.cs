/*
 * Finds every concrete rule type in the executing assembly once, at construction, and creates one
 * instance of each. Verify then runs every rule against a configuration and concatenates their
 * results.
 */
using System.Reflection;
using TF6420DBSrv.Configuration;

namespace TF6420DBSrv.Configuration.Core;

public class ConfigurationVerifier
{
	private readonly IEnumerable<IVerificationRule> _rules;

	public ConfigurationVerifier()
	{
		// ToList creates the instances only once. A rule type without a public parameterless
		// constructor makes this constructor throw.
		_rules = Assembly.GetExecutingAssembly().GetTypes()
			.Where(p => typeof(IVerificationRule).IsAssignableFrom(p) && !p.IsInterface && !p.IsAbstract)
			.Select(Activator.CreateInstance)
			.Cast<IVerificationRule>()
			.ToList();
	}

	public IEnumerable<VerificationResult> Verify(TF6420ConfigData config)
	{
		var results = new List<VerificationResult>();

		foreach (var rule in _rules)
		{
			results.AddRange(rule.Verify(config));
		}

		return results;
	}
}
