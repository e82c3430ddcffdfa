/*
 * Runs the CopyItem2Internal SOAP action by forwarding both documents to
 * IExportImport.CopyItem2Internal.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// Registration keys the handler by Name only; the "copyitem2" alias is handed to
    /// SoapActionsRegistry along with the rest of the attribute.
    /// </summary>
    [SoapAction(actionName: Name, Alias = "copyitem2")]
    internal sealed class CopyItem2InternalSoapAction : ISoapActionHandler
    {
        private const string Name = "CopyItem2Internal";
        private readonly IExportImport _exportImport;

        public CopyItem2InternalSoapAction(IExportImport exportImport)
        {
            _exportImport = exportImport;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _exportImport.CopyItem2Internal(inDom, outDom);
        }
    }
}
