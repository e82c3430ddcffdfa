/*
 * Holds one feature license record as five public string properties, which the internal
 * constructor fills and which stay settable afterwards. The class is marked serializable.
 */
namespace Aras.Server.Core
{
    [System.Serializable]
    internal class FeatureLicenseInfo
    {
        public string Id { get; set; }
        public string ActivationKey { get; set; }
        public string FeatureName { get; set; }
        public string FrameworkLicenseKey { get; set; }
        public string LicenseData { get; set; }

        /// <summary>
        /// Copies each argument into its property as given; no argument is checked, so null values
        /// are kept.
        /// </summary>
        internal FeatureLicenseInfo(string id,
                                   string activationKey,
                                   string featureName,
                                   string frameworkLicenseKey,
                                   string licenseData)
        {
            Id = id;
            ActivationKey = activationKey;
            FeatureName = featureName; FrameworkLicenseKey = frameworkLicenseKey; LicenseData = licenseData;
        }
    }
}
