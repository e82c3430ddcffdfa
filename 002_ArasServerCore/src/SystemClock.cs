/*
 * Supplies the current UTC time from DateTimeOffset.UtcNow on every read.
 */
using System;

namespace Aras.Server.Core
{
    internal class SystemClock : ISystemClock
    {
        public DateTimeOffset UtcNow
        {
            get { return DateTimeOffset.UtcNow; }
        }
    }
}
