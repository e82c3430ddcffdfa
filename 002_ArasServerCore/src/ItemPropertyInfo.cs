/*
 * Item property metadata that passes its descriptor straight to PropertyInfo and adds no members.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class ItemPropertyInfo : PropertyInfo
    {
        public ItemPropertyInfo(
             PropertyInfoDescriptor descriptor
             ) : base(descriptor)
        { }
    }
}
