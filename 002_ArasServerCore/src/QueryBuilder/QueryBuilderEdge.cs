using Aras.Server.Core.DirectedGraph;

namespace Aras.Server.Core.QueryBuilder
{
    /// <summary>
    /// Represents a directed edge between <see cref="QueryBuilderNode"/> instances in a query builder graph.
    /// </summary>
    public sealed class QueryBuilderEdge : IGraphEdge<int>, IConcatableGraphEdge<int, QueryBuilderEdge>
    {
        /// <summary>
        /// Key of the parent node; the node is looked up in the graph on each access.
        /// </summary>
        private readonly int _parentKey;
        private readonly int _childKey;
        private readonly IGraph<int, QueryBuilderNode, QueryBuilderEdge> _graph;

        internal QueryBuilderEdge(
            int parentKey,
            int childKey,
            string queryReferenceRefId,
            IGraph<int, QueryBuilderNode, QueryBuilderEdge> graph)
        {
            this._parentKey = parentKey;
            this._childKey = childKey;
            this.QueryReferenceRefId = queryReferenceRefId;
            this._graph = graph;
        }

        /// <summary>
        /// Gets the reference identifier of the <see cref="QueryReference"/> that this edge is connected to, if applicable.
        /// </summary>
        public string QueryReferenceRefId { get; }

        /// <summary>
        /// Gets the parent node of this edge, or <c>null</c> if there is no parent node.
        /// </summary>
        public QueryBuilderNode ParentNode => this._graph.GetNode(this._parentKey);

        /// <summary>
        /// Gets the child node of this edge, or <c>null</c> if there is no child node.
        /// </summary>
        public QueryBuilderNode ChildNode => this._graph.GetNode(this._childKey);

        int IGraphEdge<int>.ParentKey => this._parentKey;

        int IGraphEdge<int>.ChildKey => this._childKey;

        QueryBuilderEdge IConcatableGraphEdge<int, QueryBuilderEdge>.ConcatWithOutcomingEdge(QueryBuilderEdge outcomingEdge)
        {
            // Joining this edge with the next one gives a single edge from this parent to that
            // edge's child, keeping the outgoing edge's reference id.
            return new QueryBuilderEdge(this._parentKey, outcomingEdge._childKey, outcomingEdge.QueryReferenceRefId, this._graph);
        }

        QueryBuilderEdge IConcatableGraphEdge<int, QueryBuilderEdge>.ConcatWithIncomingEdge(QueryBuilderEdge incomingEdge)
        {
            // Joining an incoming edge gives a single edge from its parent to this child, keeping
            // this edge's reference id.
            return new QueryBuilderEdge(incomingEdge._parentKey, this._childKey, this.QueryReferenceRefId, this._graph);
        }
    }
}
