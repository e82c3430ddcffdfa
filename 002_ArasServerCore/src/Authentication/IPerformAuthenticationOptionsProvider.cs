/*
 * Supplies a PerformAuthenticationOptions object through one parameterless getter.
 */
namespace Aras.Server.Core.Authentication
{
    internal interface IPerformAuthenticationOptionsProvider
    {
        PerformAuthenticationOptions GetPerformAuthenticationOptions();
    }
}
