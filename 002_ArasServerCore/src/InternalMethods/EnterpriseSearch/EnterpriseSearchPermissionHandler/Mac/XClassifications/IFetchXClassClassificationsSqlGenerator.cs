/*
 * Turns an x-class classification query context into SQL text and parameters.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XClassifications
{
    internal interface IFetchXClassClassificationsSqlGenerator
    {
        SqlQuery GetSqlQuery(XClassClassificationsByItemIdQueryContext args);
    }
}
