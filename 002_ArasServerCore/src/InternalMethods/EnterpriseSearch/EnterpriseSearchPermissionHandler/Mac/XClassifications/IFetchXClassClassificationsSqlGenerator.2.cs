namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XClassifications
{
    internal interface IFetchXClassClassificationsSqlGenerator
    {
        /// <summary>
        /// Builds the query that reads classifications for the items in the context.
        /// </summary>
        SqlQuery GetSqlQuery(XClassClassificationsByItemIdQueryContext args);
    }
}
