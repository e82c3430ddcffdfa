/*
 * Builds the paged SQL that links File rows to the items holding them through the
 * FILECONTAINERLOCATOR table, returning the item id, the file id and the item's ItemType id.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	using System.Collections.Generic;
	using System.Linq;

    internal class ItemTypeItemIdByFileIdSqlBuilder : IItemTypeItemIdByFileIdSqlBuilder
	{
		SqlQuery IItemTypeItemIdByFileIdSqlBuilder.GetQuery(IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
		{
			var sqlCommandParameters = new InnovatorDBCommandParameterCollection
			{
				{ "@pageBeginNumber", InnovatorDataType.integer_, pageBeginNumber },
				{ "@pageEndNumber", InnovatorDataType.integer_, pageEndNumber }
			};

			var idListWhereCondition = string.Empty;
			// With a null or empty list no filter is added, and all files are paged. Otherwise the
			// ids go in as one comma-joined text parameter.
			if (idList != null && idList.Count() > 0)
			{
				idListWhereCondition = IdListSqlParameter.InWhereClause;
				sqlCommandParameters.Add(
					IdListSqlParameter.Name,
					InnovatorDataType.text_,
					string.Join(",", idList));
			}

			// Row numbers are given to files ordered by ID before the join, so a page counts
			// files, not result rows. Pages 1 to 10 are the first ten files, and a file with three
			// locators yields three rows. RN is returned but not read by the File fetcher.
			var sql = @"
				SELECT LOCATOR.[CONTAINER_ID] as ItemID, FL.[ID] as FileID, LOCATOR.[CONTAINER_TYPE_ID] as ItemTypeID, FL.[RN] as RN
				FROM
				(
					SELECT[ID], RN = ROW_NUMBER() OVER (ORDER BY [ID])	FROM innovator.[FILE] " + idListWhereCondition
					+ @"
				) FL
				INNER JOIN innovator.[FILECONTAINERLOCATOR] LOCATOR ON FL.[ID] = LOCATOR.[FILE_ID]  
				WHERE [RN] BETWEEN @pageBeginNumber AND @pageEndNumber";

			return new SqlQuery(sql, sqlCommandParameters);
		}
	}
}
