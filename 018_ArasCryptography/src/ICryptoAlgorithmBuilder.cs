namespace Aras.Cryptography
{
    /// <summary>
    /// A builder that CryptoAlgorithmDirector runs to make its algorithm ready.
    /// </summary>
    internal interface ICryptoAlgorithmBuilder
    {
        void Build();
    }
}
