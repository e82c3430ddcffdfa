/*
 * Maps the LogOff SOAP action onto ILogoffModule.Logoff.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("LogOff")]
internal sealed class LogOffSoapAction : IActionHandler
{
    private readonly ILogoffModule _logoffModule;

    public LogOffSoapAction(ILogoffModule logoffModule)
    {
        _logoffModule = logoffModule;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // The request and response documents pass through unchanged.
        _logoffModule.Logoff(inDom, outDom);
    }
}
