/*
 * Adds update information to the response at a fixed place in the SOAP envelope.
 */
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("GetUpdateInfo")]
internal sealed class GetUpdateInfoActionHandler : IActionHandler
{
    private readonly IVersionConfig _versionConfig;

    public GetUpdateInfoActionHandler(IVersionConfig versionConfig)
    {
        _versionConfig = versionConfig;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // inDom is not read. The format puts the Envelope/Body path in front of /Result, giving a
        // Result element under a Body under an Envelope. Each step is matched by local name, in
        // either the SOAP envelope namespace or no namespace.
        _versionConfig.IncludeUpdateMessageToDom(
            outDom,
            string.Format(CultureInfo.InvariantCulture, "{0}/Result", "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]"));
    }
}
