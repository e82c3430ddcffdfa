/*
 * Creates request senders that authenticate by impersonating a given user in a given database,
 * using the injected authenticator factory.
 */
using System;
using Aras.IOM.ServerExtensions.Authentication;

namespace Aras.Server.OAuth
{
    internal class RequestSenderFactory : IRequestSenderFactory
    {
        private readonly IAuthenticatorFactory _authenticatorFactory;

        public RequestSenderFactory(IAuthenticatorFactory authenticatorFactory)
        {
            // A null factory fails at construction instead of at the first sender request.
            _authenticatorFactory = authenticatorFactory ?? throw new ArgumentNullException(nameof(authenticatorFactory));
        }

        /// <summary>
        /// The explicit interface member forwards to the internal method, so both entry points
        /// build the same sender.
        /// </summary>
        IRequestSender IRequestSenderFactory.CreateImpersonateRequestSender(string userName, string database, string? initialToken)
        {
            return CreateImpersonateRequestSender(userName, database, initialToken);
        }

        internal IRequestSender CreateImpersonateRequestSender(string userName, string database, string? initialToken)
        {
            return new Aras.IOM.ServerExtensions.Authentication.AuthenticatedRequestSender(
                _authenticatorFactory.CreateImpersonateAuthenticator(userName, database, initialToken));
        }
    }
}
