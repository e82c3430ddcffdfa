/*
 * Contract that builds a SqlQuery from a list of ids and a begin and end page number.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal interface IItemTypeItemIdByFileIdSqlBuilder
    {
        SqlQuery GetQuery(IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber);
    }
}
