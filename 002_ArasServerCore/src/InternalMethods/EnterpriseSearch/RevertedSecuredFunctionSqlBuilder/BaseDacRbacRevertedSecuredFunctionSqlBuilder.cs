using System;
using System.Globalization;
using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.RevertedSecuredFunctionSqlBuilder
{
    internal class BaseDacRbacRevertedSecuredFunctionSqlBuilder : 
        BaseRevertedSecuredFunctionSqlBuilder
    {
        /// <summary>
        /// Combines the item's own owner permissions with permissions derived through active domain
        /// definitions that reach this item.
        /// </summary>
        protected static string GetCrossApplyPart(string destinationItemTypeId)
        {
            // Doubles single quotes because the id is put straight into the SQL literal.
            var escapedDestinationItemTypeId = destinationItemTypeId?.Replace("'", "''");
            // A permission matching the item's current state wins; otherwise one compiled with no
            // state is used. The filter join drops departures that match neither.
            return FormattableString.Invariant($@"CROSS APPLY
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
							AND derivedRelationship.destination_ItemType_id = '{escapedDestinationItemTypeId}'
						JOIN innovator.unidr_Relationship ON unidr_Relationship.dr_relationship_id = derivedRelationship.id
							AND unidr_Relationship.destination_id = item.destinationID
						JOIN innovator.unidr_Departure AS departure ON departure.id = unidr_Relationship.departure_id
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
				) ITEM").ToString(CultureInfo.InvariantCulture);
        }
    }
}
