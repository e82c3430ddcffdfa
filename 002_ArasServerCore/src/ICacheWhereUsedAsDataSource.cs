namespace Aras.Server.Core
{
    /// <summary>
    /// Cached where-used information for item types used as a data source.
    /// </summary>
    internal interface ICacheWhereUsedAsDataSource
    {
        WhereUsedAsDataSource GetWhereUsedAsDataSource(ItemTypeInfo itemType);
    }
}
