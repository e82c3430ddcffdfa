/*
 * Builds a paged SQL query that lists item ids of one item type table together with the identity
 * ids granted access, using role-based data only. The interface method resolves the table name and
 * delegates to the static builder. The access check itself comes from the base class's
 * GetOuterApply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder
{
    internal class RbacRevertedSecuredFunctionSqlBuilder
        : BaseRevertedSecuredFunctionSqlBuilder, IRevertedSecuredFunctionSqlBuilder
    {
        private readonly IDatabase _database;

        internal RbacRevertedSecuredFunctionSqlBuilder(IDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Rows are numbered by ID and one page is taken inclusively, so bounds 1 and 100 return
        /// items 1 to 100. The id filter is added only for a non-empty list and is passed as a
        /// single comma-joined text parameter. OUTER APPLY keeps items with no matching identity as
        /// rows with a NULL IdentityId. DISTINCT removes repeated item and identity pairs.
        /// </summary>
        private static FetchPermissions.SqlQuery GetQuery(string tableName, IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
        {
            var innovatorDBCommandParameters = new InnovatorDBCommandParameterCollection
            {
                { "@pageBeginNumber", InnovatorDataType.integer_, pageBeginNumber },
                { "@pageEndNumber", InnovatorDataType.integer_, pageEndNumber }
            };

            var whereClause = string.Empty;

            if (idList != null && idList.Count() > 0)
            {
                whereClause = IdListSqlParameter.InWhereClause;
                innovatorDBCommandParameters.Add(IdListSqlParameter.Name, InnovatorDataType.text_, string.Join(",", idList));
            }

            var getIdentityListQuery = System.FormattableString.Invariant(
                $@"SELECT DISTINCT ITEM.[ID] ID, HasAccess.[IdentityId] FROM(
					SELECT [ID], [OWNED_BY_ID], [MANAGED_BY_ID], [CREATED_BY_ID], [TEAM_ID], [PERMISSION_ID], RN = ROW_NUMBER() OVER (ORDER BY [ID])
					FROM innovator.{tableName} {whereClause}
				) ITEM
				OUTER APPLY({GetOuterApply()}) HasAccess 
				WHERE ITEM.[RN] BETWEEN @pageBeginNumber AND @pageEndNumber "
            );

            return new FetchPermissions.SqlQuery(getIdentityListQuery, innovatorDBCommandParameters);
        }

        FetchPermissions.SqlQuery IRevertedSecuredFunctionSqlBuilder.GetQuery(ItemTypeInfo typeInfo, IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
        {
            return GetQuery(_database.InnDatabase.GetTableName(typeInfo), idList, pageBeginNumber, pageEndNumber);
        }
    }
}
