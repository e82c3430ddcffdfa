namespace Aras.Server.Core.OData
{
    /// <summary>
    /// A property path of $filter, its steps separated by '/'.
    /// </summary>
    internal sealed class PropertyNode : IFilterTreeNode
    {
        public PropertyNode(string propertyName, FilterToken filterToken)
        {
            PropertyName = propertyName;
            FilterToken = filterToken;
        }

        public FilterTreeNodeType NodeType => FilterTreeNodeType.Property;

        public FilterToken FilterToken { get; }

        public string PropertyName { get; }
    }
}
