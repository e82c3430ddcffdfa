/*
 * Turns an x-property-defined query context into SQL text and parameters.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined
{
    internal interface IFetchXPropertyDefinedSqlGenerator
    {
        SqlQuery GetSqlQuery(XPropertyDefinedByItemIdQueryContext args);
    }
}
