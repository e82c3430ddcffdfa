/*
 * Float property metadata that reuses the integer property class unchanged and adds no members.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class FloatPropertyInfo : IntegerPropertyInfo
    {
        public FloatPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor) { }
    }
}
