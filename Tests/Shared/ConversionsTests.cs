/*
 * Checks the project's Visual Basic-style conversions of configuration text: booleans from words
 * or numeric text, integers rounded from decimal text, and InvalidCastException for text that is
 * neither a number nor a boolean.
 */
using Aras.VisualBasic.CompilerServices;
using Xunit;

namespace Aras.Tests.Shared;

public class ConversionsTests
{
    [Fact]
    public void ConfigurationTextConvertsTheVisualBasicWay()
    {
        Assert.True(Conversions.ToBoolean("True"));
        // Numeric text is accepted for booleans as well as the words True and False.
        Assert.True(Conversions.ToBoolean("1"));
        Assert.False(Conversions.ToBoolean((object)"false"));
        // Numbers round half to even, so "2.5" gives 2 and "3.5" gives 4.
        Assert.Equal(2, Conversions.ToInteger("2.5"));
        Assert.Equal(4, Conversions.ToInteger((object)"3.5"));
        Assert.Equal(-1L, Conversions.ToLong("-1"));
        Assert.Equal("True", Conversions.ToString(true));
    }

    [Fact]
    public void TextThatIsNoNumberOrBooleanThrows()
    {
        Assert.Throws<InvalidCastException>(() => Conversions.ToBoolean("yes"));
        Assert.Throws<InvalidCastException>(() => Conversions.ToInteger("abc"));
    }
}
