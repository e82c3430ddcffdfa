/*
 * Checks active users against the licensed total with some headroom: a count passes up to the
 * larger of 1.5 times the total and the total plus 10.
 */
using System;

using Aras.Server.Core.ArasSession;

namespace Aras.Server.Licensing
{
    internal class TotalUserCountRestriction : IRestriction
    {
        private readonly IActiveUsersCountQuery _activeUsersCountQuery;
        private readonly int _totalUserCount;

        internal TotalUserCountRestriction(IActiveUsersCountQuery activeUsersCountQuery, string totalUserCount)
        {
            _activeUsersCountQuery = activeUsersCountQuery;
            if (string.IsNullOrEmpty(totalUserCount))
            {
                // An empty total means no limit and is stored as -1, a value parsing can't produce
                // because negatives are rejected.
                _totalUserCount = -1;
                return;
            }
            // Text that doesn't parse, or a negative number, is rejected.
            if (!int.TryParse(totalUserCount, out _totalUserCount) || _totalUserCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(totalUserCount));
            }
        }

        public bool Complete()
        {
            if (_totalUserCount == -1)
            {
                return true;
            }
            var activeUsersCount = _activeUsersCountQuery.GetTotalAndActiveUsersCount().ActiveUsersCount;
            // The larger allowance wins: total 4 allows 14 (4+10 beats 6), total 100 allows 150
            // (beats 110), total 0 allows 10.
            return activeUsersCount <= _totalUserCount * 1.5 || activeUsersCount <= _totalUserCount + 10;
        }
    }
}
