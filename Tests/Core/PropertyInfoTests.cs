/*
 * Checks what PropertyInfo and its item and foreign variants derive from a descriptor and a name.
 * It also checks how PropertyInfoSqlQueryBuilder writes an in criterion into SQL. The SQL test
 * builds its database and query with Fake.Of from MacConditionSqlTests. Each fake answers only the
 * member it expects and throws NotSupportedException for any other, so a call to an unexpected
 * member fails the test.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ItemAnalysis;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Core;

public class PropertyInfoTests
{
    [Fact]
    public void ItemPropertyTakesItsRulesFromTheDescriptorAndItsName()
    {
        var property = new ItemPropertyInfo(new PropertyInfoDescriptor(
            name: "owned_by_id", dataType: InnovatorDataType.item_, itemBehavior: "float", label: "Owner", isRequired: true));
        var extended = new ItemPropertyInfo(new PropertyInfoDescriptor(
            name: "xp_owner", isExtended: true, itemBehavior: "float", storageTable: "xp_table"));

        // owned_by_id counts as a system property, while xp_owner below does not; the float item
        // behavior turns on floating to the latest version.
        Assert.True(property.IsSystem);
        Assert.False(property.NotUpdatable);
        Assert.True(property.DoFloatToTheLatestVersion);
        Assert.Equal("Owner", property.Label);
        Assert.True(property.IsRequired);
        Assert.True(property.CanBeSelectedFromDatabase);
        // An extended property keeps no item behavior, but keeps its storage table.
        Assert.False(extended.DoFloatToTheLatestVersion);
        Assert.Equal("xp_table", extended.StorageTable);
        Assert.False(extended.IsSystem);
        Assert.True(new PropertyInfo(name: "MODIFIED_ON").IsSystem);
        // created_on cannot be updated, while owned_by_id above can.
        Assert.True(new PropertyInfo(name: "created_on").NotUpdatable);
        // A foreign property built from only a name is not selectable from the database.
        Assert.False(new ForeignPropertyInfo(new PropertyInfoDescriptor(name: "x")).CanBeSelectedFromDatabase);
    }

    [Fact]
    public void AnInListKeepsBracesInItsValuesAsTheyAre()
    {
        // QuoteName wraps a name in square brackets, which is why the expected SQL reads
        // [t].[name].
        var database = Fake.Of<IInnovatorDatabase>((m, a) => m.Name == "QuoteName" ? $"[{a![0]}]" : throw new NotSupportedException(m.Name));
        var query = Fake.Of<IQueryDataInfo>((m, a) => m.Name == "get_DbCommandParameters" ? new InnovatorDBCommandParameterCollection() : throw new NotSupportedException(m.Name));
        // The criterion value already holds quoted items. The braces inside '{x}' are the case
        // under test and must reach the SQL unchanged.
        var criteria = new PropertyCriteriaArgs(new XmlDocument().CreateElement("name"), "in", "'{x}','b'", null!, false);

        // The first two arguments are null. A WhereClauseValidator over
        // MacConditionSqlTests.Errors checks the clause.
        var sql = new PropertyInfoSqlQueryBuilder(new PropertyInfo(name: "name", dataType: InnovatorDataType.string_))
            .ConvertCriteriaToSqlClause(null!, null!, database, new WhereClauseValidator(Errors), "t", criteria, query);

        // StartsWith because the clause may continue after the list. The two spaces after IN are
        // part of what the builder writes.
        Assert.StartsWith("[t].[name] IN  ( '{x}','b' )", sql);
    }
}
