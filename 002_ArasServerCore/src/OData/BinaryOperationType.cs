namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The binary operators of $filter. The names are the operators as written in the expression
    /// and, for the comparisons, the AML conditions they become.
    /// </summary>
    internal enum BinaryOperationType
    {
        and,
        or,
        eq,
        ne,
        gt,
        ge,
        lt,
        le
    }
}
