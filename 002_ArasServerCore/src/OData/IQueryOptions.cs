/*
 * Parsed OData query options: count, filter, select, ordering, paging and expansion.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
namespace Aras.Server.Core.OData
{
    interface IQueryOptions
    {
        bool Count { get; }
        /// <summary>
        /// Each expanded name maps to its own IQueryOptions, so options can nest at every expanded
        /// level.
        /// </summary>
        IDictionary<string, IQueryOptions> Expand { get; }
        IFilterTreeNode Filter { get; }
        ISelectStatement Select { get; set; }
        bool ExpandAll { get; }
        Segment ID { get; }
        string Language { get; }
        string OrderBy { get; }
        int Skip { get; }
        SkipToken? SkipToken { get; }
        int Top { get; }
        NameValueCollection RawQueryOptionsCollection { get; }

    }
}
