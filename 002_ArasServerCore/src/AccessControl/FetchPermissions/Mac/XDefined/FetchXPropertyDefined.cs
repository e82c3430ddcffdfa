/*
 * Reads, for a batch of item ids, whether each xProperty named by the is-defined conditions is
 * defined on each item. The SQL generator builds one select from the context, and Ask maps each
 * returned row to its ID and one boolean per xProperty name.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.DBClasses;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XDefined
{
    internal class FetchXPropertyDefined : IQuery<XPropertyDefinedByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>>
    {
        private readonly IFetchXPropertyDefinedSqlGenerator _fetchXPropertyDefinedSqlGenerator;
        private readonly IDatabase _database;

        public FetchXPropertyDefined(IFetchXPropertyDefinedSqlGenerator fetchXPropertyDefinedSqlGenerator, IDatabase database)
        {
            _database = database;
            _fetchXPropertyDefinedSqlGenerator = fetchXPropertyDefinedSqlGenerator;
        }

        public IDictionary<string, IReadOnlyDictionary<string, bool>> Ask(XPropertyDefinedByItemIdQueryContext context)
        {
            var result = new Dictionary<string, IReadOnlyDictionary<string, bool>>();

            // With no items or no conditions no query runs, and the empty map makes every item's
            // lookup in the handler yield null.
            if (!context.ItemIds.Any() || !context.IsXPropertyDefinedMethodCallExpressions.Any())
            {
                return result;
            }

            var sqlQuery = _fetchXPropertyDefinedSqlGenerator.GetSqlQuery(context);

            var resultRows = _database.InnDatabase.ExecuteSelectCommand(sqlQuery.Sql, sqlQuery.Parameters).Enumerate();

            // Each condition's single argument must be a Constant holding the xProperty name;
            // Single and the cast throw otherwise, and the set drops repeated names.
            var xPropertyNames = context.IsXPropertyDefinedMethodCallExpressions
                .Select(x => ((Constant)x.Parameters.Single()).Value)
                .ToHashSet();

            // Example: names {x1, x2} and a row with ID A, x1 true and x2 false give A → {x1:
            // true, x2: false}; an item without a row gets no entry.
            foreach (var resultRow in resultRows)
            {
                var itemId = resultRow.GetValue<string>("ID");
                var allowedPropertiesValues = new Dictionary<string, bool>(xPropertyNames.Count);

                foreach (var xPropertyName in xPropertyNames)
                {
                    var isPropertyAllowed = resultRow.GetValue<bool>(xPropertyName);
                    allowedPropertiesValues.Add(xPropertyName, isPropertyAllowed);
                }

                result.Add(itemId, allowedPropertiesValues);
            }

            return result;
        }
    }
}
