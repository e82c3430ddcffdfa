/*
 * Multi-value list property metadata that passes its descriptor to PropertyInfo and adds no
 * members.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class MultiValueListPropertyInfo : PropertyInfo
    {
        public MultiValueListPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor) { }
    }
}
