/*
 * Reads one attribute definition row by id from the database and maps it to an
 * ItemAttributeDefinitionInfo. While mapping, it resolves the row's derived relationship id
 * through a DerivedRelationshipInfoQuery. That query is built here over the same database, so each
 * Ask runs one query of its own plus the nested one.
 */
using System;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindItemAttributeDefinitionByIdQuery : IQuery<string, ItemAttributeDefinitionInfo>
	{

		private const string Query = @"SELECT [ID]
											,[DEFINED_ON_ITEMTYPE_ID]
											,[DR_RELATIONSHIP_ID]
											,[PROPERTY_NAME]
										FROM [innovator].[AC_POLICYACCESSATTRDEFINITION]
										WHERE [ID] = @ID";

		private readonly IDatabase _database;
		private readonly DerivedRelationshipInfoQuery _derivedRelationshipInfoQuery;
		
		internal FindItemAttributeDefinitionByIdQuery(IDatabase database)
		{
			_database = database;
			_derivedRelationshipInfoQuery = new DerivedRelationshipInfoQuery(database);
		}

		public ItemAttributeDefinitionInfo Ask(string itemAttributeDefinitionId)
		{
			// An empty id also throws ArgumentNullException, not only null.
			if (string.IsNullOrEmpty(itemAttributeDefinitionId))
			{
				throw new ArgumentNullException("itemAttributeDefinitionId");
			}

			var parameters = new InnovatorDBCommandParameterCollection
			{
				new InnovatorDBCommandParameter("@ID", InnovatorDataType.item_, itemAttributeDefinitionId)
			};

			// Map reads the four values by column name from the returned data set; the derived
			// relationship is resolved only after they are read.
			IInnovatorDataSet queryResult = _database.InnDatabase.ExecuteSelectCommand(Query, parameters);

			return Map(queryResult);
		}

		private ItemAttributeDefinitionInfo Map(IInnovatorDataSet innovatorDataSet)
		{
			var id      = innovatorDataSet.GetValue<string>("ID");
			var definedOnItemTypeId = innovatorDataSet.GetValue<string>("DEFINED_ON_ITEMTYPE_ID");
			var drRelationshipId = innovatorDataSet.GetValue<string>("DR_RELATIONSHIP_ID");
			var propertyName = innovatorDataSet.GetValue<string>("PROPERTY_NAME");

			// The derived relationship is fetched from its id, so the result carries the full info
			// and not just the id.
			DerivedRelationshipInfo derivedRelationshipInfo = GetDerivedRelationshipInfo(drRelationshipId);

			return new ItemAttributeDefinitionInfo(id, definedOnItemTypeId, derivedRelationshipInfo, propertyName);
		}

		private DerivedRelationshipInfo GetDerivedRelationshipInfo(string derivedRelationshipId)
		{
			return _derivedRelationshipInfoQuery.Ask(new DerivedRelationshipContext(derivedRelationshipId));
		}
	}
}
