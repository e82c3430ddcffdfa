// Stands in for the CryptoKey assembly, which holds the maker's RSA public key that licence files are
// checked with. That key can't be had, and no other key may take its place, so the stand-in has none:
// reading the key throws, CryptoManager can't decrypt, and every licence is refused.
using System;

namespace CryptoKey
{
    internal static class Provider
    {
        internal static string RsaPublicKeyXmlString =>
            throw new InvalidOperationException("The licence public key is not available.");
    }
}
