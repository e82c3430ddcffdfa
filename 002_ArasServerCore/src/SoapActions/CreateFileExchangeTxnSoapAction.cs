/*
 * Maps the CreateFileExchangeTxn SOAP action onto IFileExchangeUtils.CreateFileExchangeTxn.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("CreateFileExchangeTxn")]
internal sealed class CreateFileExchangeTxnSoapAction : IActionHandler
{
    private readonly IFileExchangeUtils _fileExchangeUtils;

    public CreateFileExchangeTxnSoapAction(IFileExchangeUtils fileExchangeUtils)
    {
        _fileExchangeUtils = fileExchangeUtils;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // StartFileExchangeTxnSoapAction uses the same service, calling its start member instead.
        _fileExchangeUtils.CreateFileExchangeTxn(inDom, outDom);
    }
}
