/*
 * Encrypts a string payload and returns the result as a string.
 */
namespace Aras.Server.Core
{
    internal interface IPayloadEncryptor
    {
        string Encrypt(string payload);
    }
}
