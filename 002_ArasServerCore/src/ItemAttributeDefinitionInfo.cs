/*
 * Immutable, serializable record of an item attribute definition: its id, the item type it is
 * defined on, its DerivedRelationshipInfo and its property name. Values are set only through the
 * constructor.
 */
using Aras.Server.Core.AccessControl.Domain;

namespace Aras.Server.Core;

[Serializable]
internal sealed class ItemAttributeDefinitionInfo
{
    public ItemAttributeDefinitionInfo(string id, string definedOnItemTypeId, DerivedRelationshipInfo derivedRelationshipInfo, string propertyName)
    {
        Id = id;
        DefinedOnItemTypeId = definedOnItemTypeId;
        DerivedRelationshipInfo = derivedRelationshipInfo;
        PropertyName = propertyName;
    }

    public string Id { get; }

    public string DefinedOnItemTypeId { get; }

    public DerivedRelationshipInfo DerivedRelationshipInfo { get; }
    public string PropertyName { get; }
}
