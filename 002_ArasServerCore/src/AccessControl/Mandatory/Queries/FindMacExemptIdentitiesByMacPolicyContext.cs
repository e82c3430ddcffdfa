/*
 * Holds the id of the MAC policy whose exempt identities a query should look up.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    internal class FindMacExemptIdentitiesByMacPolicyContext
    {
        public string MacPolicyId { get; }

        public FindMacExemptIdentitiesByMacPolicyContext(string macPolicyId)
        {
            MacPolicyId = macPolicyId;
        }
    }
}
