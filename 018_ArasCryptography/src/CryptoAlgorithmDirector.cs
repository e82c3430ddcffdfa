/*
 * Hands a builder to its own Build step; the director keeps no state.
 */
namespace Aras.Cryptography
{
    internal sealed class CryptoAlgorithmDirector
    {
        public void Construct(ICryptoAlgorithmBuilder builder)
        {
            builder.Build();
        }
    }
}
