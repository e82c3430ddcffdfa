using Aras.Server.Core;
using Xunit;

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
        Assert.True(new PropertyInfo(name: "created_on").NotUpdatable);
        Assert.False(new ForeignPropertyInfo(new PropertyInfoDescriptor(name: "x")).CanBeSelectedFromDatabase);
    }
}
