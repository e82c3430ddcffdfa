namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    /// <summary>
    /// XML namespaces of the AML fragments that the ItemType event handlers build.
    /// </summary>
    internal static class XmlNamespaces
    {
        /// <summary>
        /// The namespace of the multilingual property values (i18n:label xml:lang='...').
        /// </summary>
        internal static class I18N
        {
            internal const string Alias = "i18n";
            internal const string Uri = "http://www.aras.com/I18N";
        }
    }
}
