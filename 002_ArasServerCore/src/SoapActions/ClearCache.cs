/*
 * Handles the ClearCache SOAP action, which is flagged for a security check: the handler asks the
 * cache service to clear all server caches, then writes an Ok response.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions;

[SoapAction("ClearCache", CheckSecurity = true)]
internal sealed record ClearCache(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ClearCacheHandler(
    ICache cache,
    IInnovatorContext contextII,
    ISoapActionNameTransformer soapActionNameTransformer) : IActionHandler<ClearCache>
{
    private readonly ICache _cache = cache;
    private readonly IInnovatorContext _contextII = contextII;
    private readonly ISoapActionNameTransformer _soapActionNameTransformer = soapActionNameTransformer;

    public void Invoke(ClearCache action)
    {
        _cache.ClearAllServerCaches();
        // This runs only after the clear returns, and it passes the decoded SOAPACTION header and
        // the name transformer along with the status.
        Soap.MakeResponseMessage(action.OutDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
    }
}
