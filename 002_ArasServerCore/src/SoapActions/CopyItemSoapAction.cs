/*
 * Runs the CopyItem SOAP action by forwarding both documents to IExportImport.CopyItem, the same
 * module CopyItem2InternalSoapAction uses through a different method.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(actionName: Name)]
    internal sealed class CopyItemSoapAction : ISoapActionHandler
    {
        private const string Name = "CopyItem";
        /// <summary>
        /// Injected by the container; one handler instance per lifetime scope.
        /// </summary>
        private readonly IExportImport _exportImport;

        public CopyItemSoapAction(IExportImport exportImport)
        {
            _exportImport = exportImport;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _exportImport.CopyItem(inDom, outDom);
        }
    }
}
