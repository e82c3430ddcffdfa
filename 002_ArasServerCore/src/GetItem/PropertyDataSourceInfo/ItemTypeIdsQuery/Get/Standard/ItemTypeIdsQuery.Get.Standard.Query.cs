/*
 * Builds one SQL string selecting the distinct values of the property's quoted type-id column from
 * the item type's table.
 */
namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Standard
{
    internal class Query : IQuery<Request, string>
    {
        private readonly IDatabase _database;

        public Query(IDatabase database)
        {
            _database = database;
        }

        public string Ask(Request request)
        {
            string tableName = _database.InnDatabase.GetTableName(request.ItemTypeInfo);
            // The suffix is appended before quoting, so the full column name is quoted as one
            // identifier.
            string typeIdPropName = _database.InnDatabase.QuoteName(request.PropName + "_TYPE_ID");
            string queryString = "SELECT DISTINCT " + typeIdPropName + " FROM " + tableName;
            return queryString;
        }
    }
}
