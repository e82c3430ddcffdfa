using System.Collections.Generic;

namespace Aras.QueryBuilder
{
    /// <summary>
    /// One qry_QueryItem of a query definition: the item type it reads, its alias, its filter
    /// condition, the properties it selects and the references joining it to other query items.
    /// </summary>
    public sealed class QueryItem
    {
        public string RefId { get; set; }

        public string Alias { get; set; }

        public string ItemTypeId { get; set; }

        /// <summary>
        /// The parsed filter_xml; null when the query item has no condition.
        /// </summary>
        public Expression Condition { get; set; }

        public ICollection<QueryItemProperty> SelectProperties { get; set; } = new List<QueryItemProperty>();

        /// <summary>
        /// References whose parent is this query item.
        /// </summary>
        public IList<QueryReference> OutgoingReferences { get; } = new List<QueryReference>();

        /// <summary>
        /// References whose child is this query item.
        /// </summary>
        public IList<QueryReference> IncomingReferences { get; } = new List<QueryReference>();
    }
}
