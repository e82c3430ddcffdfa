namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Kinds of the tokens of a $filter expression.
    /// </summary>
    internal enum FilterTokenType
    {
        PropertyName,
        BinaryOperator,
        Constant,
        Null,
        FunctionName,
        OpenParentheses,
        CloseParentheses,
        And,
        Or,
        UnaryOperator
    }
}
