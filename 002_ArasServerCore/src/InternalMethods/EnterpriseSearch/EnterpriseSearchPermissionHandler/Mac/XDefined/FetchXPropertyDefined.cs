/*
 * Runs the SQL built by the x-property-defined SQL generator and turns each returned row into a
 * read-only map from x-property name to a flag, keyed by the row's ID. The names come from the
 * same method-call expressions the generator used, so each name matches a column alias. If either
 * the id sequence or the expression sequence is empty, the method returns an empty result without
 * a database call.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined
{
    internal class FetchXPropertyDefined :
        IQuery<XPropertyDefinedByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>>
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
            IDictionary<string, IReadOnlyDictionary<string, bool>> result = new Dictionary<string, IReadOnlyDictionary<string, bool>>();

            if (!context.ItemIds.Any() || !context.IsXPropertyDefinedMethodCallExpressions.Any())
            {
                return result;
            }

            SqlQuery sqlQuery = _fetchXPropertyDefinedSqlGenerator.GetSqlQuery(context);

            IEnumerable<IInnovatorDataSet> innovatorDataSets = _database.InnDatabase.ExecuteSelectCommand(sqlQuery.Sql, sqlQuery.Parameters).Enumerate();

            // The names go into a set, so a property named by several expressions is read once and
            // the inner Add never sees a duplicate key.
            var allPropertyNames =
                context.IsXPropertyDefinedMethodCallExpressions.Select(x => ((Aras.QueryBuilder.Constant)x.Parameters.Single<Aras.QueryBuilder.Value>()).Value).ToHashSet();

            foreach (IInnovatorDataSet innovatorDataSet in innovatorDataSets)
            {
                string id = innovatorDataSet.GetValue<string>("ID");

                var dictionary = new Dictionary<string, bool>();

                foreach (string propertyName in allPropertyNames)
                {
                    // Reads the column aliased by this name, which the CASE expression fills with
                    // '1' or '0'.
                    bool resultPropertyValue = innovatorDataSet.GetValue<bool>(propertyName);
                    dictionary.Add(propertyName, resultPropertyValue);
                }

                // Add throws if two rows carry the same ID.
                result.Add(id, new System.Collections.ObjectModel.ReadOnlyDictionary<string, bool>(dictionary));
            }

            return result;
        }
    }
}
