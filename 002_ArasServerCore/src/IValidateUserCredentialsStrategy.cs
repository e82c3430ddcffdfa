/*
 * One credential validation strategy, run through a parameterless Validate call.
 */
namespace Aras.Server.Core
{
    internal interface IValidateUserCredentialsStrategy
    {
        void Validate();
    }
}
