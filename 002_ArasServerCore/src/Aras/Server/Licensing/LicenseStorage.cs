/*
 * Tracks which licenses each session has consumed, in one static dictionary keyed by session id
 * that every instance in the process shares.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Licensing
{
    internal class LicenseStorage : ILicenseStorage
    {
        /// <summary>
        /// Being static, the collection outlives any single instance, so consumption counts cover
        /// every session in the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<LicenseInfo>> ConsumedLicensesCollection
            = new ConcurrentDictionary<string, List<LicenseInfo>>();

        public void ConsumeLicense(string sessionId, LicenseInfo licenseInfo)
        {
            // The first license for a session creates its list; later ones are added to the list
            // already stored.
            if (!ConsumedLicensesCollection.TryGetValue(sessionId, out List<LicenseInfo> consumedLicensesInSession))
            {
                ConsumedLicensesCollection.TryAdd(sessionId, new List<LicenseInfo> { licenseInfo });
            }
            else
            {
                consumedLicensesInSession.Add(licenseInfo);
            }
        }

        /// <summary>
        /// Removes the session's whole entry, releasing all its licenses at once; an unknown id
        /// changes nothing.
        /// </summary>
        public void ReleaseAllLicenses(string sessionId)
        {
            ConsumedLicensesCollection.TryRemove(sessionId, out _);
        }

        public bool TryGetLicenses(string arasSessionId, out List<LicenseInfo> licensesConsumedInSession)
        {
            return ConsumedLicensesCollection.TryGetValue(arasSessionId, out licensesConsumedInSession);
        }

        public bool IsEmpty()
        {
            return ConsumedLicensesCollection.IsEmpty;
        }

        /// <summary>
        /// Gives the live dictionary as a sequence rather than a copy, so the restriction checks
        /// see the current sessions.
        /// </summary>
        public IEnumerable<KeyValuePair<string, List<LicenseInfo>>> GetConsumedLicenses()
        {
            return ConsumedLicensesCollection.AsEnumerable();
        }
    }
}
