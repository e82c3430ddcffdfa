/*
 * Allows a license only while the total number of that license id consumed across every session in
 * license storage stays below the configured concurrent limit.
 */
using System;
using System.Linq;

namespace Aras.Server.Licensing
{
    internal class ConcurrentUserCountRestriction : IRestriction
    {
        private readonly string _licenseId;
        private readonly int _concurrentUserCount;
        private readonly ILicenseStorage _licenseStorage;

        internal ConcurrentUserCountRestriction(string licenseId, string concurrentUserCount, ILicenseStorage licenseStorage)
        {
            _licenseId = licenseId;
            // An empty or missing limit means no limit, stored as int.MaxValue.
            if (string.IsNullOrEmpty(concurrentUserCount))
            {
                _concurrentUserCount = int.MaxValue;
            }
            else if (!int.TryParse(concurrentUserCount, out _concurrentUserCount) || _concurrentUserCount < 0)
            {
                // Text that doesn't parse as an integer, or a negative number, is rejected. Zero
                // is accepted and blocks every use.
                throw new ArgumentOutOfRangeException(nameof(concurrentUserCount));
            }
            _licenseStorage = licenseStorage ?? throw new ArgumentNullException(nameof(licenseStorage));
        }

        private int ConcurrentUserCount => _concurrentUserCount;

        public bool Complete()
        {
            // A limit of zero makes the check fail whatever is consumed.
            if (ConcurrentUserCount <= 0)
            {
                return false;
            }

            var countOfLicensesConsumedBySessions = 0;
            // Each session may list several licenses, and each entry whose Id equals this license
            // id ordinally is counted; with limit 3 and two matching entries the count is 2 and
            // the check passes.
            foreach (var licensesConsumedInSessionData in _licenseStorage.GetConsumedLicenses())
            {
                countOfLicensesConsumedBySessions += licensesConsumedInSessionData.Value.Count(x => string.Equals(x.Id, _licenseId, StringComparison.Ordinal));
            }

            // Strictly less than, so at the limit no further consumption is allowed.
            return countOfLicensesConsumedBySessions < ConcurrentUserCount;
        }
    }
}
