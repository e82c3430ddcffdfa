/*
 * Runs after links between ItemTypes and xPropertyDefinitions are deleted. It takes the map that
 * XPropertyToItemTypeBeforeDelete stored under the comma-joined deleted ids, removes it from
 * request state, and calls the xProperties service once for each source ItemType id and each
 * PropertyInfo recorded for it.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Server method that executed after deleting xpropertyToItemType.
    /// </summary>
    internal class XPropertyToItemTypeAfterDelete : IInternalMethod
    {
        private readonly IContextState _requestState;
        private readonly IXProperties _xProperties;

        // constructor.
        public XPropertyToItemTypeAfterDelete(IContextState requestState, IXProperties xProperties)
        {
            _requestState = requestState;
            _xProperties = xProperties;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var args = (OnAfterDeleteEventArgs)eventData;
            // The key must be built exactly as in the before-delete handler, with the same ids in
            // the same order, e.g. ids a and b give "a,b".
            string id = string.Join(",", args.IdList);
            var sourceIdAndRelatedProperty = (Dictionary<string, List<PropertyInfo>>)_requestState[id];
            _requestState.Remove(id);

            foreach (string sourceId in sourceIdAndRelatedProperty.Keys)
            {
                foreach (PropertyInfo relatedProperty in sourceIdAndRelatedProperty[sourceId])
                    _xProperties.XPropertyToItemTypeAfterDelete(sourceId, relatedProperty);
            }
        }
    }
}
