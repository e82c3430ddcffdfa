/*
 * Given pairs of departure id and derived relationship id, finds which DAC domain and subdomain
 * permission applies to each departure for a destination lifecycle state. The pairs go to SQL
 * Server as one table-valued parameter of type innovator.IdPairTableType. Each result row becomes
 * an AppliedDacPermissionInfo, and the rows are returned as a list.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Domain
{
    internal class SqlGetAppliedDacPermissionInfoQuery : IQuery<GetAppliedDacPermissionInfoContext, IEnumerable<AppliedDacPermissionInfo>>
    {
        private readonly IDatabase _database;

        /// <summary>
        /// Compiled permissions are joined twice: once for the exact destination lifecycle state
        /// and once for rows whose state is null. ISNULL prefers the exact match and falls back to
        /// the null-state row. The inner joins on DRElement and PERMISSION use those ISNULL values,
        /// so a departure with neither match yields no row. Example: a departure permission with
        /// both a state-specific row and a null-state row reports the state-specific subdomain
        /// permission. DISTINCT removes repeated rows.
        /// </summary>
        private const string GetAppliedDacPermissionSql = @"
SELECT DISTINCT Departures.id AS 'DEPARTURE_ID'
	, DR.DEPARTURE_ITEMTYPE_ID AS 'DEPARTURE_ITEMTYPE_ID'
	, DAC.ID AS 'DAC_ID'
	, DAC.[NAME] AS 'DAC_NAME'
	, DAC.DR_RELATIONSHIPFAMILY_ID AS 'DRF_ID'
	, DRF.KEYED_NAME AS 'DRF_NAME'
	, ISNULL(PERMCOMPILED.DESTINATION_LCS_ID, PERMCOMPILED_NULL_LCS.DESTINATION_LCS_ID) AS 'DESTINATION_LCS_ID'
	, ISNULL(PERMCOMPILED.SUBDOMAIN_PERMISSION_ID, PERMCOMPILED_NULL_LCS.SUBDOMAIN_PERMISSION_ID) AS 'SUBDOMAIN_PERMISSION_ID'
	, PERMISSION.KEYED_NAME AS 'SUBDOMAIN_PERMISSION_NAME'
FROM @IdPair AS DEPARTURE_DR
	JOIN innovator.UNIDR_DEPARTURE AS Departures ON Departures.id = DEPARTURE_DR.ID1
	LEFT JOIN innovator.DAC_SUBDOMAINPERMCOMPILED AS PERMCOMPILED
		ON DEPARTURE_DR.ID2 = PERMCOMPILED.DR_RELATIONSHIP_ID AND PERMCOMPILED.DESTINATION_LCS_ID = @destinationLifecycleStateId
		AND Departures.permission_id = PERMCOMPILED.DEPARTURE_PERMISSION_ID
	LEFT JOIN innovator.DAC_SUBDOMAINPERMCOMPILED AS PERMCOMPILED_NULL_LCS
		ON DEPARTURE_DR.ID2 = PERMCOMPILED_NULL_LCS.DR_RELATIONSHIP_ID AND PERMCOMPILED_NULL_LCS.DESTINATION_LCS_ID is null
		AND Departures.permission_id = PERMCOMPILED_NULL_LCS.DEPARTURE_PERMISSION_ID
	JOIN innovator.DR_FAMILYELEMENT AS DRElement
		ON DRElement.DR_RELATIONSHIP_ID = ISNULL(PERMCOMPILED.DR_RELATIONSHIP_ID, PERMCOMPILED_NULL_LCS.DR_RELATIONSHIP_ID)
	JOIN innovator.DR_RELATIONSHIP AS DR
		ON DR.ID = DEPARTURE_DR.ID2
	JOIN innovator.DR_RELATIONSHIPFAMILY AS DRF
		ON DRF.ID = DRElement.SOURCE_ID
	JOIN innovator.DAC_DOMAINDEFINITION AS DAC
		ON DAC.DR_RELATIONSHIPFAMILY_ID = DRF.ID
	JOIN innovator.PERMISSION AS PERMISSION
		ON PERMISSION.ID = ISNULL(PERMCOMPILED.SUBDOMAIN_PERMISSION_ID, PERMCOMPILED_NULL_LCS.SUBDOMAIN_PERMISSION_ID)";

        public SqlGetAppliedDacPermissionInfoQuery(IDatabase database)
        {
            _database = database;
        }

        public IEnumerable<AppliedDacPermissionInfo> Ask(GetAppliedDacPermissionInfoContext context)
        {
            // Both checks run before any database access.
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (context.UniDrInfos == null)
            {
                throw new ArgumentNullException(nameof(context.UniDrInfos));
            }

            var commandParameters = new InnovatorDBCommandParameterCollection();
            commandParameters.Add("@destinationLifecycleStateId", InnovatorDataType.item_, context.DestinationLifecycleStateId);
            // ID1 carries the departure id and ID2 the derived relationship id; the SQL joins ID1
            // to UNIDR_DEPARTURE and ID2 to DR_RELATIONSHIP.
            commandParameters.Add(GetIdMapTableParameter("@IdPair", context.UniDrInfos));

            IInnovatorDataSet dataset = _database.InnDatabase.ExecuteSelectCommand(GetAppliedDacPermissionSql, commandParameters);

            // Capacity is taken from the row count, so the list does not grow while it is filled.
            List<AppliedDacPermissionInfo> result = new List<AppliedDacPermissionInfo>(dataset.RowsNumber);

            foreach (IInnovatorDataSet row in dataset.Enumerate())
            {
                var departureId = row.GetValue<string>("DEPARTURE_ID");
                var departureItemTypeId = row.GetValue<string>("DEPARTURE_ITEMTYPE_ID");
                var dacId = row.GetValue<string>("DAC_ID");
                var dacName = row.GetValue<string>("DAC_NAME");
                var drfId = row.GetValue<string>("DRF_ID");
                var drfName = row.GetValue<string>("DRF_NAME");
                var destinationLifecycleStateId = row.GetValue<string>("DESTINATION_LCS_ID");
                var subdomainPermissionId = row.GetValue<string>("SUBDOMAIN_PERMISSION_ID");
                var subdomainPermissionName = row.GetValue<string>("SUBDOMAIN_PERMISSION_NAME");
                result.Add(new AppliedDacPermissionInfo(departureId, departureItemTypeId, dacId, dacName, drfId, drfName, destinationLifecycleStateId, subdomainPermissionId, subdomainPermissionName));
            }

            return result;
        }

        /// <summary>
        /// The column order and names ID1 and ID2 must match innovator.IdPairTableType, because the
        /// SQL reads DEPARTURE_DR.ID1 and DEPARTURE_DR.ID2. An empty input gives an empty table,
        /// and the query then returns no rows.
        /// </summary>
        private static InnovatorDBCommandParameter GetIdMapTableParameter(string paramName, IEnumerable<UniDrInfo> uniDrInfos)
        {
            using (var dt = new DataTable())
            {
                dt.Columns.Add("ID1", typeof(string));
                dt.Columns.Add("ID2", typeof(string));

                foreach (var uniDrInfo in uniDrInfos)
                {
                    dt.Rows.Add(uniDrInfo.DepartureId, uniDrInfo.DerivedRelationshipId);
                }

                return new InnovatorDBCommandParameter(paramName, InnovatorDataType.structured_, "innovator.IdPairTableType", dt);
            }
        }
    }
}
