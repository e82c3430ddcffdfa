/*
 * Shows that the target-users provider drops both the message author and an identity whose alias
 * has expired, before any database work. The ICacheIdentity implementation serves a hand-filled
 * AliasesInfo and throws on every other lookup.
 */
using System;
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.SSVC;

public class TargetUsersProviderTests
{
    private sealed class Identities : ICacheIdentity
    {
        public AliasesInfo Aliases { get; } = new AliasesInfo();
        public IdentityInfo GetIdentityInfo(CriteriaType criteriaType, string criteriaValue, bool throwException) => throw new NotSupportedException();
        public AliasesInfo GetAliases() => Aliases;
        public MembersInfo GetMembers() => throw new NotSupportedException();
    }

    [Fact]
    public void TheMessageAuthorAndAnExpiredAliasGiveNoTargetAndNoDatabaseRead()
    {
        var identities = new Identities();
        foreach (var alias in new[]
        {
            new AliasInfo("A1", "AUTHOR", "I_AUTHOR", null, null),
            new AliasInfo("A2", "FORMER", "I_FORMER", null, DateTime.UtcNow.AddDays(-1)),
        })
        {
            // Each alias is stored in both maps, keyed by its related id and by its source id.
            identities.Aliases.ByRelatedId[alias.RelatedId] = new[] { alias };
            identities.Aliases.BySourceId[alias.SourceId] = new[] { alias };
        }

        // No database is given: reaching the visibility filter or the preferences would throw.
        var provider = new TargetUsersProvider(null!, null!, identities);

        // I_AUTHOR maps to the author AUTHOR, the alias for I_FORMER expired a day ago, and
        // I_UNKNOWN has no alias; none of them yields a target.
        Assert.Empty(provider.GetTargetUsers(new[] { "I_AUTHOR", "I_FORMER", "I_UNKNOWN" }, "M1", "AUTHOR"));
    }
}
