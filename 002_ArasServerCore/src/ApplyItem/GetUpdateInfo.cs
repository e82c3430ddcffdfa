/*
 * Handles the GetUpdateInfo item action by asking the version configuration to add an update
 * message to the output document.
 */
namespace Aras.Server.Core.ApplyItem;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

[ItemAction("GetUpdateInfo")]
internal sealed record GetUpdateInfo(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetUpdateInfoHandler(IVersionConfig versionConfig) : IActionHandler<GetUpdateInfo>
{
    public void Invoke(GetUpdateInfo action)
    {
        // The XPath selects Result under a SOAP Envelope and Body, matching each by local name in
        // either the SOAP envelope namespace or no namespace.
        versionConfig.IncludeUpdateMessageToDom(action.OutDom, "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");
    }
}
