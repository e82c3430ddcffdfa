/*
 * Builds lifecycle transitions with fake users and identities and checks who may promote. A
 * transition's role allows a user holding that identity. The Creator role allows the user whose id
 * matches the item's creator. The last test promotes a Draft item to Released through
 * LifecycleInternal. It captures the XML given to the transition's pre-method and expects the
 * target state's id in it.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Xunit;
using static Aras.Tests.Shared.RowsDatabase;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Lifecycle;

public class LifecycleTransitionTests
{
    /// <summary>
    /// The logged-on user's id, and also the creator id given to items made by this user.
    /// </summary>
    private const string UserId = "B0000000000000000000000000000001";
    private const string EngineeringId = "E0000000000000000000000000000001";

    /// <summary>
    /// Answers only the getter for the current user's identity list, and any other call throws.
    /// </summary>
    private static ISecurityPermissions IdentitiesOfUser(params string[] identityIds) =>
        Fake.Of<ISecurityPermissions>((m, a) => m.Name == "get_CurrentUserIdentitiesList" ? identityIds : throw new NotSupportedException(m.Name));

    /// <summary>
    /// A transition named T1 whose role is the given identity, with the logged-on user set to
    /// UserId.
    /// </summary>
    private static LifeCycleTransitionInfo TransitionFor(string roleId, string roleName) =>
        new LifeCycleTransitionInfo("T1", Fake.Of<ILogonUserInfo>((m, a) => m.Name == "get_ArasUserId" ? UserId : throw new NotSupportedException(m.Name)),
            null, null, null, new IdentityInfo(roleId, roleName, roleName, string.Empty, false, false, false), null, null, false, false);

    /// <summary>
    /// An item created by the given user and currently in state S1.
    /// </summary>
    private static PromoteItemInfo ItemCreatedBy(string userId) => new PromoteItemInfo(userId, null, null, null, "S1");

    [Fact]
    public void TransitionIsAllowedOnlyToAHolderOfItsRole()
    {
        var transition = TransitionFor(EngineeringId, "Engineering");

        // The user holds the role's identity.
        Assert.True(transition.AllowPromote(ItemCreatedBy(UserId), null, IdentitiesOfUser(EngineeringId)));
        // The user holds only another identity.
        Assert.False(transition.AllowPromote(ItemCreatedBy(UserId), null, IdentitiesOfUser("A0000000000000000000000000000009")));
    }

    [Fact]
    public void CreatorRoleAllowsOnlyTheUserWhoCreatedTheItem()
    {
        // The Creator role does not depend on the identities the user holds, so the next checks
        // pass an empty list.
        var transition = TransitionFor(SysIdentities.Creator, "Creator");

        // The item was created by the logged-on user.
        Assert.True(transition.AllowPromote(ItemCreatedBy(UserId), null, IdentitiesOfUser()));
        // The item was created by someone else.
        Assert.False(transition.AllowPromote(ItemCreatedBy("C0000000000000000000000000000002"), null, IdentitiesOfUser()));
    }

    [Fact]
    public void ThePreMethodOfAPromotionReadsTheIdOfTheStateItLeadsTo()
    {
        // States S1 (Draft) and S2 (Released) share the same fourth argument.
        var draft = new LifeCycleStateInfo("S1", "M1", "Draft", "Draft", false, false, null, null, null, null, false);
        var released = new LifeCycleStateInfo("S2", "M1", "Released", "Released", false, false, null, null, null, null, false);
        var row = new XmlDocument();
        row.LoadXml("<Item type='Method' id='PM'><name>Check</name><method_type>C#</method_type><method_code/><execution_allowed_to/></Item>");
        // The transition from Draft to Released carries a C# pre-method built from the row as the
        // cache would give it.
        var transition = new LifeCycleTransitionInfo("T1", Fake.Of<ILogonUserInfo>((m, a) => UserId), draft, released, null, new IdentityInfo(EngineeringId, "Engineering", "Engineering", string.Empty, false, false, false),
            CacheHelper.MethodInfoAsIfFromCache(row.DocumentElement!), null, false, false);
        // Filled with the to_state text that the pre-method receives.
        string? toState = null;
        // GetItem answers the Part. Other reads answer a row in state S1. The state lookup gives
        // Draft, and other lifecycle lookups give the one transition. The user holds Engineering,
        // and the action processor answers false.
        var lifecycle = new LifecycleInternal(
            Fake.Of<IApplyMethod>((m, a) => toState = ((XmlDocument)a![0]!).SelectSingleNode("//to_state")!.InnerText), null!, null!, Errors,
            Fake.Of<IGetItem>((m, a) => m.Name == "GetItem"
                ? XmlOf("<Envelope><Body><Result><Item type='Part' id='D0000000000000000000000000000001'/></Result></Body></Envelope>")
                : Rows(["id", "current_state", "locked_by_id", "managed_by_id", "created_by_id", "owned_by_id", "team_id"], ["D0000000000000000000000000000001", "S1", null!, null!, null!, null!, null!])),
            null!, Fake.Of<ICacheLifecycle>((m, a) => m.Name == "GetLCSInfo" ? draft : new LCTransitionsList(new[] { transition })), null!, null!, null!,
            Fake.Of<IChangeTracker>((m, a) => null), null!, Fake.Of<IPermissions>((m, a) => IdentitiesOfUser(EngineeringId)),
            null!, null!, null!, null!, null!, null!, Fake.Of<IActionProcessor>((m, a) => false));

        // No database stands behind the promotion, so the state change after the pre-method fails.
        Record.Exception(() => lifecycle.PromoteItem(new ItemTypeInfo(id: "P", name: "Part"), new ItemCriteria(Errors, "[ID]", "D0000000000000000000000000000001"), "Released", null!));

        // The pre-method has to see S2, the id of the state it leads to, and not its name
        // "Released".
        Assert.Equal("S2", toState);
    }

    private static XmlDocument XmlOf(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc;
    }
}
