/*
 * Builds SQL that selects the distinct values of the property's _TYPE_ID column from the item
 * type's table. For property "owner", this gives SELECT DISTINCT on the quoted name owner_TYPE_ID.
 */
namespace Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Regular
{
    internal class Query: IQuery<Request, string>
    {
        private readonly IDatabase _database;

        public Query(
                IDatabase database
            )
        {
            _database = database;
        }

        public string Ask(Request request)
        {
            // The table name is resolved from the ItemTypeInfo itself, and the column name is
            // quoted through QuoteName.
            string tableName = _database.InnDatabase.GetTableName(request.ItemTypeInfo);
            string quotedTypeIdProperty = _database.InnDatabase.QuoteName(request.PropName + "_TYPE_ID");

            return "SELECT DISTINCT " + quotedTypeIdProperty + " FROM " + tableName;
        }
    }

    internal class Request
    {
        public string PropName;
        public ItemTypeInfo ItemTypeInfo;

        public Request(
                ItemTypeInfo itemTypeInfo,
                string propName
            )
        {
            ItemTypeInfo = itemTypeInfo;
            PropName = propName;
        }
    }
}
