/*
 * Declares a paged fetch that maps string keys to lists of user records, limited by page bounds
 * and an ID list string.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal interface IFetchPermissionsByFile
    {
        SortedDictionary<string, List<Aras.Server.Core.EnterpriseSearch.UserRecord>> FetchItemIds(int pageBeginNumber, int pageEndNumber, string idList);
    }
}
