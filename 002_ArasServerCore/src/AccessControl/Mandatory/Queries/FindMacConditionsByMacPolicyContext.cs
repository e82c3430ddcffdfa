/*
 * Holds the id of the MAC policy whose conditions a query should look up.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    internal class FindMacConditionsByMacPolicyContext
    {
        public string MacPolicyId { get; }

        public FindMacConditionsByMacPolicyContext(string macPolicyId)
        {
            MacPolicyId = macPolicyId;
        }
    }
}
