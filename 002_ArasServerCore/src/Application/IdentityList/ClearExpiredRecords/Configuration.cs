/*
 * Holds the batch size and expiry age in minutes used when clearing expired records. The
 * parameterless constructor chains to a batch size of 5 and an expiry of 2880 minutes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.Application.IdentityList.ClearExpiredRecords
{
    internal class Configuration
    {
        public Configuration()
            :this(5, 2880)
        {
        }

        public Configuration(int batchSize, int expireTimeInMinutes)
        {
            BatchSize = batchSize;
            ExpireTimeInMinutes = expireTimeInMinutes;
        }

        internal int BatchSize { get; }
        internal int ExpireTimeInMinutes { get; }
    }
}
