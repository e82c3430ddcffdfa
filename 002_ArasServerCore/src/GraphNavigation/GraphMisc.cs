/*
 * Declares a connector part type that adds an item type to the shared graph part type. It also
 * declares a generic base for node and connector definitions that pairs an id, a part type and a
 * view card id. Its helper lets subclasses wrap XML elements of one result document as items, with
 * one wrapper per element.
 */
using System.Collections.Generic;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.GraphNavigation
{
    internal class ConnectorType : GraphPartType
    {
        public ItemTypeInfo ItemType { get; }
        
        public ConnectorType(string id, string name, ItemTypeInfo itemType, string valueBuilderMethodId, 
            string keyBuilderMethodId, IList<TypeProperty> properties, IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod)
            : base(id, name, valueBuilderMethodId, keyBuilderMethodId, properties, methodTypeCompiler, cacheMethod)
        {
            ItemType = itemType;
        }
    }

    internal abstract class GraphPartDefinition<TypeT> where TypeT : GraphPartType
    {
        public string Id { get; }
        
        public TypeT TypeDefinition { get; }
        
        public string ViewCardId { get; }

        protected GraphPartDefinition(string id, TypeT type, string viewCardId)
        {
            Id = id;
            TypeDefinition = type;
            ViewCardId = viewCardId;
        }

        /// <summary>
        /// Keys on the element itself, so every request for the same node returns the same item; a
        /// new item shares domItem's document and points at node.
        /// </summary>
        protected static IOM.Item TryGetOrAdd(IDictionary<System.Xml.XmlElement, IOM.Item> itemsCache, IOM.Item domItem, System.Xml.XmlElement node)
        {
            if (!itemsCache.TryGetValue(node, out IOM.Item item))
            {
                item = domItem.newItem();
                item.dom = domItem.dom;
                item.node = node;
                itemsCache[node] = item;
            }
            return item;
        }
    }
}
