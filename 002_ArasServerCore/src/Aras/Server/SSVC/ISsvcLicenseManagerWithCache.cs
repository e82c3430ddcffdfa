/*
 * Exposes only a cache-clearing call, kept apart from the license lookup.
 */
namespace Aras.Server.SSVC
{
    internal interface ISsvcLicenseManagerWithCache
    {
        void ClearCache();
    }
}
