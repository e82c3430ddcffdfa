namespace Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions
{
    /// <summary>
    /// What an <see cref="ICSharpMethodCallExpressionGenerator"/> is given to turn one method call
    /// of a policy condition into a C# expression. Its generator is not among the parts, so it
    /// carries nothing yet.
    /// </summary>
    internal sealed class CSharpMethodCallExpressionGeneratorContext
    {
    }
}
