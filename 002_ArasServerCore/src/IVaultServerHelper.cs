/*
 * Saves a vault token and tells whether a request is a vault request.
 */
namespace Aras.Server.Core
{
    internal interface IVaultServerHelper
    {
        void EnsureAndSaveVaultToken(string token);
        bool IsVaultRequest();
    }
}
