/*
 * Turns a discovery path into an ordered chain of members and builds SQL text that joins from the
 * root item type's table through each member's table to the indexed item type's table. The
 * constructor parses once, and every query builder then reads Members, joining each member to the
 * one before it. A path equal to "@root" yields no members, and the queries then read a single
 * table. GetItemsQuery and GetTrackingRelationshipIdsQuery start from GetAllItemsQuery and append
 * their WHERE clauses to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal class ParsedDiscoveryPath
    {
        // String representation for "are you root CI?" check
        public string OriginalPath { get; }
        /// <summary>
        /// Members rendered by their ToString and joined with backslashes, or just the root type's
        /// name when there are no members.
        /// </summary>
        public string ParsedPath { get; }
        public ItemTypeInfo RootType { get; }
        public ItemTypeInfo IndexedType { get; }
        public List<ParsedDiscoveryPathMember> Members { get; }
        public bool IsRoot => OriginalPath == ParsedDiscoveryPathMember.ReservedRoot;

        public static string RootTableAlias => ParsedDiscoveryPathMember.RootTableAlias;
        public static string IndexedTableAlias => ParsedDiscoveryPathMember.IndexedTableAlias;

        public ParsedDiscoveryPath(ItemTypeInfo rootType, ItemTypeInfo indexedType, string discoveryPath, ICacheItemType cacheItemType, ICacheProperties cacheProperties)
        {
            RootType = rootType;
            IndexedType = indexedType;
            OriginalPath = discoveryPath;

            if (discoveryPath != ParsedDiscoveryPathMember.ReservedRoot)
            {
                Members = ParsedDiscoveryPathMember.Parse(RootType, IndexedType, discoveryPath, cacheItemType, cacheProperties);
            }
            else
            {
                // A bare "@root" has no chain to link two types, so it is accepted only when the
                // root and indexed types are equal.
                if (rootType.Equals(indexedType))
                {
                    Members = new List<ParsedDiscoveryPathMember>();
                }
                else
                {
                    throw new DiscoveryPathParsingException(string.Format(CultureInfo.InvariantCulture, "If DiscoveryPath == \"{0}\" then RootType should be equal to IndexedType.", ParsedDiscoveryPathMember.ReservedRoot));
                }
            }

            // Example: path "@root/Rel/@IndexedType" with root type Doc and indexed type Part
            // gives "Doc(id)\(source_id)Rel(related_id)\(id)Part".
            ParsedPath = string.Join(@"\", Members.Count <= 0 ? new[] {rootType.Name} : Members.Select(cm => cm.ToString()));
        }

        public StringBuilder GetAllItemsQuery(IInnovatorDatabase database, ItemCriteria itemCriteria)
        {
            StringBuilder sbResult = new StringBuilder();
            string indexedTableName = database.GetTableName(IndexedType);
            string rootTableName = database.GetTableName(RootType);

            if (Members.Count > 0)
            {
                StringBuilder sbSelect = new StringBuilder($"{RootTableAlias}.[id] root_id, {IndexedTableAlias}.[id] indexed_id, {IndexedTableAlias}.[modified_on], {IndexedTableAlias}.[indexed_on]");
                StringBuilder sbFrom = new StringBuilder();

                ParsedDiscoveryPathMember t1 = Members[0];
                // Starts at index 1 because member 0 is the root table already named in the FROM
                // clause; each later member joins on the one before it, ending with the indexed
                // table as IT.
                for (int i = 1; i < Members.Count; i++)
                {
                    sbFrom.AppendWindowsLine(Members[i].GetJoinString(database, t1));
                    t1 = Members[i];
                }

                // Only an indexed type named exactly "File" (ordinal, case-sensitive) gets the
                // Located join; it adds the file type and the Located row's related_id as
                // vault_id, and the inner join drops files with no Located row.
                if (string.Equals("File", IndexedType.Name, StringComparison.Ordinal))
                {
                    string locatedVersionTable = database.GetTableName("Located");

                    sbSelect.Append(CultureInfo.InvariantCulture, $", {IndexedTableAlias}.[file_type], {locatedVersionTable}.[related_id] vault_id");
                    sbFrom.AppendWindowsLine($"     INNER JOIN {locatedVersionTable} ON {locatedVersionTable}.[SOURCE_ID] = {IndexedTableAlias}.[ID]");
                }

                sbResult.AppendWindowsLine($"SELECT {sbSelect} FROM {rootTableName} {RootTableAlias} \r\n" + sbFrom);
            }
            else
            {
                // With no members the one table could be called RT or IT, so the alias follows the
                // criteria: a clause starting with "[RT]" gets RT, anything else IT, keeping its
                // column prefixes resolvable.
                var indexedTableAlias = itemCriteria.SqlClause.StartsWith($"[{RootTableAlias}]", StringComparison.InvariantCulture) ? RootTableAlias : IndexedTableAlias;
                sbResult.AppendWindowsLine($"SELECT [id] root_id, [id] indexed_id, [modified_on], [indexed_on] FROM {indexedTableName} {indexedTableAlias}");
            }

            return sbResult;
        }

        public StringBuilder GetChildItemsQuery(IInnovatorDatabase database, string sqlClauseForItem)
        {
            StringBuilder chainResult = new StringBuilder();
            string indexedTableName = database.GetTableName(IndexedType);
            string rootTableName = database.GetTableName(RootType);

            if (Members.Count > 0)
            {
                chainResult.AppendWindowsLine($"      SELECT {RootTableAlias}.[id] root_id, {RootTableAlias}.[CREATED_ON] , {RootTableAlias}.[INDEXED_ON], {RootTableAlias}.[MODIFIED_ON]");
                chainResult.AppendWindowsLine($"      FROM {rootTableName} {RootTableAlias} ");
                // Builds the same join chain as GetAllItemsQuery, from the root table onward.
                for (int i = 0; i < Members.Count - 1; i++)
                {
                    chainResult.AppendWindowsLine(Members[i + 1].GetJoinString(database, Members[i]));
                    // For each relationship member using source_id and related_id, the clause also
                    // admits root rows whose relationship row changed after the root row was
                    // indexed, e.g. adding " OR T1.[MODIFIED_ON] > RT.[INDEXED_ON]".
                    if (Members[i + 1].IsMiddleRelationship())
                    {
                        string t1 = Members[i + 1].TableAlias;
                        sqlClauseForItem += $" OR {t1}.[MODIFIED_ON] > {RootTableAlias}.[INDEXED_ON]";
                    }
                }
            }
            else
            {
                chainResult.AppendWindowsLine($"SELECT [id] root_id, [CREATED_ON], [MODIFIED_ON] FROM {indexedTableName} {IndexedTableAlias}");
            }

            // The WHERE line ends with a closing parenthesis that this method never opens, so the
            // text fits only inside an opening parenthesis written around it elsewhere.
            chainResult.AppendWindowsLine($"      WHERE {sqlClauseForItem} )");
            return chainResult;
        }

        /// <summary>
        /// The WHERE clause follows the SELECT and joins from GetAllItemsQuery directly; the file
        /// type clause and the extra condition are ANDed on in that order, and null ones are
        /// skipped.
        /// </summary>
        public StringBuilder GetItemsQuery(IInnovatorDatabase database, ItemCriteria itemCriteria, ItemCriteria fileTypeCriteria = null, string? additionalCondition = null)
        {
            StringBuilder query = GetAllItemsQuery(database, itemCriteria);
            query.AppendWindowsLine("    WHERE " + itemCriteria.SqlClause);

            if (fileTypeCriteria != null)
            {
                query.AppendWindowsLine("        AND " + fileTypeCriteria.SqlClause);
            }

            if (additionalCondition != null)
            {
                query.AppendWindowsLine("        AND " + additionalCondition);
            }

            return query;
        }

        public StringBuilder GetTrackingRelationshipIdsQuery(IInnovatorDatabase database, ItemTypeInfo trackingRelationshipItemType, ItemCriteria itemCriteria)
        {
            StringBuilder query = GetAllItemsQuery(database, itemCriteria);

            if (Members.Count > 0)
            {
                // add @indexedId and @rootId restrictions, during "root item modification" queries processing.
                // it allows to significantly reduce amount of rows being joined by query

                query.AppendWindowsLine($"    WHERE (NOT({itemCriteria.SqlClause}))" +
                    $" AND ({IndexedTableAlias}.[id] = @indexedId) AND ({RootTableAlias}.[id] = @rootId)");
            }
            else
            {
                // An "@root" path has no chain of members to track through, so it throws instead
                // of building a query.
                throw new InconsistentEsConfigException("Tracking relationship isn't possible within \"@root\" configurations.");
            }

            return query;
        }

        /// <summary>
        /// Returns list of versioned item types (INCLUDING root&indexed item types)
        /// </summary>
        public List<ItemTypeInfo> GetVersionedItemTypes()
        {
            // Start and End members carry the root and indexed types, so those are included when
            // versionable; an "@root" path has no members and returns an empty list.
            return Members.Select(m => m.ItemType).Where(it => it.IsVersionable).ToList();
        }
    }
}
