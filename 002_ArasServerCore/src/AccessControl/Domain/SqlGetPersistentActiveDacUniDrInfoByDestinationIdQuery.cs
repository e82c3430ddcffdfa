/*
 * Reads stored derived relationship links for one destination item from UNIDR_RELATIONSHIP and
 * returns one UniDrInfo per distinct pair of departure id and relationship id.
 */
using System;
using System.Collections.Generic;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Domain
{
    internal class SqlGetPersistentActiveDacUniDrInfoByDestinationIdQuery : IQuery<GetPersistentUniDrInfoByDestinationIdContext, IEnumerable<UniDrInfo>>
    {
        private readonly IDatabase _database;

        /// <summary>
        /// DISTINCT makes a pair stored more than once appear once.
        /// </summary>
        private const string GetUnidrsByDestinationIdSql = @"
SELECT DISTINCT DEPARTURE_ID, DR_RELATIONSHIP_ID
FROM innovator.UNIDR_RELATIONSHIP
WHERE DESTINATION_ID = @destinationId";

        public SqlGetPersistentActiveDacUniDrInfoByDestinationIdQuery(IDatabase database)
        {
            _database = database;
        }

        public IEnumerable<UniDrInfo> Ask(GetPersistentUniDrInfoByDestinationIdContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var commandParameters = new InnovatorDBCommandParameterCollection();
            commandParameters.Add("@destinationId", InnovatorDataType.item_, context.DestinationId);

            IInnovatorDataSet dataset = _database.InnDatabase.ExecuteSelectCommand(GetUnidrsByDestinationIdSql, commandParameters);

            // Capacity is taken from the row count; a destination with no stored links gives an
            // empty list.
            List<UniDrInfo> result = new List<UniDrInfo>(dataset.RowsNumber);

            foreach (IInnovatorDataSet row in dataset.Enumerate())
            {
                var departureId = row.GetValue<string>("DEPARTURE_ID");
                var derivedRelationshipId = row.GetValue<string>("DR_RELATIONSHIP_ID");
                result.Add(new UniDrInfo(departureId, derivedRelationshipId));
            }

            return result;
        }
    }
}
