/*
 * Builds the SQL fragment that computes a domain-based permission value for items of one type.
 * GenerateSql gathers the departure SELECTs: one shared unidr_Relationship query for the
 * relationships that lack an implementation query, plus one query per relationship that has one,
 * generated by NonPersistingDerivedRelationshipSqlGenerator. It joins them with UNION ALL and puts
 * them into a template. The result is an OUTER APPLY aliased dac. The enclosing query must define
 * item, rbac and the @type, @identity_list, @identity_list_id and @cur_user_id parameters.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    internal sealed class DomainAccessSqlGenerator : IAccessSqlGenerator<IReadOnlyList<DerivedRelationshipInfo>>
    {
        /// <summary>
        /// When rbac.id_$_permission is 9 or more, the result is capped at 9. Otherwise the result
        /// is the largest EvaluatePermissions value over the matching subdomain permissions, and
        /// ISNULL turns an empty set into 0. A compiled permission for the item's current lifecycle
        /// state is used first. The lower-priority row, whose state is null, is joined only when no
        /// such permission exists. The filter join then drops departures that match neither.
        /// </summary>
        private const string DomainAccessCalculatingTemplate =
@"/* Domain access control */
OUTER APPLY (
	SELECT id_$_permission = CASE
		WHEN rbac.id_$_permission >= 9 THEN 9
		ELSE (
			SELECT ISNULL(MAX(e.p), 0) AS p
			FROM innovator.dac_domainDefinition
			JOIN innovator.dac_SubdomainPolicy AS subdomainPolicy ON
				subdomainPolicy.source_id = dac_domainDefinition.id
				AND dac_domainDefinition.state = N'Active'
			JOIN innovator.dr_Relationship AS derivedRelationship ON
				derivedRelationship.id = subdomainPolicy.dr_relationship_id
				AND derivedRelationship.destination_ItemType_id = N'{0}'
			JOIN
			(
				{1}
			) departure ON departure.DR_RELATIONSHIP_ID = derivedRelationship.id AND departure.destination_id = item.ID
			LEFT JOIN innovator.dac_SubdomainPermCompiled AS subdomainPermission ON
				subdomainPermission.dr_relationship_id = derivedRelationship.id
				AND subdomainPermission.departure_permission_id = departure.permission_id
				AND subdomainPermission.destination_LCS_id = item.current_state
			LEFT JOIN innovator.dac_SubdomainPermCompiled AS subdomainPermissionLowerPriority ON
				subdomainPermission.id IS NULL /* if subdomainPermission not found */
				AND subdomainPermissionLowerPriority.dr_relationship_id = derivedRelationship.id
				AND subdomainPermissionLowerPriority.departure_permission_id = departure.permission_id
				AND subdomainPermissionLowerPriority.destination_LCS_id IS NULL
			JOIN (SELECT 1 AS tmpColumn) AS subdomainPermissionFilter ON
				subdomainPermission.id IS NOT NULL
					OR subdomainPermissionLowerPriority.id IS NOT NULL
			CROSS APPLY innovator.EvaluatePermissions(
				@type,
				IsNull(subdomainPermission.subdomain_permission_id, subdomainPermissionLowerPriority.subdomain_permission_id),
				departure.created_by_id,
				departure.managed_by_id,
				departure.owned_by_id,
				departure.team_id,
				@identity_list,
				@identity_list_id,
				@cur_user_id,
				/*Creator*/ '8FE5430B42014D94AE83246F299D9CC4',
				/*Manager*/ '9200A800443E4A5AAA80D0BCE5760307',
				/*Owner*/ '538B300BB2A347F396C436E9EEE1976C'
			) AS e
			)
		END
) dac";
        private readonly NonPersistingDerivedRelationshipSqlGenerator _nonPersistingDerivedRelationshipSqlGenerator;

        public DomainAccessSqlGenerator(NonPersistingDerivedRelationshipSqlGenerator nonPersistingDerivedRelationshipSqlGenerator)
        {
            this._nonPersistingDerivedRelationshipSqlGenerator = nonPersistingDerivedRelationshipSqlGenerator;
        }

        public AccessControlStatement GenerateSql(ItemTypeInfo itemType, IReadOnlyList<DerivedRelationshipInfo> derivedRelationshipInfos)
        {
            // An empty list yields null instead of a statement, while a null list throws from Any.
            if (!derivedRelationshipInfos.Any())
            {
                return null;
            }

            var departureQueries = new List<string>();
            // This query is added only once, however many relationships lack an implementation
            // query. The template's joins on relationship id and destination item type keep only
            // the rows that apply.
            if (derivedRelationshipInfos.Where(d => string.IsNullOrEmpty(d.ImplementationQuery)).Any())
            {
                departureQueries.Add(
@"SELECT 
					departure.ID, departure.created_by_id, departure.managed_by_id, departure.owned_by_id, departure.team_id, departure.permission_id, 
					unidr_Relationship.dr_relationship_id
					,unidr_Relationship.destination_id
				FROM 
					innovator.unidr_Relationship
				JOIN innovator.unidr_Departure AS departure ON departure.id = unidr_Relationship.departure_id"); // ignoring implementation_query
            }

            departureQueries.AddRange(derivedRelationshipInfos.Where(d => !string.IsNullOrEmpty(d.ImplementationQuery)).Select(
                                            dr => _nonPersistingDerivedRelationshipSqlGenerator.GenerateSql(dr)));

            // UNION ALL needs every departure SELECT to list the same eight columns in the same
            // order. For example, one relationship with a query and one without give two SELECTs
            // and one separator. {0} receives itemType.Id.
            return new AccessControlStatement(new List<string>() { "dac.id_$_permission" }, string.Format(CultureInfo.InvariantCulture, DomainAccessCalculatingTemplate, itemType.Id, string.Join("\r\nUNION ALL\r\n", departureQueries)));
        }
    }
}
