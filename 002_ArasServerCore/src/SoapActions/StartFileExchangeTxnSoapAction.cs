/*
 * Maps the StartFileExchangeTxn SOAP action onto IFileExchangeUtils.StartFileExchangeTxn.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("StartFileExchangeTxn")]
internal sealed class StartFileExchangeTxnSoapAction : IActionHandler
{
    private readonly IFileExchangeUtils _fileExchangeUtils;

    public StartFileExchangeTxnSoapAction(IFileExchangeUtils fileExchangeUtils)
    {
        _fileExchangeUtils = fileExchangeUtils;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // CreateFileExchangeTxnSoapAction uses the same service, calling its create member
        // instead.
        _fileExchangeUtils.StartFileExchangeTxn(inDom, outDom);
    }
}
