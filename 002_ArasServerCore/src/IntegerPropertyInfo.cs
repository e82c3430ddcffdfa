/*
 * Integer property metadata that passes its descriptor to PropertyInfo and adds no behavior; the
 * float class derives from it.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class IntegerPropertyInfo : PropertyInfo
    {
        public IntegerPropertyInfo(
             PropertyInfoDescriptor descriptor
             ) : base(descriptor)
        { }

    }
}
