/*
 * Finds the MAC policies in a given state and builds a MacPolicy object from each matching policy
 * row. The constructor wires a DataSetMacPolicyMapper to three per-policy sub-queries: conditions,
 * controlled item types and exempt identities. All three sub-queries use the same database as this
 * query. Ask binds the state, runs the select and maps every returned row before returning the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    internal sealed class SqlFindMacPoliciesByStateQuery : IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>>
    {
        /// <summary>
        /// The selected columns are the ones read from each row by the policy mapper, so adding or
        /// renaming a column must match it.
        /// </summary>
        public const string FindMacPoliciesByStateQuery = "SELECT [ID]\r\n\t,[CAN_DELETE]\r\n\t,[CAN_DISCOVER]\r\n\t,[CAN_GET]\r\n\t,[CAN_UPDATE]\r\n\t,[DESCRIPTION]\r\n\t,[SHOW_PERMISSIONS_WARNING]\r\n\t,[NAME]\r\nFROM [innovator].[MP_MACPOLICY]\r\nWHERE [STATE] = @state";

        private readonly IDatabase _database;
        private readonly DataSetMacPolicyMapper _macPolicyMapper;

        public SqlFindMacPoliciesByStateQuery(
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheIdentity cacheIdentity)
        {
            _database = database;
            // The sub-queries share this query's database and the given caches, and they reach the
            // mapper only through this constructor.
            _macPolicyMapper = new DataSetMacPolicyMapper(new SqlFindMacConditionsByMacPolicyQuery(_database),
                new SqlFindMacControlledItemsByMacPolicyQuery(_database, cacheItemType),
                new SqlFindMacExemptIdentitiesByMacPolicyQuery(_database, cacheIdentity));
        }

        public IReadOnlyCollection<MacPolicy> Ask(FindMacPoliciesByStateContext context)
        {
            // A null context throws an error at once instead of failing later when State is read.
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            
            // The state is bound as a string parameter, not inserted into the SQL text.
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@state", InnovatorDataType.string_, context.State }
            };
            return _database.InnDatabase.ExecuteSelectCommand(FindMacPoliciesByStateQuery, parameters)
                .Enumerate().Select(_macPolicyMapper.Map).ToList();
        }
    }
}
