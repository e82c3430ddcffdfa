/*
 * Represents a list whose list-item elements are tracked in an ordered _items collection, separate
 * from the general child list. Items add and remove themselves through ListItemDocumentElement's
 * Parent setter. RegisterItem places each item after the last list item that precedes it among the
 * children, and OnChange renumbers all indexes when not parsing. On construction the list takes
 * its item element name from the first existing item or from the factory's schema, and may seed a
 * number of empty items. AddItem and RemoveItem go through InsertChild and RemoveChild, so
 * registration follows the normal child path.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.TDF.Base
{
    public class ListDocumentElement : DocumentSchemaElement
    {
        #region Fields
      
        private readonly List<ListItemDocumentElement> _items = new List<ListItemDocumentElement>();
        /// <summary>
        /// Stays 0 unless a positive count is passed, so zero or negative counts seed no items.
        /// </summary>
        private readonly int _defaultItemsCount;
        private string _itemElementName;
        #endregion

        #region Properties

        public IList<ListItemDocumentElement> Items
        {
            get { return _items; }
        }
        public int ItemCount
        {
            get { return _items.Count; }
        }

        #endregion

        #region Constructors

        public ListDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
            : this(factory, elementOrigin, 0)
        {}

        public ListDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin, int requiredItemsCount)
            : base(factory, elementOrigin)
        {
            if (requiredItemsCount > 0)
            {
                _defaultItemsCount = requiredItemsCount;
            }
            Initialize();
        }
        #endregion

        #region Methods

        protected void Initialize()
        {
            // Items already registered while the base constructor parsed make the list take its
            // item name from the first one, and no default items are added.
            if (ItemCount > 0)
            {
                var itemElement = Items[0];
                _itemElementName = itemElement.NodeName;
                return;
            }

            // Takes the first list-item name the schema allows. If there is none, _itemElementName
            // stays null and no items are seeded.
            string[] itemElementNames =
                Factory.GetExpectedChildNames(this, SchemaNodeDataTypes.ListItem);
            if (itemElementNames.Length > 0)
            {
                _itemElementName = itemElementNames[0];
                if (_defaultItemsCount > 0)
                {
                    // One origin is built and cloned for each item. For example, a count of 3
                    // appends three copies; ParseOrigin then turns them into elements, and
                    // OnChange numbers them 0, 1 and 2.
                    var itemBasicOrigin = Factory.ConstructElementOrigin(_itemElementName);
                    for (int i = 0; i < _defaultItemsCount; i++)
                    {
                        Origin.AppendChild(itemBasicOrigin.Clone());
                    }
                    ParseOrigin();
                    OnChange();
                }
            }
        }

        public override void OnChange()
        {
            // Skipped while parsing. During a parse, items get their Index from RegisterItem as
            // they attach.
            if (!IsParsing)
            {
                RefreshIndexes();
            }  
        }

        public override void ClearChilds()
        {
            base.ClearChilds();
            // _items is cleared as well, so it keeps no elements that are no longer children.
            _items.Clear();
        }

        protected void RefreshIndexes()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].Index = i;
            }
        }

        public void RegisterItem(DocumentSchemaElement targetElement)
        {
            var listItemElement = targetElement as ListItemDocumentElement;
            
            // Accepts only items whose List already points here; the item's Parent setter assigns
            // List before calling this method.
            if (listItemElement != null && listItemElement.List == this)
            {
                if (!_items.Contains(listItemElement))
                {
                    var previousIndex = -1;
                    // Scans direct children up to the new item and remembers the index of the last
                    // list item before it. For children [para, item0, item1, new], previousIndex
                    // ends at 1, so the new item goes in at 2. Later items keep their old Index
                    // until RefreshIndexes runs.
                    for (var i = 0; i < Childs.Count; i++)
                    {
                        var child = Childs[i];
                        if (child == listItemElement)
                        {
                            break;
                        }

                        if (child.SchemaType.HasFlag(SchemaNodeDataTypes.ListItem))
                        {
                            previousIndex = (child as ListItemDocumentElement).Index;
                        }
                    }

                    _items.Insert(previousIndex + 1, listItemElement);
                    listItemElement.Index = previousIndex + 1;
                }
            }
        }

        public void UnregisterItem(DocumentSchemaElement targetElement)
        {
            var listItemElement = targetElement as ListItemDocumentElement;
            if (listItemElement != null && listItemElement.List == this)
            {
                _items.Remove(listItemElement);
                // An Index of -1 marks an item that belongs to no list.
                listItemElement.Index = -1;
            }
        }

        public void AddItem()
        {
            AddItem(ItemCount);
        }

        public void AddItem(int itemIndex)
        {
            // itemIndex is passed to InsertChild as a position among all children, not among
            // Items.
            var newItem = Factory.ConstructElementOrigin(_itemElementName);
            InsertChild(Factory.NewElement(newItem), itemIndex);
        }

        public void RemoveItem()
        {
            RemoveItem(ItemCount - 1);
        }

        public void RemoveItem(int itemIndex)
        {
            // Out-of-range indexes are ignored. On an empty list, RemoveItem() passes -1 and does
            // nothing.
            if (itemIndex >= 0 && itemIndex < ItemCount)
            {
                RemoveChild(Items[itemIndex]);
            }
        }

        public string ListType
        {
            get { return GetAttribute("type"); }

            set
            {
                // Only these three values are stored. Anything else, including null, removes the
                // type attribute.
                if (value == "alpha" || value == "bullet" || value == "numeric")
                {
                    SetAttribute("type", value);
                }
                else
                {
                    RemoveAttribute("type");
                }
            }
        }

        #endregion
    }
}
