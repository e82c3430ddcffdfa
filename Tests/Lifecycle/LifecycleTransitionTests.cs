using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Lifecycle;

public class LifecycleTransitionTests
{
    private const string UserId = "B0000000000000000000000000000001";
    private const string EngineeringId = "E0000000000000000000000000000001";

    /// <summary>
    /// Only the identities list getter is answered; any other member throws, so AllowPromote may
    /// use nothing else.
    /// </summary>
    private static ISecurityPermissions IdentitiesOfUser(params string[] identityIds) =>
        Fake.Of<ISecurityPermissions>((m, a) => m.Name == "get_CurrentUserIdentitiesList" ? identityIds : throw new NotSupportedException(m.Name));

    /// <summary>
    /// The logon user answers only its ArasUserId, with UserId.
    /// </summary>
    private static LifeCycleTransitionInfo TransitionFor(string roleId, string roleName) =>
        new LifeCycleTransitionInfo("T1", Fake.Of<ILogonUserInfo>((m, a) => m.Name == "get_ArasUserId" ? UserId : throw new NotSupportedException(m.Name)),
            null, null, null, new IdentityInfo(roleId, roleName, roleName, string.Empty, false, false, false), null, null, false, false);

    /// <summary>
    /// The first argument is the user id checked against the logon user; the state is S1.
    /// </summary>
    private static PromoteItemInfo ItemCreatedBy(string userId) => new PromoteItemInfo(userId, null, null, null, "S1");

    [Fact]
    public void TransitionIsAllowedOnlyToAHolderOfItsRole()
    {
        var transition = TransitionFor(EngineeringId, "Engineering");

        Assert.True(transition.AllowPromote(ItemCreatedBy(UserId), null, IdentitiesOfUser(EngineeringId)));
        // Same user, but an identity list without the transition's role is refused.
        Assert.False(transition.AllowPromote(ItemCreatedBy(UserId), null, IdentitiesOfUser("A0000000000000000000000000000009")));
    }

    [Fact]
    public void CreatorRoleAllowsOnlyTheUserWhoCreatedTheItem()
    {
        var transition = TransitionFor(SysIdentities.Creator, "Creator");

        // With an empty identity list, the Creator role passes only because the creator id equals
        // the logon user id.
        Assert.True(transition.AllowPromote(ItemCreatedBy(UserId), null, IdentitiesOfUser()));
        Assert.False(transition.AllowPromote(ItemCreatedBy("C0000000000000000000000000000002"), null, IdentitiesOfUser()));
    }
}
