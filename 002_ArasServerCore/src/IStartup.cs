/*
 * Declares a single parameterless entry point, InnovatorServerMain.
 */
namespace Aras.Server.Core
{
    internal interface IStartup
    {
        void InnovatorServerMain();
    }
}
