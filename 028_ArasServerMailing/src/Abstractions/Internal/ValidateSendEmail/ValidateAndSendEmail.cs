using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Mailing.Abstractions.Internal.ValidateSendEmail;

/// <summary>
/// Checks the e-mail message item and sends it about Item to the identity; faults go into
/// ResponseDom.
/// </summary>
internal sealed record ValidateAndSendEmail(XmlElement Item, XmlElement Email, string IdentityName, XmlDocument ResponseDom) : IAction;

internal sealed class ValidateAndSendEmailHandler : IActionHandler<ValidateAndSendEmail>
{
    private readonly IEmail _email;

    public ValidateAndSendEmailHandler(IEmail email)
    {
        _email = email;
    }

    public void Invoke(ValidateAndSendEmail action)
    {
        _email.SendEmailExInternal(action.Item, action.Email, action.IdentityName, action.ResponseDom);
    }
}
