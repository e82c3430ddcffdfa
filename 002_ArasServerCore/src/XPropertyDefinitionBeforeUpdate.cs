/*
 * Runs before an xPropertyDefinition is updated: it reads the definition's current PropertyInfo
 * from the cache and stores it in request state under the item id, so
 * XPropertyDefinitionAfterUpdate can pass the old settings along with the new ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core
{
    internal class XPropertyDefinitionBeforeUpdate : IInternalMethod
    {
        private readonly ICacheXProperties _cacheXProperties;
        private readonly IContextState _requestState;

        // constructor. 
        public XPropertyDefinitionBeforeUpdate(ICacheXProperties cacheXProperties, IContextState requestState)
        {
            _cacheXProperties = cacheXProperties;
            _requestState = requestState;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var args = (OnBeforeUpdateEventArgs)eventData;
            // First() throws if the cache returns no entry for the id, which stops the update
            // here.
            PropertyInfo pi = _cacheXProperties.GetXProperties(new List<string> { args.Id }).First().Value;
            _requestState.Add(args.Id, pi);
        }
    }
}
