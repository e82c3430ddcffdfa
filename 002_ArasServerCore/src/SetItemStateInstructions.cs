/*
 * Holds a single boolean switch that starts as false.
 */
namespace Aras.Server.Core
{
    internal class SetItemStateInstructions
    {
        internal bool LeaveNewVersionValueAsIs = false;
    }
}
