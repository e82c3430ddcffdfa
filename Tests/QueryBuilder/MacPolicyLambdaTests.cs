/*
 * Compiles policy conditions into C# predicates over a loaded item and the current user, then
 * checks their three-valued logic and the item properties those conditions need. Lambda builds a
 * policy from a get condition and a discover condition, leaves the other conditions empty, and
 * hands the policy to the lambdas collector with a visitor creator built from the proxied caches.
 * Entity makes an item from name and value pairs. The collector test gathers properties from two
 * conditions and expects only those read from CurrentItem.
 */
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;
using PropertyInfo = Aras.Server.Core.PropertyInfo;

namespace Aras.Tests.QueryBuilder;

/// <summary>
/// Policy conditions parsed by the project's MacConditionParser, gathered by the properties
/// collector and compiled by the lambdas collector into the check that enterprise search and
/// fetch permissions run on loaded items.
/// </summary>
public class MacPolicyLambdaTests
{
    /// <summary>
    /// Looks up a property by item type in the shared Types table, taking the name from the second
    /// argument; every other call returns an empty list.
    /// </summary>
    private static readonly IXProperties XProperties = Fake.Of<IXProperties>((m, a) => m.Name switch
    {
        "GetPropertyInfoForItemType" => new PropertyInfo(name: (string)a![1]!, dataType: Types[(string)a[1]!]),
        _ => new List<PropertyInfo>(),
    });

    private static readonly ICachePermissions Permissions = Fake.Of<ICachePermissions>((m, a) => new List<ItemAttributeInfo>());

    private static MacConditionParser Parser() => new(
        new Innovator(Fake.Of<IServerConnection>((m, a) => throw new NotSupportedException(m.Name))), Properties, Errors, XProperties, Permissions);

    private const string SecretAndHigh = "<condition><and><eq><property name='classification'/><constant>Secret</constant></eq>" +
                                         "<ge><property name='sort_order'/><constant>5</constant></ge></and></condition>";

    private const string Admin = "<condition><eq><property name='login_name' query_items_xpath=\"Item[@alias='CurrentUser']\"/><constant>admin</constant></eq></condition>";

    /// <summary>
    /// A null value models a property that has no value.
    /// </summary>
    private static ItemWithProperties Entity(params (string Name, object? Value)[] values) =>
        new(values.ToDictionary(v => v.Name, v => v.Value), null, null, null);

    /// <summary>
    /// The returned check takes the item first and the user second; it is true when either the get
    /// condition or the discover condition holds.
    /// </summary>
    private static Func<ItemWithProperties, ItemWithProperties, bool> Lambda(string get, string discover)
    {
        // The get condition fills the fourth position of the policy and the discover condition the
        // seventh; MacCondition.Empty fills the other condition slots.
        var policy = new MacPolicy("P", "policy", string.Empty, Condition(get), MacCondition.Empty, MacCondition.Empty, Condition(discover), MacCondition.Empty, [], []);
        var creator = new MacCsharpExpressionVisitorCreator(XProperties, Permissions, null!, new XPropertyExpressionHandler(), new ExpressionTypeConverter(),
            new CSharpMethodCallExpressionGenerator(null!, Permissions, new ExpressionTypeConverter()));
        return new MacPolicyLambdasCollector(Parser(), creator, Errors).CreateLambdaByMacPolicy(policy, null!);
    }

    [Fact]
    public void PolicyGrantsWhenItsGetOrItsDiscoverConditionHolds()
    {
        var check = Lambda(SecretAndHigh, Admin);
        var user = Entity(("login_name", "someone"));

        // 'secret' equals Secret, so string equality ignores case here, and 7 >= 5 completes the
        // get condition.
        Assert.True(check(Entity(("classification", "secret"), ("sort_order", 7)), user));
        // 3 < 5 fails the get condition, and login someone fails the discover condition.
        Assert.False(check(Entity(("classification", "Secret"), ("sort_order", 3)), user));
        // A missing value makes the comparison unknown, which grants nothing, as in SQL.
        Assert.False(check(Entity(("classification", "Secret"), ("sort_order", null)), user));
        // Public fails the get condition, but ADMIN matches admin regardless of case, so the
        // discover condition grants access.
        Assert.True(check(Entity(("classification", "Public"), ("sort_order", null)), Entity(("login_name", "ADMIN"))));
    }

    [Fact]
    public void NotOfAnUnknownComparisonStaysUnknown()
    {
        // The discover condition is always false here, so the result comes from the get condition
        // alone.
        var check = Lambda("<condition><not><ge><property name='sort_order'/><constant>5</constant></ge></not></condition>", "<condition><false/></condition>");

        Assert.True(check(Entity(("sort_order", 4)), Entity()));
        // With sort_order null, the comparison is unknown, and NOT of unknown stays unknown, so
        // access is refused instead of granted.
        Assert.False(check(Entity(("sort_order", null)), Entity()));
    }

    [Fact]
    public void ItemPropertiesOfTheConditionsAreCollectedWithTheirTypes()
    {
        var collector = new MacPolicyPropertiesCollector(Parser(),
            new ItemPropertiesExpressionVisitorCreator(XProperties, Permissions, Fake.Of<IUserIdItemIdItemAttributeSqlGenerator>((m, a) => throw new NotSupportedException(m.Name))), null!);

        // Both conditions are collected together; the result is keyed by property name and maps
        // each name to its .NET type.
        var container = collector.CollectItemProperties([Condition(SecretAndHigh), Condition(Admin)], null!);

        // login_name is a property of the current user, not of the item.
        Assert.Equal(["classification", "sort_order"], container.Properties.Keys.Order());
        // A string_ property maps to System.String.
        Assert.Equal(typeof(string), container.Properties["classification"]);
    }
}
