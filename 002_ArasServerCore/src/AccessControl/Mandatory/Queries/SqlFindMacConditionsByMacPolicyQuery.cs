/*
 * Selects the condition rows whose SOURCE_ID is the given policy id and maps each one through
 * MacConditionMapper. A policy with no condition rows gives an empty collection.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    /// <summary>
    /// Returns the conditions of one policy (its mp_MacCondition relationships), in row id order.
    /// </summary>
    internal sealed class SqlFindMacConditionsByMacPolicyQuery : IQuery<FindMacConditionsByMacPolicyContext, IReadOnlyCollection<MacCondition>>
    {
        /// <summary>
        /// These columns are the ones the row mapper reads; CONDITION_XML holds the condition text.
        /// </summary>
        private const string FindMacConditionsByMacPolicyQuery = "SELECT [ID]\r\n\t,[REF_ID]\r\n\t,[NAME]\r\n\t,[DESCRIPTION]\r\n\t,[CONDITION_XML]\r\nFROM [innovator].[MP_MACCONDITION]\r\nWHERE [SOURCE_ID] = @macpolicyid\r\nORDER BY [ID]";

        private readonly IDatabase _database;

        public SqlFindMacConditionsByMacPolicyQuery(IDatabase database)
        {
            _database = database;
        }

        public IReadOnlyCollection<MacCondition> Ask(FindMacConditionsByMacPolicyContext context)
        {
            // The policy id is bound as an item-typed parameter rather than concatenated into the
            // SQL text.
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@macpolicyid", InnovatorDataType.item_, context.MacPolicyId }
            };
            return _database.InnDatabase.ExecuteSelectCommand(FindMacConditionsByMacPolicyQuery, parameters)
                .Enumerate().Select(MacConditionMapper.Map).ToList();
        }
    }
}
