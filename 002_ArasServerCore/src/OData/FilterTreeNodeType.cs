namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Kinds of the nodes of a parsed $filter expression.
    /// </summary>
    internal enum FilterTreeNodeType
    {
        BinaryOperator,
        UnaryOperator,
        FunctionCall,
        Property,
        Constant
    }
}
