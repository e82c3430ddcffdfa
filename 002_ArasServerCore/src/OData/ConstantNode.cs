namespace Aras.Server.Core.OData
{
    /// <summary>
    /// A constant of $filter: the text of a string literal without its quotes, a number, true,
    /// false or null.
    /// </summary>
    internal sealed class ConstantNode : IFilterTreeNode
    {
        public ConstantNode(string value, FilterToken filterToken)
        {
            Value = value;
            FilterToken = filterToken;
        }

        public FilterTreeNodeType NodeType => FilterTreeNodeType.Constant;

        public FilterToken FilterToken { get; }

        public string Value { get; }
    }
}
