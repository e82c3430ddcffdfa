/*
 * Runs the SQL built by the x-class SQL generator and turns each returned row into a read-only map
 * from x-class name to a flag, keyed by the row's ID. The class names come from the same
 * method-call expressions the generator used, so each name matches a column alias in the result.
 * If either the id sequence or the expression sequence is empty, the method returns an empty
 * result without touching the database.
 */
using System.Linq;
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XClassifications
{
    internal class FetchXClassClassifications :
        IQuery<XClassClassificationsByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>>
    {
        private readonly IFetchXClassClassificationsSqlGenerator _fetchXClassClassificationsSqlGenerator;
        private readonly IDatabase _database;


        public FetchXClassClassifications(IFetchXClassClassificationsSqlGenerator fetchXClassClassificationsSqlGenerator,
            IDatabase database)
        {
            _database = database;
            _fetchXClassClassificationsSqlGenerator = fetchXClassClassificationsSqlGenerator;
        }

        public IDictionary<string, IReadOnlyDictionary<string, bool>> Ask(XClassClassificationsByItemIdQueryContext context)
        {
            IDictionary<string, IReadOnlyDictionary<string, bool>> result = new Dictionary<string, IReadOnlyDictionary<string, bool>>();

            // This check means no query is sent for an empty list, and callers get an empty
            // dictionary rather than null.
            if (!context.ItemIds.Any() || !context.IsClassifiedByClassMethodCallExpressions.Any())
            {
                return result;
            }

            SqlQuery sqlQuery = _fetchXClassClassificationsSqlGenerator.GetSqlQuery(context);

            IEnumerable<IInnovatorDataSet> innovatorDataSets = _database.InnDatabase.ExecuteSelectCommand(sqlQuery.Sql, sqlQuery.Parameters).Enumerate();

            // The names go into a set, so a class named by several expressions is read once and
            // the inner Add never sees a duplicate key.
            var allXClassNames =
                context.IsClassifiedByClassMethodCallExpressions.Select(x => ((Aras.QueryBuilder.Constant)x.Parameters.Single<Aras.QueryBuilder.Value>()).Value).ToHashSet();

            foreach (IInnovatorDataSet innovatorDataSet in innovatorDataSets)
            {
                string id = innovatorDataSet.GetValue<string>("ID");

                var dictionary = new Dictionary<string, bool>();

                foreach (string xClassName in allXClassNames)
                {
                    // Reads the column aliased by this class name, which the CASE expression fills
                    // with '1' or '0'.
                    bool resultXClassValue = innovatorDataSet.GetValue<bool>(xClassName);
                    dictionary.Add(xClassName, resultXClassValue);
                }

                // Add throws if two rows carry the same ID.
                result.Add(id, new System.Collections.ObjectModel.ReadOnlyDictionary<string, bool>(dictionary));
            }

            return result;
        }
    }
}
