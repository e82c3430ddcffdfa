namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    /// <summary>
    /// Names of the ItemType item's properties and attributes that the ItemType event handlers read
    /// and set.
    /// </summary>
    internal static class XmlAttributes
    {
        internal const string Id = "id";
        internal const string RelatedId = "related_id";
        internal const string ImplementationType = "implementation_type";
        internal const string UseSrcAccess = "use_src_access";
        internal const string IsDependent = "is_dependent";
        internal const string ManualVersioning = Helper.VersioningDisciplinePropertyName;
    }
}
