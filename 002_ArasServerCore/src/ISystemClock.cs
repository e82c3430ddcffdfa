/*
 * Supplies the current UTC time as a DateTimeOffset value.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface ISystemClock
    {
        DateTimeOffset UtcNow { get; }
    }
}
