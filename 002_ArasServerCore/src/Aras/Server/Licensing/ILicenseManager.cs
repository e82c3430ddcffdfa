using System.Collections.Generic;

namespace Aras.Server.Licensing
{
    /// <summary>
    /// License Manager uses FeatureTree and FutureLicense, LicenseStorage(TBD),
    /// to manage licenses for all consumers for server long running process
    /// It also validate feature licenses as needed.
    /// </summary>
    internal interface ILicenseManager
    {
        /// <exception cref="LicenseException" />
        string ConsumeLicense(string featureName);

        /// <summary>
        /// Lists the features consumed in one session.
        /// </summary>
        IEnumerable<IFeature> GetConsumedFeatures(string arasSessionId);

        /// <summary>
        /// Returns the feature tree as a string.
        /// </summary>
        string GetFeatureTree();

        void UpdateFeatureTree(string encryptedFeatureTree);

        /// <summary>
        /// Imports a license given in encrypted form.
        /// </summary>
        void ImportFeatureLicense(string encryptedFeatureLicense);

        /// <summary>
        /// Frees every license held by the session, for example when it ends.
        /// </summary>
        void ReleaseAllLicensesConsumedInSpecificSession(string sessionId);

        /// <param name="license">XML license.</param>
        /// <returns> void (NULL in FeatureLicensingManager) if license is valid, serialized LicenseStateInfo if not. </returns>
        string Validate(string license);

        /// <summary>
        /// Returns server info as a string.
        /// </summary>
        string GetServerInfo();
    }
}
