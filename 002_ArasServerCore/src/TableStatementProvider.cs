/*
 * Supplies a query's FROM text as just the item type's table name, ignoring the query data and
 * permission type, so both counts in GetItemCount use the same text.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class TableStatementProvider : ITableStatementProvider
    {
        private readonly IInnovatorDatabase _innovatorDatabase;

        public TableStatementProvider(IInnovatorDatabase innovatorDatabase)
        {
            this._innovatorDatabase = innovatorDatabase;
        }

        public string GetTableStatement(ItemTypeInfo itemType, QueryDataInfo queryDataInfo, string permissionType)
        {
            return this._innovatorDatabase.GetTableName(itemType);
        }
    }
}
