/*
 * Supplies a PasswordHashAlgorithm instance to its callers.
 */
namespace Aras.Server.Core
{
    internal interface IPasswordHashAlgorithmProvider
    {
        PasswordHashAlgorithm GetPasswordHashAlgorithm();
    }
}
