/*
 * Formatted text property metadata that reuses the text property class unchanged and adds no
 * members.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class FormattedTextPropertyInfo : TextPropertyInfo
    {
        public FormattedTextPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor) { }
    }
}
