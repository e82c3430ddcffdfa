namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	/// <summary>
	/// Carries no data; the query it feeds needs no input.
	/// </summary>
	internal class FindActiveMacPoliciesWithDiscoverAndGetConditionsContext
	{
		public FindActiveMacPoliciesWithDiscoverAndGetConditionsContext()
		{
		}
	}
}
