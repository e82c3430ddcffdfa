/*
 * Builds a paged SQL query that, for each item of one item type, lists the identities able to get
 * or discover it. Rows can optionally be restricted to an id list. The inner select numbers items
 * by ID. The CROSS APPLY gives each item its permission sources: its own RBAC columns, plus the
 * DAC subdomain permission reached through each matching derived relationship departure. The
 * shared OUTER APPLY then turns every permission source into identity ids. The derived
 * relationship infos given to the constructor decide the departure SQL. The interface GetQuery
 * resolves the table name and delegates to the private GetQuery.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using Aras.IOM;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.FetchPermissions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.QueryBuilder.DataModel;

namespace Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;

internal class DacRbacRevertedSecuredFunctionSqlBuilder : BaseRevertedSecuredFunctionSqlBuilder, IRevertedSecuredFunctionSqlBuilder
{
    private readonly IDatabase _database;
    private readonly IEnumerable<DerivedRelationshipInfo> _derivedRelationshipInfos;
    private readonly INonPersistingDerivedRelationshipSqlGenerator _nonPersistingDerivedRelationshipSqlGenerator;

    /// <summary>
    /// Placeholder {0} takes the table name and {1} the optional WHERE clause. RN is assigned
    /// before any permission rows are joined, so paging by RN counts items rather than permission
    /// rows. DISTINCT merges repeats when RBAC and DAC yield the same identity for one item. The
    /// perm.* columns come from the CROSS APPLY that closes this subquery.
    /// </summary>
    private static string HeadRevertedSecuredFunctionPartTemplate => @"SELECT DISTINCT ITEM.RN, ITEM.[ID] ID, HasAccess.[IdentityId]
				FROM
				(
					SELECT item.destinationID as ID, item.RN, perm.*
					FROM
					(
						SELECT [ID] as destinationID, [OWNED_BY_ID], [MANAGED_BY_ID], [CREATED_BY_ID], [TEAM_ID], [PERMISSION_ID], current_state, RN = ROW_NUMBER() OVER (ORDER BY [ID])
						FROM innovator.{0}
						{1}
					) item";


    internal DacRbacRevertedSecuredFunctionSqlBuilder(IDatabase database, IEnumerable<DerivedRelationshipInfo> derivedRelationshipInfos, INonPersistingDerivedRelationshipSqlGenerator nonPersistingDerivedRelationshipSqlGenerator)
    {
        _database = database;
        _derivedRelationshipInfos = derivedRelationshipInfos;
        _nonPersistingDerivedRelationshipSqlGenerator = nonPersistingDerivedRelationshipSqlGenerator;
    }

    /// <summary>
    /// Throws when no derived relationship info was supplied. Persisted relationships, those with
    /// an empty ImplementationQuery, share a single SELECT over the unidr tables, added once
    /// however many there are. Each non-persisting one gets its own generated SQL. All branches are
    /// joined with UNION ALL, so two persisted infos and one with a query give two branches.
    /// </summary>
    private string GetDeparturesSql()
    {
        if (_derivedRelationshipInfos == null || !_derivedRelationshipInfos.Any())
        {
            throw new ArgumentException($@"{nameof(_derivedRelationshipInfos)} is null or empty");
        }

        var relationships = new List<string>();

        if (_derivedRelationshipInfos.Any(d => string.IsNullOrEmpty(d.ImplementationQuery)))
        {
            relationships.Add(@"
SELECT departure.id, departure.created_by_id, departure.managed_by_id, departure.owned_by_id, departure.team_id, departure.permission_id, unidr_Relationship.dr_relationship_id, unidr_Relationship.destination_id
FROM innovator.unidr_Relationship
JOIN innovator.unidr_Departure AS departure ON departure.id = unidr_Relationship.departure_id");
        }

        relationships.AddRange(_derivedRelationshipInfos
            .Where(d => !string.IsNullOrEmpty(d.ImplementationQuery))
            .Select(dr => _nonPersistingDerivedRelationshipSqlGenerator.GenerateSql(dr)));

        return string.Join($@"
UNION ALL
", relationships);
    }

    /// <summary>
    /// Yields one row with the item's own permission columns, plus one row per departure of an
    /// Active DAC domain whose derived relationship points at this item type and this item. For
    /// each departure, the compiled subdomain permission matching the item's current lifecycle
    /// state is preferred, and the one with a null state is the fallback. The filter join drops
    /// departures that have neither. destinationItemTypeId is placed inside a string literal.
    /// </summary>
    private string GetCrossApplyPart(string destinationItemTypeId)
    {
        var departures = GetDeparturesSql();
        return $@"CROSS APPLY
					(
				        /* RBAC Permission */
						SELECT item.[OWNED_BY_ID], item.[MANAGED_BY_ID], item.[CREATED_BY_ID], item.[TEAM_ID], item.[PERMISSION_ID]
						/* RBAC Permission */
						UNION ALL
						/* DAC Permission */
						SELECT departure.[OWNED_BY_ID], departure.[MANAGED_BY_ID], departure.[CREATED_BY_ID], departure.[TEAM_ID],
								ISNULL(subdomainPermission.subdomain_permission_id, subdomainPermissionNullLCS.subdomain_permission_id) as [PERMISSION_ID]
						FROM innovator.dac_domainDefinition
						JOIN innovator.dac_SubdomainPolicy AS subdomainPolicy ON subdomainPolicy.source_id = dac_domainDefinition.id
						JOIN innovator.dr_Relationship AS derivedRelationship ON derivedRelationship.id = subdomainPolicy.dr_relationship_id
							AND derivedRelationship.destination_ItemType_id = '{destinationItemTypeId}'
						JOIN
						(
{departures}
						) departure ON departure.DR_RELATIONSHIP_ID = derivedRelationship.id AND departure.destination_id = item.destinationID
						LEFT JOIN innovator.dac_SubdomainPermCompiled AS subdomainPermission ON subdomainPermission.dr_relationship_id = derivedRelationship.id
							AND subdomainPermission.departure_permission_id = departure.permission_id
							AND subdomainPermission.destination_LCS_id = item.current_state
						LEFT JOIN innovator.dac_SubdomainPermCompiled AS subdomainPermissionNullLCS ON subdomainPermissionNullLCS.dr_relationship_id = derivedRelationship.id
							AND subdomainPermissionNullLCS.departure_permission_id = departure.permission_id
							AND subdomainPermissionNullLCS.destination_LCS_id is null
						JOIN (SELECT 1 AS tmpColumn) AS subdomainPermissionFilter ON subdomainPermission.id IS NOT NULL
							OR subdomainPermissionNullLCS.id IS NOT NULL
						WHERE dac_domainDefinition.state = N'Active'
				        /* DAC Permission */
				    ) perm
				) ITEM";
    }

    /// <summary>
    /// Page bounds go in as integer parameters, and BETWEEN is inclusive, so bounds 1 and 100
    /// return items numbered 1 through 100.
    /// </summary>
    private SqlQuery GetQuery(
        string tableName,
        IEnumerable<string> idList,
        string itemTypeId,
        int pageBeginNumber,
        int pageEndNumber)
    {
        var idListInWhereClause = string.Empty;
        var parameters = new InnovatorDBCommandParameterCollection
        {
            { "@pageBeginNumber", InnovatorDataType.integer_, pageBeginNumber },
            { "@pageEndNumber", InnovatorDataType.integer_, pageEndNumber }
        };

        // With a null or empty list, {1} stays empty and every row of the table is numbered.
        // Otherwise the ids are joined with commas into one text parameter, whose name and WHERE
        // clause come from IdListSqlParameter.
        if (idList != null && idList.Count() > 0)
        {
            idListInWhereClause = IdListSqlParameter.InWhereClause;
            parameters.Add(IdListSqlParameter.Name, InnovatorDataType.text_, string.Join(",", idList));
        }

        var sqlQueryText = $@"{string.Format(
        CultureInfo.InvariantCulture,
        HeadRevertedSecuredFunctionPartTemplate,
        tableName,
        idListInWhereClause)}
				{GetCrossApplyPart(itemTypeId)}
				OUTER APPLY({GetOuterApply()}) HasAccess 
				WHERE ITEM.[RN] BETWEEN @pageBeginNumber AND @pageEndNumber";
            
        return new SqlQuery(sqlQueryText, parameters);
    }

    /// <summary>
    /// typeInfo.Id also serves as the destination item type that filters derived relationships in
    /// the DAC branch.
    /// </summary>
    SqlQuery IRevertedSecuredFunctionSqlBuilder.GetQuery(ItemTypeInfo typeInfo, IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
    {
        var tableName = _database.InnDatabase.GetTableName(typeInfo);
        return GetQuery(tableName, idList, typeInfo.Id, pageBeginNumber, pageEndNumber);
    }
}
