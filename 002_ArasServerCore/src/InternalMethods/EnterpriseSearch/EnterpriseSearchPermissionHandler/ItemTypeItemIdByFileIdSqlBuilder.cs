/*
 * Builds the paged SQL that maps files to the items containing them through the file container
 * locator table, optionally limited to given file ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
	internal class ItemTypeItemIdByFileIdSqlBuilder : IItemTypeItemIdByFileIdSqlBuilder
	{
		SqlQuery IItemTypeItemIdByFileIdSqlBuilder.GetQuery(
			IEnumerable<string> idList,
			int pageBeginNumber,
			int pageEndNumber)
		{
			var parameters = new InnovatorDBCommandParameterCollection
						 {{
							 "@pageBeginNumber",
							 InnovatorDataType.integer_,
							 pageBeginNumber
						 }, {
							 "@pageEndNumber",
							 InnovatorDataType.integer_,
							 pageEndNumber
						 }};

			var additionalWhereClause = string.Empty;

			if (idList != null && idList.Count() > 0)
			{
				additionalWhereClause = EnterpriseSearchPermissionHandlerUtils.GetIdListExpression;
				// The ids are sent as one comma-joined text parameter, for example A,B.
				parameters.Add(EnterpriseSearchPermissionHandlerUtils.IdListParameterName, InnovatorDataType.text_, string.Join(",", idList));
			}

			// Files are numbered by ID before the join, so BETWEEN selects files rather than rows.
			// With begin 1 and end 100 the query takes the first 100 files, and each file can
			// yield several locator rows or none.
			var sql =
				$@"
				SELECT LOCATOR.[CONTAINER_ID] as ItemID, FL.[ID] as FileID, LOCATOR.[CONTAINER_TYPE_ID] as ItemTypeID, FL.[RN] as RN
				FROM
				(
					SELECT[ID], RN = ROW_NUMBER() OVER (ORDER BY [ID])	FROM innovator.[FILE] {additionalWhereClause}
				) FL
				INNER JOIN innovator.[FILECONTAINERLOCATOR] LOCATOR ON FL.[ID] = LOCATOR.[FILE_ID]  
				WHERE [RN] BETWEEN @pageBeginNumber AND @pageEndNumber";

			return new SqlQuery(sql, parameters);
		}
	}
}
