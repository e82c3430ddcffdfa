/*
 * Contract that returns a dictionary mapping string keys to int values.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface IUserIndexLoader
    {
        Dictionary<string, int> GetUserMappingFromDb();
    }
}
