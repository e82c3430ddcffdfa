/*
 * Completes a delete of xPropertyDefinitions. It reads the PropertyInfo collection that
 * XPropertyDefinitionBeforeDelete stored in request state under "deletedXPropDefinitionInfoList",
 * has the xProperties service drop the physical columns, then removes the entry, so the
 * before-delete step must run first in the same request.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Server method that is executed after deleting xpropertyDefinitions.
    /// </summary>
    internal class XPropertyDefinitionAfterDelete : IInternalMethod
    {
        private readonly IContextState _requestState;
        private readonly IXProperties _xProperties;

        // constructor.
        public XPropertyDefinitionAfterDelete(IContextState requestState, IXProperties xProperties)
        {
            _requestState = requestState;
            _xProperties = xProperties;
        }

        public void Main(System.Xml.XmlDocument inDom, System.Xml.XmlDocument outDom, object eventData)
        {
            // The key and the cast to ICollection of PropertyInfo must match what the
            // before-delete handler stores.
            var propertyInfoList = (ICollection<PropertyInfo>)_requestState["deletedXPropDefinitionInfoList"];

            // deletes physical columns in the table.
            _xProperties.DeleteXPropDefinition(propertyInfoList);
            _requestState.Remove("deletedXPropDefinitionInfoList");
        }
    }
}
