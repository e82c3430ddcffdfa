// Stands in for ConfigDecryption of the outside cryptography library, which decrypts passwords kept
// encrypted in the server's configuration files. Its key and format can't be had here, so values
// are taken as written: configuration passwords are read in plain text.
namespace Aras.Cryptography
{
    internal static class ConfigDecryption
    {
        internal static string Decrypt(string value)
        {
            return value;
        }
    }
}
