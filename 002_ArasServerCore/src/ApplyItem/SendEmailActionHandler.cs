/*
 * Handles the EmailItem apply action by passing the request and response documents unchanged to
 * the injected email service, which writes its result into outDom.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem
{
  [ItemAction("EmailItem")]
  internal sealed class SendEmailActionHandler : IActionHandler
  {
    private readonly IEmail _email;

    public SendEmailActionHandler(IEmail email)
    {
      _email = email;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      _email.SendEmailExternalImplementation(inDom, outDom);
    }
  }
}
