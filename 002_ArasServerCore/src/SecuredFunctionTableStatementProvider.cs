/*
 * Supplies a query's FROM text as the secured-function clause built by the permissions service,
 * passing the permission type through; GetItemCount passes null for the can-get count and the
 * warning parameter name otherwise.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class SecuredFunctionTableStatementProvider : ITableStatementProvider
    {
        private readonly IPermissions _permissions;

        public SecuredFunctionTableStatementProvider(IPermissions permissions)
        {
            this._permissions = permissions;
        }

        public string GetTableStatement(ItemTypeInfo itemType, QueryDataInfo queryDataInfo, string permissionType)
        {
            return this._permissions.GetSecuredFunctionClauseForItemType(permissionType, itemType, queryDataInfo);
        }
    }
}
