/*
 * Property metadata for foreign properties that differs from PropertyInfo only by reporting
 * CanBeSelectedFromDatabase as false.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class ForeignPropertyInfo : PropertyInfo
    {
        public ForeignPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor) { }

        internal override bool CanBeSelectedFromDatabase
        {
            get { return false; }
        }
    }
}
