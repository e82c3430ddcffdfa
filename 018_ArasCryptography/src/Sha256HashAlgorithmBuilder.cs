/*
 * Returns a new SHA-256 hash object on each Build call, with no shared state.
 */
namespace Aras.Cryptography
{
    internal sealed class Sha256HashAlgorithmBuilder
    {
        public IHashAlgorithm Build()
        {
            return new Sha256HashAlgorithm();
        }
    }
}
