namespace Aras.Server.Core
{
    internal interface ICacheWhereUsedAsDataSource
    {
        WhereUsedAsDataSource GetWhereUsedAsDataSource(ItemTypeInfo itemType);
    }
}
