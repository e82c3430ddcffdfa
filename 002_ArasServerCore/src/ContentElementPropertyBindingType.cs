/*
 * Holds one property binding: a property id, the id of the reference-type property it maps to, and
 * a read-only flag.
 */
namespace Aras.Server.Core;

internal class ContentElementPropertyBindingType
{
    public ContentElementPropertyBindingType(string id, string sourceId, bool readOnly,
        string referenceTypePropertyId, string propertyId)
    {
        Id = id;
        SourceId = sourceId;
        ReadOnly = readOnly;
        ReferenceTypePropertyId = referenceTypePropertyId;
        PropertyId = propertyId;
    }

    internal string Id { get; }
    internal string SourceId { get; }
    internal bool ReadOnly { get; }
    internal string ReferenceTypePropertyId { get; }
    internal string PropertyId { get; }
}
