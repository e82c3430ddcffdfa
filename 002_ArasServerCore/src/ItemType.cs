/*
 * Wraps an ItemType definition item. Scalar settings are read and written on the item. Six child
 * relationship collections (properties, relationship types, permissions, can-add rows, client
 * events and item actions) are created once in the constructor with this instance as owner.
 * RebindRecursive moves the wrapper and every collection to a new item together. The two Check
 * methods add a required relationship row when it is missing, and CheckUpdateClientEvents also
 * rejects event setups that do not match what it expects.
 */
namespace Aras.Server.Core
{
    using CMF;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Item Type (meta-)object.
    /// </summary>
    internal class ItemType : ItemContext
    {
        /// <summary>
        /// The name of the type.
        /// </summary>
        public string Name
        {
            get { return Item.getProperty("name", string.Empty); }
            set { Item.setProperty("name", value); }
        }

        /// <summary>
        /// The sigular label of the type.
        /// </summary>
        public string Label
        {
            get { return Item.getProperty("label", string.Empty); }
            set { Item.setProperty("label", value); }
        }

        /// <summary>
        /// The plural label of the type.
        /// </summary>
        public string PluralLabel
        {
            get { return Item.getProperty("label_plural", string.Empty); }
            set { Item.setProperty("label_plural", value); }
        }

        public bool UseSourceAccess
        {
            // Stored as text. As with the other flags, Bool2String converts on write and
            // String2Bool on read.
            get { return MethodUtils.String2Bool(Item.getProperty("use_src_access", string.Empty)); }
            set { Item.setProperty("use_src_access", MethodUtils.Bool2String(value)); }
        }

        /// <summary>
        /// This options is mandatory for DocumentElementType of CMF.
        /// This means that there will be presened a special copy of part that allow
        /// copying other document parts into himself
        /// </summary>
        public bool EnforceDiscovery
        {
            get { return MethodUtils.String2Bool(Item.getProperty("enforce_discovery", string.Empty)); }
            set { Item.setProperty("enforce_discovery", MethodUtils.Bool2String(value)); }
        }

        /// <summary>
        /// This is a relationship type.
        /// </summary>
        public bool IsRelationship
        {
            get { return MethodUtils.String2Bool(Item.getProperty("is_relationship", string.Empty)); }
            set { Item.setProperty("is_relationship", MethodUtils.Bool2String(value)); }
        }

        public RelationshipItemCollection<Property, ItemType> Properties { get; }

        public RelationshipItemCollection<RelationshipType, ItemType> RelationshipTypes { get; }

        public RelationshipItemCollection<AllowedPermission, ItemType> Permissions { get; }

        public RelationshipItemCollection<CanAdd, ItemType> CanAdd { get; }

        public RelationshipItemCollection<ItemAction, ItemType> Actions { get; }

        /// <summary>
        /// Gets hether to show private fields to users with Administrator Identity.
        /// </summary>
        public bool AllowPrivatePermission
        {
            get { return MethodUtils.String2Bool(Item.getProperty("allow_private_permission", string.Empty)); }
            set { Item.setProperty("allow_private_permission", MethodUtils.Bool2String(value)); }
        }

        public RelationshipItemCollection<ClientEvent, ItemType> ClientEvents { get; }

        public ItemType()
            : base("ItemType")
        {
            // Each collection is given this instance and the relationship item type it holds.
            // RebindRecursive rebinds all six, so any new collection must be added there too.
            Properties = new RelationshipItemCollection<Property, ItemType>(this, "Property");
            RelationshipTypes = new RelationshipItemCollection<RelationshipType, ItemType>(this, "RelationshipType");
            Permissions = new RelationshipItemCollection<AllowedPermission, ItemType>(this, "Allowed Permission");
            CanAdd = new RelationshipItemCollection<CanAdd, ItemType>(this, "Can Add");
            ClientEvents = new RelationshipItemCollection<ClientEvent, ItemType>(this, "Client Event");
            Actions = new RelationshipItemCollection<ItemAction, ItemType>(this, "Item Action");
        }

        /// <summary>
        /// Properties, RelationshipTypes, Permissions, CanAdd, ClientEvents and Actions are rebound
        /// to the new item.
        /// </summary>
        public override void RebindRecursive(IOM.Item item)
        {
            // The base call replaces the item first, then each collection is rebound to the same
            // item.
            base.RebindRecursive(item);

            Properties.RebindRecursive(item);
            RelationshipTypes.RebindRecursive(item);
            Permissions.RebindRecursive(item);
            CanAdd.RebindRecursive(item);
            ClientEvents.RebindRecursive(item);
            Actions.RebindRecursive(item);
        }

        internal void CheckUpdateItemActions(ItemObjectContext context)
        {
            // Looks for an item action with a fixed related_id and adds one with action "add" only
            // if none is found, so calling it again adds no duplicate. The new row is created
            // through the passed context and only added to the collection here.
            ItemAction editAction = Actions.FirstOrDefault(a => a.RelatedId == "AC5F2546AF2145158A28047A54577D0A");
            if (editAction == null)
            {
                Actions.Add(context.New<ItemAction>("add", action => action.RelatedId = "AC5F2546AF2145158A28047A54577D0A"));
            }
        }

        internal void CheckUpdateClientEvents(ItemObjectContext context)
        {
            // Handles three cases. With no OnShowItem handler, one is added that points at the
            // cmf_OnShowContainer method. Exactly one handler whose method has that name is
            // accepted unchanged. Two or more handlers, or one that names another method, throw
            // ShowItemHandlerMismatchException.
            List<ClientEvent> onShowItemEvents = ClientEvents.Where(e => e.Event == "OnShowItem").ToList();
            if (onShowItemEvents.Count == 0)
            {
                ClientEvents.Add(context.New<ClientEvent>("add", a =>
                {
                    a.Event = "OnShowItem";
                    // The method is referenced through a get request by name, so the row points at
                    // an existing Method item rather than creating one.
                    a.Method = context.New<Method>("get", __ => __.Name = "cmf_OnShowContainer");
                }));
            }
            else if (onShowItemEvents.Count > 1 || onShowItemEvents[0].Method.Name != "cmf_OnShowContainer")
            {
                // Count > 1 is tested first, so onShowItemEvents[0] is read only when exactly one
                // handler exists.
                throw new ShowItemHandlerMismatchException();
            }
        }

        /// <summary>
        /// Serializable, with the standard set of constructors, including the protected
        /// serialization constructor.
        /// </summary>
        [Serializable]
        public class ShowItemHandlerMismatchException : Exception
        {
            protected ShowItemHandlerMismatchException(SerializationInfo serializationInfo,
                StreamingContext streamingContext)
                : base(serializationInfo, streamingContext)
            {
            }

            public ShowItemHandlerMismatchException()
                : base("Content Item Type must have method cmf_OnShowContainer as single OnShowItem event handler.")
            {
            }

            public ShowItemHandlerMismatchException(string message)
                : base(message)
            {
            }

            public ShowItemHandlerMismatchException(string message, Exception ex)
                : base(message, ex)
            {
            }
        }
    }
}
