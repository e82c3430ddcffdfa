/*
 * Declares two-way lookups between user IDs and the identity IDs they belong to.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface IUserIdentityCache
    {
        ISet<string> GetIdentityIdsByUserId(string userId);

        ISet<string> GetUserIdsByIdentityId(string identityId);
    }
}
