namespace Aras.Server.Core.OData
{
    /// <summary>
    /// A comparison of a property with a constant, or an and/or of two branches.
    /// </summary>
    internal sealed class BinaryOperationNode : IFilterTreeNode
    {
        public BinaryOperationNode()
        {
        }

        public BinaryOperationNode(IFilterTreeNode left, BinaryOperationType operationType, IFilterTreeNode right, FilterToken filterToken)
        {
            Left = left;
            OperationType = operationType;
            Right = right;
            FilterToken = filterToken;
        }

        public FilterTreeNodeType NodeType => FilterTreeNodeType.BinaryOperator;

        public FilterToken FilterToken { get; }

        public BinaryOperationType OperationType { get; set; }

        public IFilterTreeNode Left { get; set; }

        /// <summary>
        /// Null while an "and" waits for its right side.
        /// </summary>
        public IFilterTreeNode Right { get; set; }
    }
}
