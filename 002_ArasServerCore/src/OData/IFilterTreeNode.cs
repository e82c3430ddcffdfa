namespace Aras.Server.Core.OData
{
    /// <summary>
    /// A node of a parsed $filter expression.
    /// </summary>
    internal interface IFilterTreeNode
    {
        FilterTreeNodeType NodeType { get; }

        /// <summary>
        /// The token the node was made from: the operator of an operation, the name of a function,
        /// the text of a property or a constant.
        /// </summary>
        FilterToken FilterToken { get; }
    }
}
