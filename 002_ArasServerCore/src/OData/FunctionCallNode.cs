using System.Collections.Generic;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// A function call of $filter such as startswith(name,'a'): its name and the values of its
    /// arguments in order.
    /// </summary>
    internal sealed class FunctionCallNode : IFilterTreeNode
    {
        public FunctionCallNode(string name, FilterToken filterToken)
        {
            Name = name;
            FilterToken = filterToken;
        }

        public FilterTreeNodeType NodeType => FilterTreeNodeType.FunctionCall;

        public FilterToken FilterToken { get; }

        public string Name { get; }

        public IList<string> Arguments { get; } = new List<string>();
    }
}
