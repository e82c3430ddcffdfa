/*
 * Handles the RebuildView SOAP action by forwarding both documents unchanged to the form service,
 * which writes its result into outDom.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("RebuildView")]
  internal sealed class RebuildViewSoapAction : IActionHandler
  {
    private readonly IForm _form;

    public RebuildViewSoapAction(IForm form)
    {
      _form = form;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      _form.RebuildViewInternal(inDom, outDom);
    }
  }
}
