/*
 * Builds the paged access query for items whose permissions are checked on a source item.
 * GetSourceTypeInfo follows SourceIdIfRelationship while IsRelationshipAndUseSrcAccess holds,
 * stacking each table. GetQuery pops the last table as sourceItem and joins the rest back down to
 * the original item. The CROSS APPLY and OUTER APPLY parts then turn sourceItem's owner, team and
 * permission columns into per-identity access rows. Rows are numbered by original item ID and cut
 * to the @pageBeginNumber to @pageEndNumber range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Aras.Server.Core.InternalMethods.EnterpriseSearch;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal class UseSrcAccessDacRbacRevertedSecuredFunctionSqlBuilder
        : InternalMethods.EnterpriseSearch.RevertedSecuredFunctionSqlBuilder.BaseDacRbacRevertedSecuredFunctionSqlBuilder,
            IRevertedSecuredFunctionSqlBuilder
    {
        private readonly IDatabase _database;
        private readonly ICacheItemType _cacheItemType;

        internal UseSrcAccessDacRbacRevertedSecuredFunctionSqlBuilder(IDatabase database, ICacheItemType cacheItemType)
        {
            _database = database;
            _cacheItemType = cacheItemType;
        }

        /// <summary>
        /// Joins what is left of the stack from the top down, each table on SOURCE_ID to the alias
        /// before it, and names the last one originalItem. Example: A (original), B and C are
        /// pushed in that order, and C is already popped as sourceItem. This gives B_var ON
        /// B_var.SOURCE_ID = sourceItem.ID, then A as originalItem ON originalItem.SOURCE_ID =
        /// B_var.ID.
        /// </summary>
        private static string GenerateJoinsForSourceTypes(
            Stack<string> sourceTableNames)
        {
            var sourceDataSetQueryPart = new StringBuilder();
            var sourceSourceIdColumnQualifier = "sourceItem";
            while (sourceTableNames.Count > 0)
            {
                sourceDataSetQueryPart.AppendFormat(CultureInfo.InvariantCulture,
                        "INNER JOIN innovator.{0} {1} ON {1}.SOURCE_ID = {2}.ID",
                        sourceTableNames.Peek(),
                        sourceTableNames.Count == 1
                            ? "originalItem"
                            : sourceTableNames.Peek().TrimStart('[').TrimEnd(']') + "_var",
                        sourceSourceIdColumnQualifier)
                    .AppendLine();

                // Brackets are trimmed so [B] becomes the alias B_var, which the next join refers
                // to.
                sourceSourceIdColumnQualifier = sourceTableNames.Pop().TrimStart('[').TrimEnd(']') + "_var";
            }

            return sourceDataSetQueryPart.ToString();
        }

        private string GetQuery(
            string idList,
            string rootSourceItemTypeId,
            Stack<string> sourceTableNames,
            IEnumerable<string> currentItemPropertyNames)
        {
            var currentItemColumnNames = ConvertToSqlWithInputOutputPrefixAndAlias(
                currentItemPropertyNames,
                _database.InnDatabase.QuoteName,
                outputPrefix: "ITEM");

            var sourceItemColumnNames = ConvertToSqlWithInputOutputPrefixAndAlias(
                currentItemPropertyNames,
                _database.InnDatabase.QuoteName,
                outputPrefix: "item");

            var originalItemColumnNames = ConvertToSqlWithOutputPrefixAndAlias(
                currentItemPropertyNames,
                _database.InnDatabase.QuoteName,
                "originalItem");

            var idListExpression = GetIdListExpression(idList, "originalItem.[ID]");

            // The last table pushed is the root source. Its ID becomes destinationID, and its
            // owner, team, permission and current_state columns feed the checks, while the ID list
            // filters originalItem.
            var sourceTypeName = sourceTableNames.Pop();

            var sourceJoinsQueryPart = GenerateJoinsForSourceTypes(sourceTableNames);

            // GetCrossApplyPart ends with ) ITEM, which closes the parenthesis opened after the
            // outer FROM.
            var query = FormattableString.Invariant($@"SELECT DISTINCT ITEM.RN, ITEM.originalItemID ID{ currentItemColumnNames }, HasAccess.[IdentityId], HasAccess.[ZONE]
				FROM
				(
					SELECT item.originalItemID{ sourceItemColumnNames }
						, item.RN
						, perm.*
						FROM
						(
							SELECT originalItem.ID as originalItemID{ originalItemColumnNames }
									, sourceItem.[ID] destinationID
									, sourceItem.[OWNED_BY_ID], sourceItem.[MANAGED_BY_ID], sourceItem.[CREATED_BY_ID]
									, sourceItem.[TEAM_ID], sourceItem.[PERMISSION_ID], sourceItem.current_state
									, RN = ROW_NUMBER() OVER (ORDER BY originalItem.[ID])
							FROM innovator.{ sourceTypeName } sourceItem 
							{ sourceJoinsQueryPart }
							{ idListExpression }
						) item
				{ GetCrossApplyPart(rootSourceItemTypeId) }
				OUTER APPLY({ GetOuterApply() }) HasAccess 
				WHERE ITEM.[RN] BETWEEN @pageBeginNumber AND @pageEndNumber");

            return query;
        }

        string IRevertedSecuredFunctionSqlBuilder.GetQuery(
            ItemTypeInfo typeInfo,
            string idList,
            IEnumerable<string> currentItemPropertyNames)
        {
            // The root source type's ID is what the DAC part compares with
            // destination_ItemType_id.
            var sourceTypeInfo = GetSourceTypeInfo(typeInfo, out var sourceTableNames);
            return GetQuery(idList, sourceTypeInfo.Id, sourceTableNames, currentItemPropertyNames);
        }

        /// <summary>
        /// Pushes the original table first and returns the last type reached. A type that fails the
        /// check at once leaves only its own table on the stack.
        /// </summary>
        private ItemTypeInfo GetSourceTypeInfo(
            ItemTypeInfo originalItemType,
            out Stack<string> sourceTableNames)
        {
            var sourceItemType = originalItemType;
            sourceTableNames = new Stack<string>();
            sourceTableNames.Push(_database.InnDatabase.GetTableName(originalItemType));
            while (sourceItemType.IsRelationshipAndUseSrcAccess)
            {
                sourceItemType =
                    _cacheItemType.GetItemType(CriteriaType.Id, sourceItemType.SourceIdIfRelationship);
                sourceTableNames.Push(_database.InnDatabase.GetTableName(sourceItemType));
            }

            return sourceItemType;
        }
    }
}
