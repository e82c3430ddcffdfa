/*
 * Wraps one query result item as a node in a directed graph: property reads go straight to a
 * properties container, and child items come from the graph edges leaving this item's node.
 */
using Aras.Server.Core.DirectedGraph;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.QueryBuilder
{
  public sealed class QueryBuilderItem
  {
    private List<QueryBuilderItem> _children;
    private readonly IQueryBuilderItemPropertiesContainer _itemPropertiesContainer;
    private readonly IGraph<int, QueryBuilderItem> _graph;
    /// <summary>
    /// Key used to look up this item's outgoing edges in _graph.
    /// </summary>
    private readonly int _graphNodeId;

    internal QueryBuilderItem(
      string id
      , QueryReference queryReference
      , IQueryBuilderItemPropertiesContainer itemPropertiesContainer
      , int graphNodeId
      , IGraph<int, QueryBuilderItem> graph
    )
    {
      Id = id;
      QueryReference = queryReference;
      _itemPropertiesContainer = itemPropertiesContainer;
      _graphNodeId = graphNodeId;
      _graph = graph;
    }

    public string Id { get; }

    /// <summary>
    /// Built on first read from the edges whose parent key is this item's node id, then cached, so
    /// edges added or removed later in the graph are not reflected.
    /// </summary>
    public IEnumerable<QueryBuilderItem> Children =>
      _children ?? (_children = _graph.GetEdgesByParentKey(_graphNodeId).Select(x => x.ChildNode).ToList());

    public QueryReference QueryReference { get; }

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
  }
}
