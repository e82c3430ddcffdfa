/*
 * For every item matching the request's criteria, applies the request's relationships to that item
 * and returns a result listing the ids processed. The request item is reused: item-typed
 * properties named in it are resolved first through GetRelId, and its id is then overwritten for
 * each item before ApplyItemRelationships. The first fault stops the loop and becomes the
 * response.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Text;
using System.Xml;

namespace Aras.Server.Core
{
    internal class SkipItemModule : ISkipItemModule
    {
        private readonly IApplyItem _applyItem;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;

        public SkipItemModule(IApplyItem applyItem, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IErrorLookup errorLookup, IGetItem getItem)
        {
            _applyItem = applyItem;
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _errorLookup = errorLookup;
            _getItem = getItem;
        }

        public void SkipItem(XmlDocument inDom, XmlDocument outDom)
        {
            var requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            var itemTypeInfo = _cacheItemType.GetItemType(requestItem);
            var itemType = itemTypeInfo.Name;
            var itemTypeId = itemTypeInfo.Id;

            // outDom is cleared before any work, so the caller gets only what this method writes.
            outDom.RemoveAll();

            // Ids are resolved once from the original criteria, before the loop rewrites the
            // request's id.
            string[] ids = _getItem.GetItemIdsByItemCriteria(requestItem, itemTypeInfo);

            // cache Relationships between relationship properties and data properties
            var properties = itemTypeInfo.GetProperties(_cacheProperties);
            // Builds an XPath union of item-typed property names, e.g. 'a | b | ', which the trim
            // of three characters below turns into 'a | b'.
            var relationshipPropertyNames = new StringBuilder();
            foreach (var property in properties)
            {
                if (property.DataType == InnovatorDataType.item_)
                {
                    relationshipPropertyNames.Append(property.Name);
                    relationshipPropertyNames.Append(" | ");
                }
            }

            // parse criteria: check to which relationship names refer to
            foreach (XmlNode openedPropertyNode in requestItem.SelectNodes(relationshipPropertyNames.ToString(0, relationshipPropertyNames.Length - 3)))
            {
                // Each request child named after an item-typed property is passed to GetRelId by
                // its local name.
                _getItem.GetRelId(requestItem, openedPropertyNode.LocalName);
            }

            // One inner document is reused for every item.
            var innerOutDom = BaseXml.CreateNewXMLDocument();
            var resultNode = Soap.MakeBordersImplementation(outDom);
            // Template element: only its id changes per pass, and the result gets a copy of it, so
            // earlier entries keep their own id.
            var itemNode = outDom.CreateElement("Item");
            itemNode.SetAttribute("type", itemType);
            itemNode.SetAttribute("typeId", itemTypeId);

            foreach (string idForModification in ids)
            {
                requestItem.SetAttribute("id", idForModification);

                // add new ID into result
                itemNode.SetAttribute("id", idForModification);

                _applyItem.ApplyItemRelationships(requestItem, innerOutDom, false);

                // On a fault the inner document is copied into outDom and the method returns, so
                // later ids are not processed.
                if (Soap.HasAnyFault(innerOutDom))
                {
                    BaseXml.CopyXmlDocument(outDom, innerOutDom);
                    return;
                }

                // CloneNode(false) copies the element with its type, typeId and id attributes but
                // no children; ids A then B give two Item elements in that order.
                resultNode.AppendChild(itemNode.CloneNode(false));
            }
        }
    }
}
