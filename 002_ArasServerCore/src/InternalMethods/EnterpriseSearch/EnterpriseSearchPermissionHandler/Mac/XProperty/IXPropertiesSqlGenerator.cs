/*
 * Contract that turns an XPropertiesByItemIdQueryContext into a SqlQuery.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty
{
    internal interface IXPropertiesSqlGenerator
    {
        SqlQuery GetSqlQuery(XPropertiesByItemIdQueryContext args);
    }
}
