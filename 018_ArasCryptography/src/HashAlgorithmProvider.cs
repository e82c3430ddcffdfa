/*
 * Each factory method returns a new hash object of its kind; nothing is cached or shared between
 * calls.
 */
namespace Aras.Cryptography
{
    internal sealed class HashAlgorithmProvider : IHashAlgorithmProvider
    {
        public IHashAlgorithm CreateSha256HashAlgorithm() => new Sha256HashAlgorithm();

        public IHashAlgorithm CreateXxHash32Algorithm() => new XxHash32Algorithm();

        public IHashAlgorithm CreateXxHash64Algorithm() => new XxHash64Algorithm();

        public IHashAlgorithm CreateCityHash128Algorithm() => new CityHash128Algorithm();
    }
}
