/*
 * Checks that an update record's content carries a valid RSA SHA-1 signature over its UTF-8 bytes.
 */
namespace Aras.Common.Cryptography
{
    using Aras.Cryptography;
    using Aras.Common.Service;
    using System;
    using System.Text;

    internal class UpdateInfoCryptoHelper
    {
        private UpdateInfoCryptoHelper()
        {
        }

        internal static bool Verify(UpdateInfo info)
        {
            // A null or empty signature returns false instead of throwing, while invalid base64
            // makes Convert.FromBase64String throw.
            if (string.IsNullOrEmpty(info.signature))
            {
                return false;
            }

            var signature = Convert.FromBase64String(info.signature);
            var content = Encoding.UTF8.GetBytes(info.content);

            return RSACryptoAlgorithm.VerifyDataSHA1(signature, content);
        }
    }
}
