namespace Aras.Server.Core
{
    /// <summary>
    /// The algorithm a client hashes a password with before sending it. Its name ("MD5" or
    /// "SHA256", see HashAlgorithmName) is reported to clients and selects the format check on
    /// sign-in.
    /// </summary>
    internal sealed class PasswordHashAlgorithm
    {
        internal PasswordHashAlgorithm(string hashAlgorithmName)
        {
            HashAlgorithmName = hashAlgorithmName;
        }

        public string HashAlgorithmName { get; }
    }
}
