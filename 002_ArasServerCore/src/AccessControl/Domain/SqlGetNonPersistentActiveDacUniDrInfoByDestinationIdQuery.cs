/*
 * Finds the departure items linked to one destination item through non-persistent derived
 * relationships. First it reads the relationships whose destination item type matches and whose
 * family is Non-Persistent and Active and has an Active DAC domain definition. Then, for each
 * relationship, it wraps the SQL from the generator in a query filtered by destination id and
 * relationship id. Each departure id found becomes a UniDrInfo. This makes one database round trip
 * per relationship after the first query.
 */
using System.Collections.Generic;
using System.Linq;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Domain
{
    internal class SqlGetNonPersistentActiveDacUniDrInfoByDestinationIdQuery : IQuery<GetNonPersistentUniDrInfoByDestinationIdContext, IEnumerable<UniDrInfo>>
    {
        private readonly IDatabase _database;
        private readonly INonPersistingDerivedRelationshipSqlGenerator _sqlGenerator;

        public SqlGetNonPersistentActiveDacUniDrInfoByDestinationIdQuery(IDatabase database, INonPersistingDerivedRelationshipSqlGenerator sqlGenerator)
        {
            _database = database;
            _sqlGenerator = sqlGenerator;
        }

        public IEnumerable<UniDrInfo> Ask(GetNonPersistentUniDrInfoByDestinationIdContext context)
        {
            var drRelationships = GetDrRelationshipsByDestinationItemTypeId(context.DestinationItemTypeId);
            return GetUniDrInfosByDrRelationships(context.DestinationId, drRelationships);
        }

        private DerivedRelationshipInfo[] GetDrRelationshipsByDestinationItemTypeId(string destinationItemTypeId)
        {
            // The joins act only as filters: a relationship is returned only when its family
            // passes both state checks and has an active domain definition.
            var commandText = @"
				SELECT
					[DR_RELATIONSHIP].[ID],
					[DR_RELATIONSHIP].[IMPLEMENTATION_QUERY],
					[DR_RELATIONSHIP].[DEPARTURE_ITEMTYPE_ID]
				FROM
					[innovator].[DR_RELATIONSHIP]
					JOIN [innovator].[DR_FAMILYELEMENT]
						ON [DR_FAMILYELEMENT].[DR_RELATIONSHIP_ID] = [DR_RELATIONSHIP].[ID]
					JOIN [innovator].[DR_RELATIONSHIPFAMILY]
						ON [DR_RELATIONSHIPFAMILY].[ID] = [DR_FAMILYELEMENT].[SOURCE_ID]
						AND [DR_RELATIONSHIPFAMILY].[DRS_PERSISTENT_TYPE] = 'Non-Persistent'
						AND [DR_RELATIONSHIPFAMILY].[STATE] = 'Active'
					JOIN [innovator].[DAC_DOMAINDEFINITION]
						ON [DAC_DOMAINDEFINITION].[DR_RELATIONSHIPFAMILY_ID] = [DR_RELATIONSHIPFAMILY].[ID]
						AND [DAC_DOMAINDEFINITION].[STATE] = 'Active'
				WHERE
					[DR_RELATIONSHIP].[DESTINATION_ITEMTYPE_ID] = @destanationItemTypeID";
            var queryParameters = new InnovatorDBCommandParameterCollection();
            queryParameters.Add("@destanationItemTypeID", InnovatorDataType.item_, destinationItemTypeId);

            // The destination item type id is not selected but passed in, because the WHERE clause
            // makes it the same for every row.
            var drRelationshipInfos =
                from x in _database.InnDatabase.ExecuteSelectCommand(commandText, queryParameters).Enumerate()
                select new DerivedRelationshipInfo(x.GetValue<string>("ID"), x.GetValue<string>("IMPLEMENTATION_QUERY"), x.GetValue<string>("DEPARTURE_ITEMTYPE_ID"), destinationItemTypeId);
            return drRelationshipInfos.ToArray();
        }

        private List<UniDrInfo> GetUniDrInfosByDrRelationships(string destinationItemId, DerivedRelationshipInfo[] drRelationships)
        {
            // Capacity is one per relationship, but each relationship can add zero or several
            // entries.
            var unidrs = new List<UniDrInfo>(drRelationships.Length);
            foreach (var dr in drRelationships)
            {
                // The generated SQL must expose id, destination_id and dr_relationship_id columns,
                // because the wrapping query reads and filters on them.
                string drRelationshipDerivedSql = _sqlGenerator.GenerateSql(dr);
                var departureItemIds = GetDepartureItemIdsBySqlStatement(drRelationshipDerivedSql, destinationItemId, dr.Id);
                // Example: relationship dr1 yielding departures A and B and dr2 yielding none give
                // [(A, dr1), (B, dr1)].
                unidrs.AddRange(departureItemIds.Select(x => new UniDrInfo(x, dr.Id)));
            }
            return unidrs;
        }

        private string[] GetDepartureItemIdsBySqlStatement(string sql, string destinationItemId, string drRelationshipId)
        {
            // The generated SQL is inlined as a derived table, while both ids are passed as
            // parameters.
            var query = $@"
				SELECT [X].[id]
				FROM ({sql}) AS [X]
				WHERE [X].[destination_id] = @destinationItemId AND [X].[dr_relationship_id] = @drRelationshipId";
            var queryParameters = new InnovatorDBCommandParameterCollection
            {
                { "@destinationItemId", InnovatorDataType.item_, destinationItemId },
                { "@drRelationshipId", InnovatorDataType.item_, drRelationshipId }
            };

            var departureItemIds = _database.InnDatabase
                .ExecuteSelectCommand(query, queryParameters)
                .Enumerate()
                .Select(x => x.GetValue<string>("id"))
                .ToArray();
            return departureItemIds;
        }
    }
}
