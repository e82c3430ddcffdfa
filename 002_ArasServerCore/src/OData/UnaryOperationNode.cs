namespace Aras.Server.Core.OData
{
    /// <summary>
    /// A "not" and the branch it negates.
    /// </summary>
    internal sealed class UnaryOperationNode : IFilterTreeNode
    {
        public FilterTreeNodeType NodeType => FilterTreeNodeType.UnaryOperator;

        public FilterToken FilterToken { get; }

        /// <summary>
        /// Null until the branch that follows the "not" is parsed.
        /// </summary>
        public IFilterTreeNode Expression { get; set; }
    }
}
