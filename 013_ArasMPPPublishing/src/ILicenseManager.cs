/*
 * Exposes license consumption and license-data lookup, so callers can supply their own
 * implementation.
 */
namespace Aras.MPP.Publishing
{
    public interface ILicenseManager
    {
        string ConsumeLicense(string featureName);

        string GetLicenseData(string featureName);
    }
}
