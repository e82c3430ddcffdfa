namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined
{
    internal interface IFetchXPropertyDefinedSqlGenerator
    {
        /// <summary>
        /// Builds the query that reads defined extended properties for the items in the context.
        /// </summary>
        SqlQuery GetSqlQuery(XPropertyDefinedByItemIdQueryContext args);
    }
}
