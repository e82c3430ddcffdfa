using System.Collections.Generic;

namespace Aras.Server.Licensing
{
    /// <summary>
    /// Interface to handle license consumption. This is to be implemented in 
    /// <see cref="LicenseStorageComponent"/> for on-premise. It's assumed that public properties/methods of 
    /// LicenseManager are accessible from different threads. 
    /// Intentionally this interface doesn't know about LicenseInfo.ProductLicense as it's an InnovatorProduct dependent detail.
    /// LicenseStorage does not know about its own key.
    /// Think of ILicenseStorage as a proxy to storages suppying SQL-availability.
    /// </summary>
    internal interface ILicenseStorage
    {
        /// <summary>
        /// Records a license as consumed by the session.
        /// </summary>
        void ConsumeLicense(string sessionId, LicenseInfo licenseInfo);

        /// <summary>
        /// Frees all licenses of the session.
        /// </summary>
        void ReleaseAllLicenses(string sessionId);

        /// <summary>
        /// Returns false when the session holds no consumed licenses.
        /// </summary>
        bool TryGetLicenses(string arasSessionId, out List<LicenseInfo> licensesConsumedInSession);

        /// <summary>
        /// Tells whether no licenses are stored.
        /// </summary>
        bool IsEmpty();

        /// <summary>
        /// Lists consumed licenses grouped by session id.
        /// </summary>
        IEnumerable<KeyValuePair<string, List<LicenseInfo>>> GetConsumedLicenses();
    }
}
