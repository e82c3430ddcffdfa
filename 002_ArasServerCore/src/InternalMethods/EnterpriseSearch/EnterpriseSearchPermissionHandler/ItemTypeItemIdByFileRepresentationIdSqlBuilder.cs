/*
 * Builds the paged SQL that maps each file representation to the items containing its source file,
 * with their item type ids, through the file container locator table. Its rows feed the file
 * representation permission handler.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
	internal class ItemTypeItemIdByFileRepresentationIdSqlBuilder : IItemTypeItemIdByFileRepresentationIdSqlBuilder
	{
		/// <summary>
		///		This file specifies is used to determine the rules, which should be using to determine the permission for item.
		///		It used the same logic, which usses for fr_RepresentationFile. (ItemTypeItemIdByFileIdSqlBuilder)
		/// </summary>
		private const string FrRepresentationFileItemTypeId = "21121ADEF2C64B2AB86C94371122DEFD";

		SqlQuery IItemTypeItemIdByFileRepresentationIdSqlBuilder.GetSqlQuery(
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

			// With a null or empty list no filter is added and every representation is numbered.
			// Otherwise the ids go in as one comma-joined text parameter.
			if (idList != null && idList.Count() > 0)
			{
				additionalWhereClause = EnterpriseSearchPermissionHandlerUtils.GetIdListExpression;
				parameters.Add(EnterpriseSearchPermissionHandlerUtils.IdListParameterName, InnovatorDataType.text_, string.Join(",", idList));
			}

			// Locator rows whose container type equals the constant are dropped in the join. A
			// representation left with no rows disappears from the result but still uses up its
			// number in the page.
			var sql =
				$@"
				SELECT LOCATOR.[CONTAINER_ID] as ItemID, REPRESENTATION.[ID] as RepresentationID, LOCATOR.[CONTAINER_TYPE_ID] as ItemTypeID, REPRESENTATION.[RN] as RN
				FROM
				(
					SELECT [ID], [SOURCE_ID], RN = ROW_NUMBER() OVER (ORDER BY [ID]) FROM innovator.[FR_REPRESENTATION] {additionalWhereClause}
				) REPRESENTATION
				INNER JOIN innovator.[FILECONTAINERLOCATOR] LOCATOR ON REPRESENTATION.[SOURCE_ID] = LOCATOR.[FILE_ID] AND LOCATOR.[CONTAINER_TYPE_ID] <> '{FrRepresentationFileItemTypeId}'
				WHERE [RN] BETWEEN @pageBeginNumber AND @pageEndNumber";

			return new SqlQuery(sql, parameters);
		}
	}
}
