/*
 * Runs the SSVC manager's license check, then its SecureMessageOnBeforeGet step on the request
 * document. The output document and the event data are ignored.
 */
#nullable enable

using System.Xml;

namespace Aras.Server.Core
{
  internal class SecureMessageOnBeforeGet : IInternalMethod
  {
    private readonly SSVC.ISSVCManager _ssvcManager;

    public SecureMessageOnBeforeGet(SSVC.ISSVCManager ssvcManager)
    {
      _ssvcManager = ssvcManager;
    }

    private void IInternalMethod_Main(XmlDocument inDom)
    {
      // Order matters: if the license check throws, the request never reaches the manager's hook.
      _ssvcManager.EnsureConsumeLicense();
      _ssvcManager.SecureMessageOnBeforeGet(inDom);
    }

    void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object? eventData)
    {
      IInternalMethod_Main(inDom);
    }
  }
}
