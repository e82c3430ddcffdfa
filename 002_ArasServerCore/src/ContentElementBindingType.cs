/*
 * Holds the settings of one content element binding: delete behavior, new-row mode,
 * synchronization direction, tracking and resolution modes, whether a reference is required, and
 * its property bindings. The reference type is kept only as an id and is looked up through the
 * item-type cache on each call to GetReferenceType.
 */
using System.Collections.Generic;

namespace Aras.Server.Core;

internal class ContentElementBindingType
{
    /// <summary>
    /// Only an id is kept, so each lookup goes to the cache that is passed in at that time.
    /// </summary>
    private readonly string _referenceTypeId;

    public ContentElementBindingType(string id, string sourceId,
        ItemDeleteBehavior itemDeleteBehavior, NewRowMode newRowMode, bool referenceRequired,
        string referenceTypeId, SynchronizationDirection syncDirection, TrackingMode trackingMode,
        string resolutionMode, List<ContentElementPropertyBindingType> contentElementPropertyBindingTypes)
    {
        Id = id;
        SourceId = sourceId;
        ReferenceRequired = referenceRequired;
        ContentElementPropertyBindingTypes = contentElementPropertyBindingTypes;

        ItemDeleteBehavior = itemDeleteBehavior;
        NewRowMode = newRowMode;
        _referenceTypeId = referenceTypeId;
        SynchronizationDirection = syncDirection;
        TrackingMode = trackingMode;
        ResolutionMode = resolutionMode;
    }

    internal string Id { get; }
    internal string SourceId { get; }
    internal ItemDeleteBehavior ItemDeleteBehavior { get; }
    internal NewRowMode NewRowMode { get; }
    internal string ResolutionMode { get; }
    internal bool ReferenceRequired { get; }
    internal SynchronizationDirection SynchronizationDirection { get; }
    internal TrackingMode TrackingMode { get; }
    internal List<ContentElementPropertyBindingType> ContentElementPropertyBindingTypes { get; }

    /// <summary>
    /// Looks up the id in the given cache. What comes back for a null or unknown id depends on
    /// ICacheItemType.
    /// </summary>
    internal ItemTypeInfo GetReferenceType(ICacheItemType cacheItemType)
    {
        return cacheItemType.GetItemType(CriteriaType.Id, _referenceTypeId);
    }
}
