using System.Net.Mail;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Mailing.Abstractions.Internal.SetupSmtpSendMail;

/// <summary>
/// Sends a prepared message through the SMTP server the server settings name. With
/// IgnoreSmtpException a failing SMTP server does not fail the caller.
/// </summary>
internal sealed record SetupSmtpToSendMail(MailMessage Message, bool IgnoreSmtpException) : IAction;

internal sealed class SetupSmtpToSendMailHandler : IActionHandler<SetupSmtpToSendMail>
{
    private readonly IEmail _email;

    public SetupSmtpToSendMailHandler(IEmail email)
    {
        _email = email;
    }

    public void Invoke(SetupSmtpToSendMail action)
    {
        _email.SetupSmtpMailServerAndSend(action.Message, action.IgnoreSmtpException);
    }
}
