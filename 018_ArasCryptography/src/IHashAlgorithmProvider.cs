namespace Aras.Cryptography
{
    /// <summary>
    /// Creates the hash algorithms the server uses for ids, file and text fingerprints.
    /// </summary>
    internal interface IHashAlgorithmProvider
    {
        IHashAlgorithm CreateSha256HashAlgorithm();

        IHashAlgorithm CreateXxHash32Algorithm();

        IHashAlgorithm CreateXxHash64Algorithm();

        IHashAlgorithm CreateCityHash128Algorithm();
    }
}
