/*
 * Loads, for one destination item id, the distinct departure id and derived relationship id pairs
 * from UNIDR_RELATIONSHIP and returns them as UniDrInfo objects. The context only carries the id,
 * and Ask runs one parameterised select and maps each row.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Domain
{
	internal class GetUniDrInfoByDestinationIdContext
	{
		public GetUniDrInfoByDestinationIdContext(string destinationId)
		{
			DestinationId = destinationId;
		}

		public string DestinationId { get; }
	}

	internal class SqlGetUniDrInfoByDestinationIdQuery: IQuery<GetUniDrInfoByDestinationIdContext, IEnumerable<UniDrInfo>>
	{
		private readonly IDatabase _database;

		/// <summary>
		/// DISTINCT merges repeated departure and relationship pairs into one result row.
		/// </summary>
		private const string GetUnidrsByDestinationIdSql = @"
SELECT DISTINCT DEPARTURE_ID, DR_RELATIONSHIP_ID
FROM innovator.UNIDR_RELATIONSHIP
WHERE DESTINATION_ID = @destinationId";

		public SqlGetUniDrInfoByDestinationIdQuery(IDatabase database)
		{
			_database = database;
		}

		public IEnumerable<UniDrInfo> Ask(GetUniDrInfoByDestinationIdContext context)
		{
			if (context == null)
			{
				// A null context is rejected here, while a null DestinationId is passed on as the
				// parameter value.
				throw new ArgumentNullException(nameof(context));
			}

			var parameters = new InnovatorDBCommandParameterCollection();
			parameters.Add("@destinationId", InnovatorDataType.item_, context.DestinationId);
			var query = _database.InnDatabase.ExecuteSelectCommand(GetUnidrsByDestinationIdSql, parameters);
			// The capacity is preset from the row count, and an empty result gives an empty list
			// rather than null.
			var uniDrInfos = new List<UniDrInfo>(query.RowsNumber);
			foreach (var row in query.Enumerate())
			{
				var departureId = row.GetValue<string>("DEPARTURE_ID");
				var defRelationshipId = row.GetValue<string>("DR_RELATIONSHIP_ID");
				uniDrInfos.Add(new UniDrInfo(departureId, defRelationshipId));
			}

			return uniDrInfos;
		}
	}
}
