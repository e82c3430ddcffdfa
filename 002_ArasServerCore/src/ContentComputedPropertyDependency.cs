/*
 * Holds the ids of one dependency row; the constructor's propertyId is exposed as
 * DocumentPropertyId.
 */
namespace Aras.Server.Core;

internal class ContentComputedPropertyDependency
{
    public ContentComputedPropertyDependency(string id, string sourceId, string propertyId)
    {
        Id = id;
        SourceId = sourceId;
        DocumentPropertyId = propertyId;
    }

    internal string Id { get; }
    internal string SourceId { get; }
    internal string DocumentPropertyId { get; }
}
