/*
 * Creates an IRequestSender for impersonation from a user name, a database and an initial token.
 */
using Aras.IOM.ServerExtensions.Authentication;

namespace Aras.Server.OAuth
{
    internal interface IRequestSenderFactory
    {
        IRequestSender CreateImpersonateRequestSender(string userName, string database, string initialToken);
    }
}
