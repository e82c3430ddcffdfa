using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Mailing.Abstractions.ApplyItem;

/// <summary>
/// The "Send Email" request of an item: sends the e-mail the request names to its identity and
/// writes the result into ResponseDom.
/// </summary>
internal sealed record SendEmail(XmlDocument ItemDom, XmlDocument ResponseDom) : IAction;

internal sealed class SendEmailHandler : IActionHandler<SendEmail>
{
    private readonly IEmail _email;

    public SendEmailHandler(IEmail email)
    {
        _email = email;
    }

    public void Invoke(SendEmail action)
    {
        _email.SendEmailExternalImplementation(action.ItemDom, action.ResponseDom);
    }
}
