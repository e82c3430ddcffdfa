/*
 * Tracking modes, with hard variants; NonTracking is 0, the default.
 */
namespace Aras.Server.Core
{
    internal enum TrackingMode
    {
        NonTracking,
        Manual,
        HardNonTracking,
        HardManual
    }
}
