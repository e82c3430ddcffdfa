/*
 * Records on the instance whether the current request carried a valid vault server token.
 * IsVaultRequest reads back what EnsureAndSaveVaultToken stored. It also picks a vault's URL,
 * preferring the internal one when it is set.
 */
using System;
using Aras.IOM;
using Aras.Utils;

namespace Aras.Server.Core
{
    internal class VaultServerHelper : IVaultServerHelper
    {
        private bool _isVaultRequestKey;

        public void EnsureAndSaveVaultToken(string token)
        {
            // The flag is stored before the check, so after a failed token IsVaultRequest returns
            // false.
            _isVaultRequestKey = VaultServerTokenGenerator.CheckToken(token);

            if (!_isVaultRequestKey)
            {
                throw new InnovatorServerException("Vault server token expired or missing.");
            }
        }

        public bool IsVaultRequest()
        {
            return _isVaultRequestKey;
        }

        public static string GetVaultUrl(Item vault, bool preferInternalUrl = true)
        {
            if (vault == null)
            {
                throw new ArgumentNullException(nameof(vault));
            }

            var internalUrl = vault.getProperty("vault_url_internal");
            var mainUrl = vault.getProperty("vault_url");

            return (preferInternalUrl && !string.IsNullOrEmpty(internalUrl)) ? internalUrl : mainUrl;
        }
    }
}
