using System.Xml;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Handles <c>processfiletransferresult</c> action.
/// This action is used to process the result of file transfer between server and client.
/// </summary>
/// <param name="InDom"><see cref="XmlDocument"/> containing the processfiletransfer soap envelope</param>
/// <param name="OutDom"><see cref="XmlDocument"/> to receive the response</param>
[SoapAction("processfiletransferresult")]
internal sealed record ProcessFileTransferResult(XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Handles the <see cref="ProcessFileTransferResult"/> action
/// </summary>
internal sealed class ProcessFileTransferResultHandler : IActionHandler<ProcessFileTransferResult>
{
    private readonly IFileTransferResultModule _fileTransferResultModule;

    public ProcessFileTransferResultHandler(IFileTransferResultModule fileTransferResultModule)
    {
        _fileTransferResultModule = fileTransferResultModule;
    }

    /// <inheritdoc />
    public void Invoke(ProcessFileTransferResult action)
    {
        // The processor is chosen from the request envelope, so the input document decides which
        // kind of transfer result is handled; only the output document is passed on to it.
        IFileTransferResultProcessor processor = _fileTransferResultModule.GetFileTransferResultProcessor(action.InDom);
        // Whatever processor the module returned writes its reply into the output document; this
        // handler adds nothing of its own.
        processor.Process(action.OutDom);
    }
}
