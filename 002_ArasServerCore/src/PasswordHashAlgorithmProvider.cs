using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Interfaces;

namespace Aras.Server.Core
{
    /// <summary>
    /// MD5 is not an approved algorithm in FIPS mode, so there passwords are hashed with SHA-256;
    /// otherwise with MD5.
    /// </summary>
    internal class PasswordHashAlgorithmProvider : IPasswordHashAlgorithmProvider
    {
        private readonly IFipsInfo _fipsInfo;

        public PasswordHashAlgorithmProvider(IFipsInfo fipsInfo)
        {
            _fipsInfo = fipsInfo;
        }

        public PasswordHashAlgorithm GetPasswordHashAlgorithm()
        {
            return new PasswordHashAlgorithm(_fipsInfo.IsFipsMode ? HashAlgorithmName.Sha256 : HashAlgorithmName.Md5);
        }
    }
}
