using System;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Authenticate;
using Aras.Server.Core.Authentication;

namespace Aras.Server.Core
{
    /// <summary>
    /// Logs a request's user on. A session already started for the same credentials only records
    /// its activity; otherwise the credentials are checked, the licence is checked and a new
    /// session is started. Each step is an action, and a refused step throws.
    /// </summary>
    internal class AuthenticateInternal : IAuthenticateInternal
    {
        private readonly IActionProcessor _actionProcessor;
        private readonly IInnovatorContext _context;
        private readonly ILogonUserInfo _logonUserInfo;

        public AuthenticateInternal(IActionProcessor actionProcessor, IInnovatorContext context, ILogonUserInfo logonUserInfo)
        {
            _actionProcessor = actionProcessor;
            _context = context;
            _logonUserInfo = logonUserInfo;
        }

        public void Authenticate(BaseAuthenticateInfo authenticateInfo, PerformAuthenticationOptions options)
        {
            var arasSessionId = _context.Session.ArasSessionId;
            // A validate-user request always logs on anew, so the client gets a fresh session.
            if (arasSessionId != null && !options.IsValidateUserAction && IsSessionUser(authenticateInfo))
            {
                _actionProcessor.Process(new SetLastActivityTime(arasSessionId));
                return;
            }

            _actionProcessor.Process(new ValidateUserCredentials(authenticateInfo));
            _actionProcessor.Process(new CheckIdentitiesList(authenticateInfo));
            if (!options.IgnorePasswordExpiring)
            {
                _actionProcessor.Process(new ExpirePassword());
            }

            if (_actionProcessor.Process(new CheckConcurrentLicenseNeeded()))
            {
                _actionProcessor.Process(new CheckConcurrentLicenseCount());
            }

            // Changing a password checks the old one but starts no session of its own.
            _actionProcessor.Process(new InitializeNewSession(!options.IsChangeUserPasswordAction, authenticateInfo));
            _actionProcessor.Process(new UpdateUserLastLoginDate(options));
        }

        /// <summary>
        /// The session's user was logged on with these same credentials.
        /// </summary>
        private bool IsSessionUser(BaseAuthenticateInfo authenticateInfo)
        {
            return _logonUserInfo.ArasUserId != null
                && string.Equals(_logonUserInfo.ArasUser, authenticateInfo.UserName, StringComparison.Ordinal)
                && string.Equals(_logonUserInfo.ArasUserPassword, authenticateInfo.UserPassword, StringComparison.Ordinal);
        }
    }
}
