namespace Aras.Server.Core
{
    /// <summary>
    /// Declares related_id of permission that will be applied to source element. Can be many, one of
    /// them are considered as a main.
    /// </summary>
    internal class ElementAllowedPermission : RelationshipItemContext<DocumentElementType>
    {
        public ElementAllowedPermission()
            : base("cmf_ElementAllowedPermission")
        {
        }

        /// <summary>
        /// Reads as an empty string when unset.
        /// </summary>
        public string RelatedId
        {
            get { return Item.getProperty("related_id", string.Empty); }
            set { Item.setProperty("related_id", value); }
        }
    }
}
