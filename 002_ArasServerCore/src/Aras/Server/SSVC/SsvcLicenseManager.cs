/*
 * Consumes a fixed license feature through the license manager on every call. A successful result
 * and an InnovatorServerException are both wrapped in SsvcLicenseInfo, so callers inspect the
 * result instead of catching that exception.
 */
using Aras.Server.Core;
using Aras.Server.Licensing;

namespace Aras.Server.SSVC
{
  internal sealed class SsvcLicenseManager : ISsvcLicenseManager
  {
    private const string FeatureName = "Aras.SecureSocial";
    private readonly ILicenseManager _licenseManager;

    public SsvcLicenseManager(ILicenseManager licenseManager)
    {
      _licenseManager = licenseManager;
    }
    
    public SsvcLicenseInfo GetLicenseInfo()
    {
      try
      {
        var consumeLicenseInfo = _licenseManager.ConsumeLicense(FeatureName);
        return new SsvcLicenseInfo(consumeLicenseInfo);
      }
      catch (InnovatorServerException e)
      {
        return new SsvcLicenseInfo(e);
      }
    }
  }
}
