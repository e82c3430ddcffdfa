/*
 * Carries the id of the MAC policy that FindMacPoliciesByIdQuery loads.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{

	internal class FindMacPolicyByIdContext
	{
		public string Id { get; }

		public FindMacPolicyByIdContext(string id)
		{
			Id = id;
		}
	}
}
