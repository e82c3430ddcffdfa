namespace Aras.IOME.Licensing
{
    /// <summary>
    /// The licence manager as a connection reaches it.
    /// </summary>
    public interface ILicenseManagerWebService
    {
        string ConsumeLicense(string featureName);

        void ReleaseLicense(string id);

        string GetFeatureTree();

        string GetServerInfo();

        void ImportFeatureLicense(string encryptedFeatureLicense);

        void UpdateFeatureTree(string encryptedFeatureTree);
    }
}
