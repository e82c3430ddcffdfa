/*
 * Takes the same inputs as IItemTypeItemIdByFileIdSqlBuilder, but its method is named GetSqlQuery
 * rather than GetQuery.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal interface IItemTypeItemIdByFileRepresentationIdSqlBuilder
    {
        SqlQuery GetSqlQuery(IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber);
    }
}
