/*
 * Represents one query item as a node in a directed graph keyed by int ids. Child nodes and edges
 * are not stored on the node: on first access they are looked up from the shared graph by this
 * node's id and then cached. Property reads go to the item's properties container.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.DirectedGraph;

namespace Aras.Server.Core.QueryBuilder
{
	public sealed class QueryBuilderNode : IGraphNode<int>
	{
		private readonly IQueryBuilderItemPropertiesContainer _itemPropertiesContainer;
		private readonly int _graphNodeId;
		private readonly IGraph<int, QueryBuilderNode, QueryBuilderEdge> _graph;
		private List<QueryBuilderNode> _childNodes;
		private List<QueryBuilderEdge> _childEdges;


		internal QueryBuilderNode(string itemId, QueryItem queryItem, IQueryBuilderItemPropertiesContainer itemPropertiesContainer, int graphNodeId, IGraph<int, QueryBuilderNode, QueryBuilderEdge> graph)
		{
			ItemId = itemId;
			QueryItem = queryItem;

			_itemPropertiesContainer = itemPropertiesContainer;
			_graphNodeId = graphNodeId;
			_graph = graph;
		}

		public string ItemId { get; }

		/// <summary>
		/// Several edges can lead to the same child, so Distinct keeps one entry per child node.
		/// The list is built only once, so edges added to the graph afterwards are not seen.
		/// </summary>
		public IEnumerable<QueryBuilderNode> ChildNodes =>
			_childNodes ?? (_childNodes = _graph.GetEdgesByParentKey(_graphNodeId)
				.Select(x => x.ChildNode).Distinct().ToList());

		public IEnumerable<QueryBuilderEdge> ChildEdges =>
			_childEdges ?? (_childEdges = _graph.GetEdgesByParentKey(_graphNodeId).ToList());

		public QueryItem QueryItem { get; }

		#region IGraphNode implementation

		/// <summary>
		/// The graph id is exposed only through the explicit IGraphNode&lt;int&gt; implementation.
		/// </summary>
		int IGraphNode<int>.Key => _graphNodeId;

		#endregion

		#region Special Properties methods

		public string GetProperty(string propertyName)
		{
			return _itemPropertiesContainer.GetPropertyValue(propertyName);
		}

		public string GetPropertyKeyedName(string propertyName)
		{
			return _itemPropertiesContainer.GetPropertyKeyedName(propertyName);
		}

		public bool TryGetProperty(string propertyName, out string propertyValue)
		{
			return _itemPropertiesContainer.TryGetPropertyValue(propertyName, out propertyValue);
		}

		#endregion
	}
}
