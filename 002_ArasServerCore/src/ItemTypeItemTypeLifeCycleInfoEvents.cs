using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
/// A set of predefined methods to handle [ItemType](xref:Aras.Server.Core.ServerMetadata.ItemTypes.ItemType) events.
/// It extends the common handler for item types.
/// </summary>
internal class ItemTypeItemTypeLifeCycleInfoEvents : ItemTypeInfoEvents
{
    internal ItemTypeItemTypeLifeCycleInfoEvents(ItemTypeInfo itemTypeInfoModel)
        : base(itemTypeInfoModel)
    {
    }

    /// <summary>
    /// Executes before adding an item. Clears an empty or root class path before saving.
    /// </summary>
    internal override void BeforeAdd(XmlElement item, XmlDocument errorDom, IErrorLookup errorLookup,
        IPropertyValidator propertyValidator, IAddItem addItem, ITransaction transaction, ICacheItemType cacheItemType,
        ICacheProperties cacheProperties, ICache cache, IGuidModule guid)
    {
        base.BeforeAdd(item, errorDom, errorLookup, propertyValidator, addItem, transaction, cacheItemType,
            cacheProperties, cache, guid);
        // Runs after the base handler, so the class_path rule applies to whatever the base left in
        // the item.
        BeforeItemTypeLifeCycleSave(item);
    }

    /// <summary>
    /// Executes before updating an item. Clears an empty or root class path before saving.
    /// </summary>
    internal override void BeforeUpdate(UpdateItemInstructions instructions, XmlElement item,
        UpdatedItemInfoFromDb itemInfoFromDb, IDatabase db, IErrorLookup errorLookup, ITransaction transaction,
        ICache cache, IDelete deleteItem, IAddItem addItem, IGetItem getItem, IPermissions permissions,
        IGuidModule guid, ITokenProtectedFunctions tokenProtectedFunctions, IPropertyValidator propertyValidator)
    {
        base.BeforeUpdate(instructions, item, itemInfoFromDb, db, errorLookup, transaction, cache, deleteItem, addItem,
            getItem, permissions, guid, tokenProtectedFunctions, propertyValidator);

        // The update path repeats the class_path check inline instead of calling
        // BeforeItemTypeLifeCycleSave; keep both in step if the rule changes.
        var xmlNode = item.SelectSingleNode("class_path");

        if (xmlNode == null)
        {
            return;
        }

        // A path whose only slash is its first character, such as "/", "/A" or "/Top", counts as
        // root and is cleared; "/A/B" has its last slash at 5 and is kept.
        if (string.IsNullOrEmpty(xmlNode.InnerText)
            || xmlNode.InnerText.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) == 0)
        {
            XmlItem.SetItemPropertyNull(item, "class_path", true);
        }
    }

    /// <summary>
    /// Shared by the add path; an absent class_path node is left untouched, while an empty or
    /// root-only value is set to null.
    /// </summary>
    internal static void BeforeItemTypeLifeCycleSave(XmlElement item)
    {
        var xmlNode = item.SelectSingleNode("class_path");

        if (xmlNode == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(xmlNode.InnerText)
            || xmlNode.InnerText.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) == 0)
        {
            XmlItem.SetItemPropertyNull(item, "class_path", true);
        }
    }
}
