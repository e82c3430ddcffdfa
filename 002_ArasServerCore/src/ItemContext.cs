/*
 * Provides the base wrapper over an IOM item, plus the factory and the server operations used by
 * the typed wrappers. ItemObjectContext.New builds a wrapper with the parameterless constructor,
 * calls Initialize to attach the context and item, and then runs an initializer. Property getters
 * read the wrapped item on each call, and equality compares item IDs. The extension methods build
 * a request item of the wrapper's Type keyed by its ID, apply it, and call AssertItem, which
 * throws ItemErrorException on an error result.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Xml.Serialization;

    internal abstract class ItemContext
    {
        protected ItemContext(string typeName)
        {
            Type = typeName;
        }

        #region Framework code -------------------------------------------------------------
        /// <summary>
        /// ItemObjectContext.New calls this right after construction. Until it runs, Context and
        /// Item are null, so property getters would throw.
        /// </summary>
        internal void Initialize(ItemObjectContext context, IOM.Item item)
        {
            Context = context;
            Item = item;
        }

        internal ItemObjectContext Context { get; private set; }

        /// <summary>
        /// Taken from the item whenever Item is assigned, so it matches the item currently wrapped.
        /// </summary>
        protected IOM.Innovator Innovator { get; private set; }

        private IOM.Item _pItem;
        [XmlIgnore]
        public IOM.Item Item
        {
            get { return _pItem; }
            // Rejects null so that a wrapper never holds a missing item. Both Initialize and
            // RebindRecursive pass through here.
            private set     
            {
                if(value == null)
                {
                    throw new ArgumentNullException("value");
                }
                
                Innovator = value.getInnovator();
                _pItem = value;
            }
        }
        
        public string ID
        {
            get { return Item.getID(); }
            set { Item.setID(value); }
        }
        
        /// <summary>
        /// The item type name passed by each subclass constructor. The context uses it when
        /// creating new items, and the extension methods use it when building requests.
        /// </summary>
        public string Type { get; }
        #endregion ---------------------------------------------------------------

        // ****************************************************************************
        // All the main columns of the Item table that can by found for any Item Type
        // ****************************************************************************
        #region Item Table

        // *****************************************
        #region State, keyed_name, is_lockable

        /// <summary>
        /// Gets an Item current lifecycle status.
        /// </summary>
        public string State
        {
            get { return Item.getProperty("state", string.Empty); }
        }
        

        /// <summary>
        /// Gets an Item's keyed name, a string including some or all Item properties
        /// as defined by an Item Type's Keyed Name property.
        /// </summary>
        public string KeyedName
        {
            get { return Item.getProperty("keyed_name", string.Empty); }
        }

        #endregion

        // *****************************************
        #region Locking

        public bool IsLocked
        {
            // Any non-zero lock status counts as locked.
            get { return Item.getLockStatus() != 0; }
        }

        public LockStatus LockStatus
        {
            // Casts the raw lock status number straight to LockStatus; a value with no matching
            // member still casts without error.
            get { return (LockStatus)Item.getLockStatus(); }
        }
        
        #endregion

        // *****************************************
        #region Version properties

        public string ConfigID
        {
            get { return Item.getProperty("config_id", string.Empty); }
        }

        #endregion

        // *****************************************
        #region Indentification

        /// <summary>
        /// Gets a reference to the Identity of the user responsible
        /// for an Item or Item Type. May be NULL if the Identity 
        /// has been deleted.
        /// </summary>
        public string OwnedById
        {
            // Passing null as the default means a missing owner comes back as null, not as the
            // empty string most getters here return.
            get { return Item.getProperty("owned_by_id", null); }
            set { Item.setProperty("owned_by_id", value); }
        }

        /// <summary>
        /// Gets a reference to the Identity of the user responsible
        /// for an Item or Item Type. May be NULL if the Identity has 
        /// been deleted.
        /// </summary>
        public string CreatedById
        {
            get { return Item.getProperty("created_by_id", null); }
            set { Item.setProperty("created_by_id", value); }
        }
        #endregion

        #endregion

        /// <summary>
        /// Replaces the wrapped item in place and keeps this wrapper instance. Subclasses override
        /// it to rebind their child collections and to drop caches read from the old item.
        /// </summary>
        public virtual void RebindRecursive(IOM.Item item)
        {
            Item = item;
        }

        public static void AssertItem(IOM.Item item)
        {
            if (item.isError())
            {
                throw new ItemErrorException(item);
            }
        }

        public override int GetHashCode()
        {
            // Hashing and equality both use the ID. Two wrappers of the same item ID are therefore
            // equal, even when they are distinct objects or wrap different item instances.
            return ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return this == (ItemContext) obj;
        }
        
        public static bool operator ==(ItemContext a, ItemContext b)
        {
            // The same reference, including both null, is equal, and exactly one null is unequal.
            // Otherwise the IDs are compared as strings; for example, two wrappers with ID "A1"
            // are equal.
            if(ReferenceEquals(a, b))
            {
                return true;
            }
            
            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }

            return a.ID == b.ID;
        }

        public static bool operator !=(ItemContext a, ItemContext b)
        {
            return !(a == b);
        }
    }

    internal class ItemObjectContext
    {
        public ItemObjectContext(IOM.Innovator innovator)
        {
            Innovator = innovator;
        }

        public IOM.Innovator Innovator { get; }

        public T New<T>(IOM.Item item)
            where T : ItemContext, new()
        {
            return New<T>(item, _ => { });
        }

        public T New<T>(IOM.Item item, Action<T> objectInitializer)
            where T : ItemContext, new()
        {
            // Construction, binding and initialization happen in this order, so the initializer
            // can already use Item and Context.
            T newItem = new T();
            newItem.Initialize(this, item);
            objectInitializer(newItem);
            return newItem;
        }

        public T New<T>(string action, Action<T> objectInitializer)
            where T : ItemContext, new()
        {
            T newItem = new T();
            // The item is created from the wrapper's own Type with the given action. Callers
            // choose the kind of request, such as "add" or "get", without naming the type.
            newItem.Initialize(this, Innovator.newItem(newItem.Type, action));
            objectInitializer(newItem);
            return newItem;
        }
    }

    internal static class ItemContextOperations
    {
        public static TCopy ApplyCopy<TCopy>(this ItemContext itemContext) where TCopy : ItemContext
        {
            if(ReferenceEquals(itemContext, null))
            {
                throw new ArgumentNullException("itemContext");
            }
            
            // Requests a server-side copyAsNew of the stored item by ID. The applied result is
            // passed to a TCopy constructor that takes the result item.
            IOM.Item copyItem = itemContext.Context.Innovator.newItem(itemContext.Type, "copyAsNew");
            copyItem.setID(itemContext.ID);
            IOM.Item result = copyItem.apply();
            
            ItemContext.AssertItem(result);
            
            return (TCopy)Activator.CreateInstance(typeof(TCopy), new object[] { result });
        }

        public static void Lock(this ItemContext itemContext)
        {
            if(ReferenceEquals(itemContext, null))
            {
                throw new ArgumentNullException("itemContext");
            }
            
            // Sends a bare request with only the item's type and ID and the lock action, as Unlock
            // does with unlock. The wrapped item itself is not updated.
            IOM.Item item = itemContext.Context.Innovator.newItem(itemContext.Type, "lock");
            item.setID(itemContext.ID);
            ItemContext.AssertItem(item.apply());
        }

        public static void Unlock(this ItemContext itemContext)
        {
            if(ReferenceEquals(itemContext, null))
            {
                throw new ArgumentNullException("itemContext");
            }
            
            IOM.Item item = itemContext.Context.Innovator.newItem(itemContext.Type, "unlock");
            item.setID(itemContext.ID);
            ItemContext.AssertItem(item.apply());
        }

        public static void Promote(this ItemContext itemContext, string nextStatus)
        {
            if (ReferenceEquals(itemContext, null))
            {
                throw new ArgumentNullException("itemContext");
            }

            IOM.Item item = itemContext.Context.Innovator.newItem(itemContext.Type);
            item.setID(itemContext.ID);
            // Promotes the stored item to nextStatus with a fixed comment; only the type and ID
            // are sent.
            ItemContext.AssertItem(item.promote(nextStatus, "PromoteItem Affected item"));
        }

        public static void Apply(this ItemContext itemContext, string action)
        {
            if (ReferenceEquals(itemContext, null))
            {
                throw new ArgumentNullException("itemContext");
            }

            // Copies the wrapped item's AML into a fresh item, so setting the action does not
            // change the wrapped one. doGetItem 0 asks the server not to return the resulting
            // item.
            IOM.Item newItem = itemContext.Context.Innovator.newItem();
            newItem.loadAML(itemContext.Item.node.OuterXml);
            newItem.setAction(action);
            newItem.setAttribute("doGetItem", "0");
            ItemContext.AssertItem(newItem.apply());
        }

        public static void ApplyUpdate(this ItemContext itemContext, params string[] propertyNames)
        {
            if (ReferenceEquals(itemContext, null))
            {
                throw new ArgumentNullException("itemContext");
            }

            if (ReferenceEquals(propertyNames, null))
            {
                throw new ArgumentNullException("propertyNames");
            }

            // Sends an update that carries only the named properties, copied from the wrapped
            // item, so no other local changes are sent; an empty list sends an update with no
            // properties. version 0 keeps the update from creating a new generation.
            IOM.Item newItem = itemContext.Context.Innovator.newItem(itemContext.Type);
            newItem.setAction("update");
            newItem.setAttribute("doGetItem", "0");
            newItem.setAttribute("version", "0");
            newItem.setID(itemContext.ID);

            foreach (string propertyName in propertyNames)
            {
                newItem.setProperty(propertyName, itemContext.Item.getProperty(propertyName, string.Empty));
            }

            ItemContext.AssertItem(newItem.apply());
        }

        public static T Apply<T>(this ItemContext itemContext, string action) where T : ItemContext, new()
        {
            if (ReferenceEquals(itemContext, null))
            {
                throw new ArgumentNullException("itemContext");
            }

            // Unlike Apply, this sets the action on the wrapped item itself and applies it. It
            // returns a new wrapper of type T over the server's result.
            itemContext.Item.setAction(action);
            IOM.Item result = itemContext.Item.apply();
            ItemContext.AssertItem(result);
            return itemContext.Context.New<T>(result);
        }

        public static T Version<T>(this ItemContext itemContext) where T : ItemContext, new()
        {
            return Version<T>(itemContext, (sourceItem, versionItem) => { });
        }

        public static T Version<T>(this ItemContext itemContext, Action<T, T> initialize) where T : ItemContext, new()
        {
            if (ReferenceEquals(itemContext, null))
            {
                throw new ArgumentNullException("itemContext");
            }

            if (ReferenceEquals(initialize, null))
            {
                throw new ArgumentNullException("initialize");
            }

            // Builds a version request for this item's ID and lets initialize copy values from the
            // source wrapper into the new one before applying. The source is cast to T, so this
            // throws if this wrapper is not a T.
            IOM.Item versionItem = itemContext.Context.Innovator.newItem(itemContext.Type, "version");
            versionItem.setID(itemContext.ID);
            T versionT = itemContext.Context.New<T>(versionItem);
            initialize((T)itemContext, versionT);
            return versionT.Apply<T>("version");
        }

        public static T GetLatestGeneration<T>(this T itemContext) where T : ItemContext, new()    
        {
            // Looks up the generation of this item's config_id that is flagged is_current, and
            // wraps the result.
            IOM.Item item = itemContext.Context.Innovator.newItem(itemContext.Type, "get");
            item.setProperty("config_id", itemContext.ConfigID);
            item.setProperty("is_current", MethodUtils.Bool2String(true));
            item = item.apply();
            ItemContext.AssertItem(item);
            return itemContext.Context.New<T>(item);
        }
    }
}
