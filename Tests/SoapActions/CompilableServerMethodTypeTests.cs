/*
 * Checks that the method-type parser accepts C# and VB, including lowercase "vb", and refuses
 * other languages and null.
 */
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.SoapActions;

public class CompilableServerMethodTypeTests
{
    [Fact]
    public void OnlyCSharpAndVbMethodsAreCompiledOnTheServer()
    {
        Assert.True(CompilableServerMethodTypeParser.TryParse("C#", out var cs));
        Assert.Equal(CompilableServerMethodType.CSharp, cs);
        Assert.True(CompilableServerMethodTypeParser.TryParse("vb", out var vb));
        Assert.Equal(CompilableServerMethodType.VisualBasic, vb);
        Assert.False(CompilableServerMethodTypeParser.TryParse("JavaScript", out _));
        // Null gives false rather than an exception.
        Assert.False(CompilableServerMethodTypeParser.TryParse(null!, out _));
    }
}
