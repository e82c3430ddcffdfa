using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    /// <summary>
    /// Maps each item id to the set of identity ids that the SQL given by the caller returns for
    /// it.
    /// </summary>
    internal class SqlHasUserVisibilityPolicyAccessQuery : IQuery<HasUserVisibilityPolicyAccessContext, IDictionary<string, ISet<string>>>
    {
        private readonly IDatabase _database;

        public SqlHasUserVisibilityPolicyAccessQuery(IDatabase database)
        {
            _database = database;
        }

        public IDictionary<string, ISet<string>> Ask(HasUserVisibilityPolicyAccessContext context)
        {
            // An empty id list returns null rather than an empty dictionary and skips the
            // database, so callers must check for null.
            if (!context.ItemIds.Any())
            {
                return null;
            }
            
            // All ids are joined into one comma-separated text parameter, for example "A,B,C", so
            // the caller's SQL must split @itemIds itself.
            var parameters = new InnovatorDBCommandParameterCollection
            {
               { "@itemIds", InnovatorDataType.text_, string.Join(",", context.ItemIds.ToList()) }
            };
            
            // The SQL text comes from the context, and it must return the columns ItemId and
            // SOURCE_IDENTITY_ID.
            var results = _database.InnDatabase.ExecuteSelectCommand(context.Sql, parameters).Enumerate();
            var mapped = new Dictionary<string, ISet<string>>();
            foreach (var dataset in results)
            {
                var macControlledItemId = dataset.GetValue<string>("ItemId");
                var macExemptIdentityId = dataset.GetValue<string>("SOURCE_IDENTITY_ID");
                // Rows are grouped by item id. For example, the rows (A,X), (A,Y), (B,X) and (A,X)
                // give A→{X,Y} and B→{X}, because the HashSet drops the repeated pair.
                if(!mapped.TryGetValue(macControlledItemId, out var currentExemptIdentities))
                {
                    currentExemptIdentities = new HashSet<string>();
                    mapped[macControlledItemId] = currentExemptIdentities;
                }
                currentExemptIdentities.Add(macExemptIdentityId);
            }
            // Item ids with no returned rows do not appear as keys.
            return mapped;
        }
    }
}
