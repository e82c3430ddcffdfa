/*
 * Holds a cache identifier and a sliding expiration that defaults to ten minutes.
 */
using System;

namespace Aras.Server.Core;

public sealed class CacheSettings
{
    public string? CacheId { get; set; }

    public TimeSpan SlidingExpiration { get; set; } = TimeSpan.FromMinutes(10);
}
