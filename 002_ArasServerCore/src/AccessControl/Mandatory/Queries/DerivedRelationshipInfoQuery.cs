/*
 * Loads one derived relationship row by id from the DR_RELATIONSHIP table and turns it into a
 * DerivedRelationshipInfo. A caller wraps the id in a DerivedRelationshipContext and passes it to
 * Ask. Ask binds the id as a SQL parameter, runs the select through the shared database and hands
 * the result set to Map.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries;

internal class DerivedRelationshipInfoQuery : IQuery<DerivedRelationshipContext, Domain.DerivedRelationshipInfo>
{
    private const string GetDerivedRelationshipByIdQuery =
        @"SELECT [ID]
					,[IMPLEMENTATION_QUERY]
					,[DEPARTURE_ITEMTYPE_ID]
					,[DESTINATION_ITEMTYPE_ID]
			FROM [innovator].[DR_RELATIONSHIP]
			WHERE [ID] = @derivedRelationshipId";

    private readonly IDatabase _database;

    public DerivedRelationshipInfoQuery(IDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null context, while the id inside the context is passed
    /// through unchecked.
    /// </summary>
    public Domain.DerivedRelationshipInfo Ask(DerivedRelationshipContext derivedRelationshipContext)
    {
        if (derivedRelationshipContext == null)
        {
            throw new ArgumentNullException(nameof(derivedRelationshipContext));
        }

        // The id is sent as a parameter rather than joined into the SQL text.
        var parameters = new InnovatorDBCommandParameterCollection
        {
            {
                "@derivedRelationshipId",
                InnovatorDataType.item_,
                derivedRelationshipContext.DerivedRelationshipId
            }
        };

        return Map(_database.InnDatabase.ExecuteSelectCommand(GetDerivedRelationshipByIdQuery, parameters));
    }

    /// <summary>
    /// Reads the four selected columns as strings under the same names used in the SELECT list, so
    /// renaming a column in the query text needs the same change here.
    /// </summary>
    private static Domain.DerivedRelationshipInfo Map(IInnovatorDataSet innovatorDataSet)
    {
        return new Domain.DerivedRelationshipInfo(
            id: innovatorDataSet.GetValue<string>("ID"),
            implementationQuery: innovatorDataSet.GetValue<string>("IMPLEMENTATION_QUERY"),
            departureItemTypeId: innovatorDataSet.GetValue<string>("DEPARTURE_ITEMTYPE_ID"),
            destinationItemTypeId: innovatorDataSet.GetValue<string>("DESTINATION_ITEMTYPE_ID")
        );
    }
}

internal class DerivedRelationshipContext
{
    public string DerivedRelationshipId { get; }

    public DerivedRelationshipContext(string derivedRelationshipId)
    {
        DerivedRelationshipId = derivedRelationshipId;
    }
}
