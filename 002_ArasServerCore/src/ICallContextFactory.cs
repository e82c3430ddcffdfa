/*
 * Produces CallContext objects through one parameterless Create method.
 */
namespace Aras.Server.Core
{
    internal interface ICallContextFactory
    {
        CallContext Create();
    }
}
