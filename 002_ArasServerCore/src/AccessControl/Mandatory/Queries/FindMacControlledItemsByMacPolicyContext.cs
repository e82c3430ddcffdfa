/*
 * Holds the id of the MAC policy whose controlled item types a query should look up.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    internal class FindMacControlledItemsByMacPolicyContext
    {
        public string MacPolicyId { get; }

        public FindMacControlledItemsByMacPolicyContext(string macPolicyId)
        {
            MacPolicyId = macPolicyId;
        }
    }
}
