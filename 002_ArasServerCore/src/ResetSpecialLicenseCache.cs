/*
 * Empties the SSVC license manager's cache and answers with an "ok" response message built from
 * the decoded SOAPACTION header; the input document is not read.
 */
using System.Xml;
using Aras.Server.Core.SoapActions;
using Aras.Server.SSVC;

namespace Aras.Server.Core;

internal class ResetSpecialLicenseCache : IInternalMethod
{
  private readonly IInnovatorContext _context;
  private readonly ISoapActionNameTransformer _soapActionNameTransformer;
  private readonly ISsvcLicenseManagerWithCache _ssvcLicenseManagerWithCache;

  public ResetSpecialLicenseCache(
    IInnovatorContext context,
    ISoapActionNameTransformer soapActionNameTransformer,
    ISsvcLicenseManagerWithCache ssvcLicenseManagerWithCache)
  {
    _context = context;
    _soapActionNameTransformer = soapActionNameTransformer;
    _ssvcLicenseManagerWithCache = ssvcLicenseManagerWithCache;
  }

  private void IInternalMethod_Main(XmlDocument outDom)
  {
	  // The cache is cleared before the reply is built, so "ok" is written only after ClearCache
	  // returns without throwing.
	  _ssvcLicenseManagerWithCache.ClearCache();

	  var decodedSoapAction = _context.GetDecodedHeader("SOAPACTION");
	  Soap.MakeResponseMessage(outDom, "ok", decodedSoapAction, _soapActionNameTransformer);
  }

  void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    this.IInternalMethod_Main(outDom);
  }
}
