/*
 * Handles the processfiletransferresult SOAP action in two steps: it picks a processor for the
 * request, then lets that processor write the response.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("processfiletransferresult")]
internal sealed class ProcessFileTransferResultSoapAction : IActionHandler
{
    private readonly IFileTransferResultModule _fileTransferResultModule;

    public ProcessFileTransferResultSoapAction(IFileTransferResultModule fileTransferResultModule)
    {
        _fileTransferResultModule = fileTransferResultModule;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // The processor is chosen from inDom; Process receives only outDom, so the request reaches
        // it solely through that selection.
        _fileTransferResultModule
            .GetFileTransferResultProcessor(inDom)
            .Process(outDom);
    }
}
