/*
 * Declares two SOAP actions, GenerateNewGUID and GenerateNewGUIDEx, each with its own handler over
 * an injected GUID service.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions;

[SoapAction("GenerateNewGUID")]
internal sealed record GenerateNewGUID(XmlDocument InDom, XmlDocument OutDom) : IAction;

[SoapAction("GenerateNewGUIDEx")]
internal sealed record GenerateNewGUIDEx(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GenerateNewGUIDHandler(ISoapGuid soapGuid) : IActionHandler<GenerateNewGUID>
{
    private readonly ISoapGuid _soapGuid = soapGuid;

    public void Invoke(GenerateNewGUID action)
    {
        // This plain variant passes only the output document, so nothing from the request is read.
        _soapGuid.GenerateNewGuid(action.OutDom);
    }
}

internal sealed class GenerateNewGUIDExHandler(ISoapGuid soapGuid) : IActionHandler<GenerateNewGUIDEx>
{
    private readonly ISoapGuid _soapGuid = soapGuid;

    public void Invoke(GenerateNewGUIDEx action)
    {
        // Unlike the plain variant, this one also passes on the request document.
        _soapGuid.GenerateNewGuidEx(action.InDom, action.OutDom);
    }
}
