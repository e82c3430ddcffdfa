/*
 * Deletes one Part through Delete against a fake database that chooses its rows by substrings of
 * the SQL text. Part's "doc" property points at the dependent type Dep. The property lookup finds
 * "doc" in two item types, PART and DOCUMENT. The test counts the use-count queries the delete
 * sends, expecting one for each of the two item types.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events;
using Aras.Server.Core.SoapActions;
using Aras.Tests.Shared;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Core;

public class DeleteTests
{
    /// <summary>Answers every call with nothing: null, false, an empty sequence, or the method's name for a string.</summary>
    private static T Any<T>() where T : class => Fake.Of<T>((m, a) =>
        m.ReturnType == typeof(string) ? m.Name
        : m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? Array.CreateInstance(m.ReturnType.GetGenericArguments()[0], 0)
        : m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null);

    /// <summary>
    /// The id of the Part item being deleted.
    /// </summary>
    private const string Part = "P0000000000000000000000000000001";

    [Fact]
    public void DeletingAnItemCountsTheUsesOfItsDependentItemThroughPropertiesOfTheSameNameInTwoItemTypes()
    {
        // Part and Document both reference the dependent type Dep through a property named "doc".
        var queries = new List<string>();
        // Records every SQL text. The lock query gets the Part with an empty locked_by_id. The
        // property-name query gets "doc" in PART and DOCUMENT. The count query gets 1. Anything
        // else gets no id rows.
        var database = new RowsDatabase(text =>
        {
            queries.Add(text);
            return text.Contains("[LOCKED_BY_ID]") ? RowsDatabase.Rows(["id", "locked_by_id"], [Part, ""])
                : text.Contains("pr.[NAME]") ? RowsDatabase.Rows(["name", "instance_data"], ["doc", "PART"], ["doc", "DOCUMENT"])
                : text.Contains("[CNT]") ? RowsDatabase.Rows(["cnt"], ["1"])
                : RowsDatabase.Rows(["id"]);
        });
        // Switches on the lookup's second argument: "DEP" is the dependent type, "File" is File,
        // and any other criteria gives Part with instance data PART.
        var itemTypes = Fake.Of<ICacheItemType>((m, a) => (string)a![1]! switch
        {
            "DEP" => new ItemTypeInfo(id: "DEP", name: "Dep", isDependent: true),
            "File" => new ItemTypeInfo(id: "FILE", name: "File"),
            _ => new ItemTypeInfo(id: "IT", name: "Part", instanceData: "PART"),
        });
        // Every property lookup gives the single item property "doc" whose data source is DEP, so
        // Part's doc refers to the dependent type.
        var properties = Fake.Of<ICacheProperties>((m, a) => new PropertiesList([new PropertyInfo(id: "PR1", name: "doc", dataType: InnovatorDataType.item_, dataSource: "DEP")]));
        // Reading the Part answers a row whose doc holds the dependent item's id.
        var getItem = Fake.Of<IGetItem>((m, a) => RowsDatabase.Rows(["doc"], ["D0000000000000000000000000000001"]));
        // Arguments written without parentheses, such as Any<IChangeTracker>, pass the generic
        // method as a factory rather than an already built instance.
        var delete = new Delete(Any<ICache>(), Errors, database.AsDatabase(), itemTypes, properties, Any<ICacheXProperties>(), Any<ICacheRelationshipType>(),
            Any<IInnovatorContext>(), Any<ILogonUserInfo>(), Any<IChangeTracker>, Any<IServerEvents>(), Any<ITransaction>, Any<IPermissions>, Any<IVersionItem>,
            Any<II18NHelper>(), Any<IXProperties>(), getItem, Any<IVaultTransaction>, Any<ITokenProtectedFunctions>(), Any<ISoapActionNameTransformer>(),
            Any<ICacheInnovatorUser>(), Any<Aras.Mediator.IActionProcessor>(), Fake.Of<IEventsFactoryProvider>((m, a) => Any<ICoreItemTypeEventsActionFactory>()));
        // Initialize runs before DeleteItem.
        delete.Initialize();

        delete.DeleteItem("Part", [Part]);

        // Two count queries are expected, one for each item type row returned by the property-name
        // query.
        Assert.Equal(2, queries.Count(q => q.Contains("[CNT]")));
    }
}
