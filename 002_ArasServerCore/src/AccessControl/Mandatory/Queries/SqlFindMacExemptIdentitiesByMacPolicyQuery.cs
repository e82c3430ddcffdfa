/*
 * Loads the identities exempt from a MAC policy by reading the related ids of its exempt-identity
 * relationship rows and turning each row into an IdentityInfo through a mapper backed by the
 * identity cache. The mapper is created once per query instance, and each Ask call takes the
 * policy id from its context and returns a fully built list.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    internal sealed class SqlFindMacExemptIdentitiesByMacPolicyQuery : IQuery<FindMacExemptIdentitiesByMacPolicyContext, IReadOnlyCollection<IdentityInfo>>
    {
        /// <summary>
        /// Ordering by relationship ID keeps the exempt identities in a stable order from one call
        /// to the next.
        /// </summary>
        private const string FindMacConditionsByMacPolicyQuery = "SELECT [RELATED_ID]\r\nFROM [innovator].[MP_MACPOLICYEXEMPTIDENTITY]\r\nWHERE [SOURCE_ID] = @macpolicyid\r\nORDER BY [ID]";

        private readonly IDatabase _database;
        private readonly MacExemptIdentityMapper _macExemptIdentityMapper;

        public SqlFindMacExemptIdentitiesByMacPolicyQuery(IDatabase database, ICacheIdentity cacheIdentity)
        {
            _database = database;
            _macExemptIdentityMapper = new MacExemptIdentityMapper(cacheIdentity);
        }

        public IReadOnlyCollection<IdentityInfo> Ask(FindMacExemptIdentitiesByMacPolicyContext context)
        {
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@macpolicyid", InnovatorDataType.item_, context.MacPolicyId }
            };
            // Each selected row passes through the exempt-identity mapper, and ToList finishes the
            // work before returning.
            return _database.InnDatabase.ExecuteSelectCommand(FindMacConditionsByMacPolicyQuery, parameters)
                .Enumerate().Select(_macExemptIdentityMapper.Map).ToList();
        }
    }
}
