/*
 * Declares lookup of a MacCurrentUser by user id, using the aliased AccessControl type.
 */
using MacCurrentUser = Aras.Server.Core.AccessControl.MacCurrentUser;
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface IMacCurrentUserPropertiesQueryCache
    {
        MacCurrentUser GetMacCurrentUserById(string userId);
    }
}
