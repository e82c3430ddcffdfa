namespace Aras.Server.Core
{
    /// <summary>
    /// Relationship of Allowed Permission(s) and Data Source Type instances that will be
    /// assigned for bindings to DOORS NG artifact Attributes.
    /// </summary>
    internal class PropertyAllowedPermission : RelationshipItemContext<DocumentElementPropertyType>
    {
        public PropertyAllowedPermission()
            : base("cmf_PropertyAllowedPermission")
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
