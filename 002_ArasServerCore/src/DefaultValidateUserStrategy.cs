using Aras.Server.Core.Abstractions.Internal;
using System.Globalization;

namespace Aras.Server.Core
{
    /// <summary>
    /// Checks credentials against the database without account lockout: a failed login is only
    /// refused, nothing is counted.
    /// </summary>
    internal class DefaultValidateUserStrategy : IValidateUserCredentialsStrategy
    {
        readonly Abstractions.Internal.IVariables _variables;
        readonly IErrorLookup _errorLookup;
        readonly string _loginName;
        readonly string _password;
        readonly string _authenticationType;

        internal DefaultValidateUserStrategy(
            Abstractions.Internal.IVariables variables,
            IErrorLookup errorLookup,
            string loginName,
            string password,
            string authenticationType)
        {
            _variables = variables;
            _errorLookup = errorLookup;
            _loginName = loginName;
            _password = password;
            _authenticationType = authenticationType;
        }

        public void Validate()
        {
            // On success the user info is stored by the same call.
            if (!_variables.ValidateAndSetUserInfo(_loginName, _password, _authenticationType))
            {
                throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture,
                    _errorLookup.Lookup("Aras.Server.Core.AuthenticationFailedException"), _loginName));
            }
        }
    }
}
