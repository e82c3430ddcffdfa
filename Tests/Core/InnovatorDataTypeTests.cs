/*
 * Checks two conversions. The first turns an AML data type name into the .NET type MAC conditions
 * read, through DataTypesConverter and NetTypeConverter. The second maps VersioningDisciplineType
 * to and from its text.
 */
using System;
using Aras.Server.Core;
using Aras.Server.Core.AccessControl.Mandatory;
using Xunit;

namespace Aras.Tests.Core;

public class InnovatorDataTypeTests
{
    [Fact]
    public void AmlDataTypeNameGivesTheNetTypeThatMacConditionsRead()
    {
        // The flag chooses a nullable form: float not required gives double?, while boolean gives
        // bool even when not required.
        Type NetType(string aml, bool required = true) =>
            NetTypeConverter.GetNetType(DataTypesConverter.StringToInnDataTypes(aml), required);

        Assert.Equal(typeof(int), NetType("integer"));
        Assert.Equal(typeof(double?), NetType("float", false));
        Assert.Equal(typeof(decimal), NetType("decimal"));
        Assert.Equal(typeof(DateTime), NetType("date"));
        Assert.Equal(typeof(bool), NetType("boolean", false));
        Assert.Equal(typeof(string), NetType("item"));
        Assert.Equal(typeof(string), NetType("list"));
        Assert.Throws<ArgumentOutOfRangeException>(() => NetType("image"));
    }

    [Fact]
    public void VersioningDisciplineTextRoundTripsAndEmptyIsNone()
    {
        foreach (var text in new[] { "0", "1", "BaselineVersioningDiscipline" })
        {
            Assert.Equal(text, VersioningDisciplineTypeHelper.ToString(VersioningDisciplineTypeHelper.ToEnum(text)));
        }

        // Empty text maps to None, and None has no text form, so None alone does not round-trip.
        Assert.Equal(VersioningDisciplineType.None, VersioningDisciplineTypeHelper.ToEnum(""));
        Assert.Throws<NotImplementedException>(() => VersioningDisciplineTypeHelper.ToString(VersioningDisciplineType.None));
    }
}
