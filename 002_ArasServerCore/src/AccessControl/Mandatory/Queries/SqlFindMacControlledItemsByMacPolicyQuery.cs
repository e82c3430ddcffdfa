/*
 * Loads the item types a MAC policy controls by reading the related ids of its controlled-type
 * relationship rows and turning each row into an ItemTypeInfo through a mapper backed by the
 * item-type cache. The caller supplies the policy id in the context, and the mapper is built once
 * in the constructor and reused on every call.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    internal sealed class SqlFindMacControlledItemsByMacPolicyQuery : IQuery<FindMacControlledItemsByMacPolicyContext, IReadOnlyCollection<ItemTypeInfo>>
    {
        /// <summary>
        /// Rows are ordered by relationship ID, so repeated calls for the same policy return item
        /// types in a stable order.
        /// </summary>
        public const string FindMacConditionsByMacPolicyQuery = "SELECT [RELATED_ID]\r\nFROM [innovator].[MP_MACPOLICYCONTROLLEDTYPE]\r\nWHERE [SOURCE_ID] = @macpolicyid\r\nORDER BY [ID]";

        private readonly IDatabase _database;
        private readonly MacControlledItemTypeMapper _macControlledItemTypeMapper;

        public SqlFindMacControlledItemsByMacPolicyQuery(IDatabase database, ICacheItemType cacheItemType)
        {
            _database = database;
            _macControlledItemTypeMapper = new MacControlledItemTypeMapper(cacheItemType);
        }

        public IReadOnlyCollection<ItemTypeInfo> Ask(FindMacControlledItemsByMacPolicyContext context)
        {
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@macpolicyid", InnovatorDataType.item_, context.MacPolicyId }
            };
            // ToList runs the select and maps every row before returning, so the caller gets a
            // finished collection that is empty when the policy has no rows.
            return _database.InnDatabase.ExecuteSelectCommand(FindMacConditionsByMacPolicyQuery, parameters)
                .Enumerate().Select(_macControlledItemTypeMapper.Map).ToList();
        }
    }
}
