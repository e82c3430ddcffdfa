/*
 * Builds the table statement for an item type, query data and permission type.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface ITableStatementProvider
    {
        string GetTableStatement(ItemTypeInfo itemType, QueryDataInfo queryDataInfo, string permissionType);
    }
}
