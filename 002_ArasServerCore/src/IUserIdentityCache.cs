/*
 * Looks up identity ids for a user and user ids for an identity as sets, optionally excluding
 * users unable to log on.
 */
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal interface IUserIdentityCache
    {
        ISet<string> GetIdentityIdsByUserId(string userId, bool excludeUsersUnableToLogon = false);
        ISet<string> GetUserIdsByIdentityId(string identityId, bool excludeUsersUnableToLogon = false);
    }
}
