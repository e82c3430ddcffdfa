/*
 * Describes one property of a content element: its name, data type, optional length, default
 * permission and computed properties. It also holds an allowed-permission list that starts empty
 * and can be added to through that list. The generated type is stored as an id and is looked up
 * through the item-type cache in GetGeneratedType.
 */
using System.Collections.Generic;

namespace Aras.Server.Core;

internal class ContentElementPropertyType
{
    private readonly string _generatedTypeId;

    public ContentElementPropertyType(string id, string sourceId, string name,
        DocumentPropertyDataTypes dataType, int? dataLength, string generatedTypeId, string defaultPermissionId,
        List<ContentComputedProperty> contentComputedProperties)
    {
        Id = id;
        SourceId = sourceId;
        DataLength = dataLength;
        DefaultPermissionId = defaultPermissionId;
        DataType = dataType;
        Name = name;
        _generatedTypeId = generatedTypeId;
        ContentComputedProperties = contentComputedProperties;
        ContentElementAllowedPermissions = new List<ContentElementAllowedPermission>();
    }

    internal string Id { get; }
    internal string SourceId { get; }
    internal string Name { get; }
    internal DocumentPropertyDataTypes DataType { get; }
    /// <summary>
    /// Null when no length is given.
    /// </summary>
    internal int? DataLength { get; }
    internal string DefaultPermissionId { get; }
    internal List<ContentComputedProperty> ContentComputedProperties { get; }
    internal List<ContentElementAllowedPermission> ContentElementAllowedPermissions { get; }

    /// <summary>
    /// Looks the type up by id on each call; nothing is cached in this object.
    /// </summary>
    internal ItemTypeInfo GetGeneratedType(ICacheItemType cacheItemType)
    {
        return cacheItemType.GetItemType(CriteriaType.Id, _generatedTypeId);
    }
}
