/*
 * Checks the static id helpers of GuidModuleInternal and its deterministic id calculation.
 */
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.Core;

public class GuidModuleInternalTests
{
    [Fact]
    public void AnIdListIsStandardOnlyWhenEveryItemIsAnIdAndItsItemsAreRewrittenInTheirValidForm()
    {
        var ids = new[] { " a73b655731924cd0b027e4f4d5fcc0a9", "B1D2E3F4A5B6C7D8E9F0A1B2C3D4E5F6" };
        Assert.True(GuidModuleInternal.IsIdListStandard(ids));
        // The array is changed in place: the first item is trimmed of its leading space and
        // upper-cased by the call.
        Assert.Equal("A73B655731924CD0B027E4F4D5FCC0A9", ids[0]);

        Assert.False(GuidModuleInternal.IsIdListStandard(new[] { "A73B655731924CD0B027E4F4D5FCC0A9", "x' OR 1=1 --" }));
        Assert.False(GuidModuleInternal.IsIdListStandard(new string[0]));
        // With false, a list holding one non-id gives null. GetValidId with true throws
        // InnovatorServerException for such a value instead of returning.
        Assert.Null(GuidModuleInternal.GetValidIdList("A73B655731924CD0B027E4F4D5FCC0A9,123", false));
        Assert.Throws<InnovatorServerException>(() => GuidModuleInternal.GetValidId("123", true));
    }

    [Fact]
    public void DeterministicIdsDependOnThePartsAndTheSaltOnly()
    {
        var guid = new GuidModuleInternal();
        string id = guid.CalculateDeterministicId(new[] { "A", "B" });

        // An empty salt gives the same id as no salt, while joining the parts into one or adding a
        // salt changes it, so part boundaries count.
        Assert.Equal(id, guid.CalculateDeterministicId(new[] { "A", "B" }, ""));
        Assert.NotEqual(id, guid.CalculateDeterministicId(new[] { "AB" }));
        Assert.NotEqual(id, guid.CalculateDeterministicId(new[] { "A", "B" }, "salt"));
        Assert.True(GuidModule.IsIdValid(id, false));
        // Three ids come back joined by commas.
        Assert.Equal(3, guid.GenerateNewGuidEx(3).Split(',').Length);
    }
}
