/*
 * An item property variant that differs from ItemPropertyInfo only in its type and passes the
 * descriptor through.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class ItemPropertyInfoEmptyDataSource:ItemPropertyInfo
    {
        public ItemPropertyInfoEmptyDataSource(
             PropertyInfoDescriptor descriptor)
            : base(descriptor) { }
    }
}
