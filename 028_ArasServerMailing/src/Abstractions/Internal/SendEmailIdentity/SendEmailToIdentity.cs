using System.Collections;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Mailing.Abstractions.Internal.SendEmailIdentity;

/// <summary>
/// Sends a message to every user of an identity (members of group identities included, each
/// identity once). SentIdentities is the set of identities already mailed in this send; callers
/// pass null to start a new send.
/// </summary>
internal sealed record SendEmailToIdentity(
        string ToIdentity,
        string Subject,
        string PlainBody,
        string HtmlBody,
        string FromUser,
        Hashtable SentIdentities)
    : IAction;

internal sealed class SendEmailToIdentityHandler : IActionHandler<SendEmailToIdentity>
{
    private readonly IEmail _email;

    public SendEmailToIdentityHandler(IEmail email)
    {
        _email = email;
    }

    public void Invoke(SendEmailToIdentity action)
    {
        _email.SendEmailToIdentity(action.ToIdentity, action.Subject, action.PlainBody, action.HtmlBody, action.FromUser);
    }
}
