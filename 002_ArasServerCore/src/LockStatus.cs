/*
 * Flags; NotLocked is 0, and 3 sets both lock bits.
 */
using System;

namespace Aras.Server.Core
{
    [Flags]
    internal enum LockStatus
    {
        NotLocked = 0,
        LockedByUser = 1,
        LockedByOther = 2
    }
}
