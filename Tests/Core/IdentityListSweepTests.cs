/*
 * Puts two identity list entries into the application segment of the database cache, one last
 * active a day ago and one active now. It then runs the ClearExpiredCache sweep and checks that
 * only the old entry is gone. The container comes from RequestScopeTests, and the class is in the
 * same xUnit collection.
 */
using Aras.Server.Core;
using Aras.Server.Core.Application.IdentityList;
using Aras.Server.Core.Application.IdentityList.ClearExpired;
using Autofac;
using Xunit;

namespace Aras.Tests.Core;

[Collection("Server configuration file")]
public class IdentityListSweepTests
{
    [Fact]
    public void TheSweepFindsTheCachedIdentityListsAndClearsTheExpiredOnes()
    {
        using var container = RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope();
        var segment = scope.Resolve<ICache>().GetDatabaseCache(CacheSegmentType.Application);
        // Entries are stored under the key GetKey makes from the id, the same key the assertions
        // look up. The sweep's expiry lies between the two ages, so the day-old entry goes and the
        // fresh one stays.
        segment.SetItem(IdentityListInfoCacheable.GetKey("OLDLIST"), new IdentityListInfoCacheable { IdentityListId = "OLDLIST", LastActivityTime = DateTime.UtcNow.AddDays(-1) });
        segment.SetItem(IdentityListInfoCacheable.GetKey("NEWLIST"), new IdentityListInfoCacheable { IdentityListId = "NEWLIST", LastActivityTime = DateTime.UtcNow });

        scope.Resolve<ClearExpiredCache>().Execute();

        Assert.False(segment.ContainsKey(IdentityListInfoCacheable.GetKey("OLDLIST")));
        Assert.True(segment.ContainsKey(IdentityListInfoCacheable.GetKey("NEWLIST")));
    }
}
