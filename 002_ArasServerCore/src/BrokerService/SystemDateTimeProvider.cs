/*
 * Supplies local current time for the broker's token expiry checks, matching the local stamps
 * written by Encode. Assigning to Now always throws NotSupportedException.
 */
using System;

namespace Aras.Server.Core.BrokerService
{
    internal class SystemDateTimeProvider : IDateTimeProvider
    {
        public DateTime Now
        {
            get => DateTime.Now;
            set => throw new NotSupportedException();
        }
    }
}
