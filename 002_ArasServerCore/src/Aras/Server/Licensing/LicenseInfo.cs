namespace Aras.Server.Licensing
{
  /// <summary>
  /// Describes a consumed license.
  /// </summary>
  internal struct LicenseInfo
  {
    public string Id;
    public string FeatureName;

    public LicenseInfo(string id, string feature)
    {
      this.Id = id;
      this.FeatureName = feature;
    }
  }
}
