namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	/// <summary>
	/// Without an item type id the query takes every active policy; with one, only the policies
	/// applied to that item type.
	/// </summary>
	internal class FindActiveMacPoliciesWithDiscoverAndGetConditionsContext
	{
		public FindActiveMacPoliciesWithDiscoverAndGetConditionsContext(string itemTypeId = null)
		{
			ItemTypeId = itemTypeId;
		}

		public string ItemTypeId { get; }
	}
}
