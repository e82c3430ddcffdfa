/*
 * Carries the state name that policies are filtered by, such as "Active".
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindMacPoliciesByStateContext
	{
		public string State { get; }

		public FindMacPoliciesByStateContext(string state)
		{
			State = state;
		}
	}
}
