/*
 * Runs before xPropertyDefinitions are deleted: it looks up their cached PropertyInfo by the
 * deleted ids and stores the collection in request state under "deletedXPropDefinitionInfoList",
 * where XPropertyDefinitionAfterDelete picks it up to drop the columns.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal class XPropertyDefinitionBeforeDelete : IInternalMethod
    {
        private readonly ICacheXProperties _cacheXProperties;
        private readonly IContextState _requestState;

        // constructor.
        public XPropertyDefinitionBeforeDelete(ICacheXProperties cacheXProperties, IContextState requestState)
        {
            _cacheXProperties = cacheXProperties;
            _requestState = requestState;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var args = (OnBeforeDeleteEventArgs)eventData;
            // Captured before the delete runs, so the after-delete step still has the column
            // details to work from.
            ICollection<PropertyInfo> xPropInfoList = _cacheXProperties.GetXProperties(args.IdList).Values;
            _requestState.Add("deletedXPropDefinitionInfoList", xPropInfoList);
        }
    }
}
