using System.Collections.Generic;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler;

namespace Aras.Server.Core.EnterpriseSearch
{
    /// <summary>
    /// idList and the page bounds together limit the rows the generated SQL returns.
    /// </summary>
    internal interface IRevertedSecuredFunctionSqlBuilder
    {
        /// <summary>
        /// Get query that on execution will return Queryable of access_type function output
        /// </summary>
        /// <param name="typeInfo">Item type information (like security key attribute and extends item type id)</param>
        /// <param name="idList">List of item ids to check access against</param>
        /// <param name="pageBeginNumber">Paging begin number</param>
        /// <param name="pageEndNumber">Paging end number</param>
        SqlQuery GetQuery(ItemTypeInfo typeInfo, IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber);
    }
}
