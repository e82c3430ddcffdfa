/*
 * Checks the SQL a versioning discipline builds to set version properties when an item is promoted
 * into a lifecycle state, for a versionable and a non-versionable item type.
 */
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.Items;

public class PromoteVersionPropertiesTests
{
    /// <summary>
    /// Builds a state named Released in which only the released flag varies between cases; every
    /// other field is fixed.
    /// </summary>
    private static LifeCycleStateInfo State(bool released) =>
        new("S1", "M1", "Released", "Released", released, false, null, null, null, null, false);

    /// <summary>
    /// Asks the item type's own discipline for the promote SQL, with default instructions and null
    /// for the last two arguments.
    /// </summary>
    private static string PromoteSql(ItemTypeInfo itemType, bool released) =>
        itemType.VersioningDiscipline.GetSqlToSetVersionPropertiesOnPromote(State(released), new SetItemStateInstructions(), null, null);

    [Fact]
    public void PromotingAVersionableItemToAReleasedStateSetsItsReleaseAndEffectiveDates()
    {
        var part = new ItemTypeInfo(name: "Part", isVersionable: true, versioningDisciplineType: VersioningDisciplineType.Automatic);

        string sql = PromoteSql(part, released: true);

        // The CASE sets release_date to @utcNow only where it is still null.
        Assert.Contains("release_date=CASE WHEN release_date IS NULL THEN @utcNow", sql);
        Assert.Contains("effective_date=", sql);
        // A state without the released flag yields an empty string rather than any SQL.
        Assert.Equal(string.Empty, PromoteSql(part, released: false));
    }

    [Fact]
    public void ANonVersionableTypeGetsNoVersionPropertiesOnPromote()
    {
        // A non-versionable type gets the Never discipline whatever discipline type it names.
        var document = new ItemTypeInfo(name: "Doc", isVersionable: false, versioningDisciplineType: VersioningDisciplineType.Automatic);

        Assert.Equal(string.Empty, PromoteSql(document, released: true));
    }
}
