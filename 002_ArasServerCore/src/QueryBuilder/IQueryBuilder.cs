using System.Collections.Generic;
using System.Data.Common;
using Aras.IOM;

// ReSharper disable once CheckNamespace
namespace Aras.Server.Core.QueryBuilder
{
    public interface IQueryBuilder
    {
        /// <exception cref="ServerException" />
        /// <exception cref="DBException" />
        Item GetQueryDefinition(string id);
        /// <summary>
        /// Runs a query definition item and returns its result nodes.
        /// </summary>
        IEnumerable<QueryBuilderNode> ExecuteQueryDefinition(Item queryDefinition);
    }
}
