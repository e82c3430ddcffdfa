/*
 * Declares loading a map from identity id to a set of user ids.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface IUserIdentityLoader
    {
        IReadOnlyDictionary<string, ISet<string>> GetIdentityIdUserIds();
    }
}
