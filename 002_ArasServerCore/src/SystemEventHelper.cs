/*
 * Holds one fixed 32-character id string as RootUserId.
 */
namespace Aras.Server.Core
{
    internal static class SystemEventHelper
    {
        internal const string RootUserId = "AD30A6D8D3B642F5A2AFED1A4B02BEFA";
    }
}
