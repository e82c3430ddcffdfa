/*
 * Exposes an ILicenseManager through the web service interface by forwarding each call unchanged,
 * except ReleaseLicense, which throws NotSupportedException.
 */
using System;
using Aras.IOME.Licensing;

namespace Aras.Server.Licensing
{
  internal class LicenseManagerToILicenseManagerWebServiceAdapter : ILicenseManagerWebService
  {
    private readonly ILicenseManager _licenseManager;

    internal LicenseManagerToILicenseManagerWebServiceAdapter(ILicenseManager licenseManager)
    {
      this._licenseManager = licenseManager;
    }

    public string ConsumeLicense(string featureName)
    {
      return _licenseManager.ConsumeLicense(featureName);
    }

    public void ReleaseLicense(string id)
    {
      // The wrapped manager releases licenses only per session, through
      // ReleaseAllLicensesConsumedInSpecificSession, so releasing by single id is not offered
      // here.
      throw new NotSupportedException();
    }

    public string GetFeatureTree()
    {
      return this._licenseManager.GetFeatureTree();
    }

    public string GetServerInfo()
    {
      return _licenseManager.GetServerInfo();
    }

    public void ImportFeatureLicense(string encryptedFeatureLicense)
    {
      _licenseManager.ImportFeatureLicense(encryptedFeatureLicense);
    }

    public void UpdateFeatureTree(string encryptedFeatureTree)
    {
      _licenseManager.UpdateFeatureTree(encryptedFeatureTree);
    }
  }
}
