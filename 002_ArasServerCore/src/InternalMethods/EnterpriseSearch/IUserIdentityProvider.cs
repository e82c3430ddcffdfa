/*
 * Declares two mirrored maps: identity id to related user ids, and user id to related identity
 * ids.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface IUserIdentityProvider
    {
        IReadOnlyDictionary<string, ISet<string>> GetIdentityIdWithRelatedUserIds();
        IReadOnlyDictionary<string, ISet<string>> GetUserIdWithRelatedIdentityIds();
    }
}
