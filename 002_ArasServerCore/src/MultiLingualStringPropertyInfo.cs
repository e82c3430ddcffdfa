/*
 * Multilingual string property metadata that differs from PropertyInfo only by reporting
 * CanBeSelectedFromDatabase as false.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class MultiLingualStringPropertyInfo : PropertyInfo
    {
        public MultiLingualStringPropertyInfo(PropertyInfoDescriptor descriptor)
            : base(descriptor) { }

        internal override bool CanBeSelectedFromDatabase
        {
            get { return false; }
        }
    }
}
