/*
 * Declares a single parameterless method, InnovatorServerMain, with no return value.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IStartup
    {
        void InnovatorServerMain();
    }
}
