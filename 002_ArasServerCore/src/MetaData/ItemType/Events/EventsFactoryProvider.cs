/*
 * Picks the events action factory for an item type by matching its InstanceData string against a
 * fixed set of names. A new default factory is built on every call. Five of the names get a
 * specialised factory that wraps that default. Every other value gets the default itself,
 * including the two names that are listed explicitly.
 */
using Aras.Server.Core.MetaData.ItemType.Events.Access;
using Aras.Server.Core.MetaData.ItemType.Events.AllowedPermission;
using Aras.Server.Core.MetaData.ItemType.Events.Default;
using Aras.Server.Core.MetaData.ItemType.Events.ItemType;
using Aras.Server.Core.MetaData.ItemType.Events.ItemTypeLifecycle;
using Aras.Server.Core.MetaData.ItemType.Events.Property;
using Aras.Server.Core.MetaData.ItemType.Events.Relationship;

namespace Aras.Server.Core.MetaData.ItemType.Events;

internal sealed class EventsFactoryProvider : IEventsFactoryProvider
{
    public ICoreItemTypeEventsActionFactory GetFactory(ItemTypeInfo itemType)
    {
        // The match uses InstanceData, not the item type's name. A null value matches no branch
        // and falls through to the default.
        string typeName = itemType.InstanceData;
        var defaultItemTypeFactory = new DefaultCoreItemTypeEventsActionFactory();

        // Comparisons are ordinal and case-sensitive, so "access" or "Access" does not select the
        // access factory and ends in the final else.
        if (string.Equals("ACCESS", typeName, System.StringComparison.Ordinal))
        {
            return new CoreAccessItemTypeEventsActionFactory(defaultItemTypeFactory);
        }
        else if (string.Equals("ALLOWED_PERMISSION", typeName, System.StringComparison.Ordinal))
        {
            return new CoreAllowedPermissionItemTypeEventsActionFactory(defaultItemTypeFactory);
        }
        else if (string.Equals("FILECONTAINERLOCATOR", typeName, System.StringComparison.Ordinal))
        {
            // This name is listed explicitly but is handled the same as an unknown name: the
            // unwrapped default factory is returned.
            return defaultItemTypeFactory;
        }
        else if (string.Equals("ITEMTYPE", typeName, System.StringComparison.Ordinal))
        {
            return new CoreItemTypeItemTypeEventsActionFactory(defaultItemTypeFactory);
        }
        else if (string.Equals("ITEMTYPE_LIFE_CYCLE", typeName, System.StringComparison.Ordinal))
        {
            return new CoreItemTypeLifecycleItemTypeEventsActionFactory(defaultItemTypeFactory);
        }
        else if (string.Equals("PROPERTY", typeName, System.StringComparison.Ordinal))
        {
            return new CorePropertyItemTypeEventsActionFactory(defaultItemTypeFactory);
        }
        else if (string.Equals("RELATIONSHIPTYPE", typeName, System.StringComparison.Ordinal))
        {
            return new CoreRelationshipTypeItemTypeEventsActionFactory(defaultItemTypeFactory);
        }
        else if (string.Equals("SECUREMESSAGE", typeName, System.StringComparison.Ordinal))
        {
            return defaultItemTypeFactory;
        }
        else
        {
            return defaultItemTypeFactory;
        }
    }
}
