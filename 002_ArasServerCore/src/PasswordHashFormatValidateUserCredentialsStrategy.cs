/*
 * One link in a chain of credential validators. It checks that the submitted password already has
 * the format of the configured hash algorithm, then hands over to the next validator. A mismatch
 * stops the chain with IncompatiblePasswordHashAlgorithmException. A null password skips the check
 * and goes straight to the next link.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Authentication;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Aras.Server.Core
{
    internal class PasswordHashFormatValidateUserCredentialsStrategy : IValidateUserCredentialsStrategy
    {
        readonly BaseAuthenticateInfo _credentials;
        readonly PasswordHashAlgorithm _passwordHashAlgorithm;
        readonly IValidateUserCredentialsStrategy _nextValidateStrategy;
        readonly IErrorLookup _errorLookup;

        public PasswordHashFormatValidateUserCredentialsStrategy(
            BaseAuthenticateInfo credentials,
            PasswordHashAlgorithm passwordHashAlgorithm,
            IValidateUserCredentialsStrategy nextValidateStrategy,
            IErrorLookup errorLookup)
        {
            _credentials = credentials;
            _passwordHashAlgorithm = passwordHashAlgorithm;
            _nextValidateStrategy = nextValidateStrategy;
            _errorLookup = errorLookup;
        }

        public void Validate()
        {
            // Example: with SHA256 configured, a password in MD5 format fails IsHash and throws.
            // The message is the looked-up text formatted with the algorithm name.
            if (_credentials.UserPassword != null && !IsHash(_passwordHashAlgorithm.HashAlgorithmName, _credentials.UserPassword))
            {
                throw new IncompatiblePasswordHashAlgorithmException(_passwordHashAlgorithm, string.Format(
                    CultureInfo.InvariantCulture,
                    _errorLookup.Lookup("Aras.Server.Core.IncompatiblePasswordHashAlgorithmException"), _passwordHashAlgorithm.HashAlgorithmName));
            }

            _nextValidateStrategy.Validate();
        }

        internal static bool IsHash(string hashAlgorithmName, string value)
        {
            // Names match case-sensitively. Any name other than MD5 or SHA256 returns false, so
            // Validate then rejects every non-null password.
            return hashAlgorithmName switch
            {
                "MD5" => Aras.Cryptography.Hashes.Md5.IsHash(value),
                "SHA256" => Aras.Cryptography.Hashes.Sha256.IsHash(value),
                _ => false,
            };
        }
    }
}
