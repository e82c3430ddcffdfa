/*
 * Loads every relationship type from the database and wraps the rows in a RelationshipTypesInfo.
 * One SQL query reads the RELATIONSHIPTYPE table and left-joins ITEMTYPE three times, once each
 * for the relationship, source and related item types. Each column is aliased to the name
 * RelationshipTypeInfoCreator reads, and each returned row becomes one RelationshipTypeInfo.
 */
namespace Aras.Server.Core {
    using System.Globalization;
    using System.Linq;

    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.DBClasses;

    internal static class RelationshipTypesInfoCreator {
        #region Static Methods

        internal static RelationshipTypesInfo GetInstance(IInnovatorDatabase connection, ISessionI18nContext sessionI18NContext) {
            // The label is localized. Placeholder {0} is the session's language-specific label
            // column and {1} the default one, both quoted by the connection, and Isnull falls back
            // to the default label when the localized one is NULL. Each table reference is
            // followed by the connection's isolation hints for cache queries. Because the joins
            // are LEFT joins, a relationship type whose item type rows are missing still appears;
            // those names come back NULL and become empty strings.
            string sqlstr = string.Format(CultureInfo.InvariantCulture,
                "SELECT relship_it.name            itemtype_name,        " +
                       "relship_it.instance_data   instance_data,        " +
                       "relship_it.use_src_access  use_src_access,        " +
                       "source_it.name             parent_itemtype_name,        " +
                       "source_it.instance_data    parent_instance_data,        " +
                       "related_it.name            related_itemtype_name,        " +
                       "related_it.instance_data   related_instance_data,        " +
                       "related_it.is_dependent    related_is_dependent,        " +
                       "rt.name                    name,        " +
                       "rt.relationship_id         relationship_id,        " +
                       "rt.min_occurs              min_occurs,        " +
                       "rt.max_occurs              max_occurs,        " +
                       "Isnull(rt.{0}, rt.{1}) label,        " +
                       "rt.id                      id,        " +
                       "rt.source_id               source_id,        " +
                       "rt.related_id              related_id,        " +
                       "rt.is_list_type            is_list_type,        " +
                       "rt.auto_search             auto_search,        " +
                       "rt.default_page_size       default_page_size,        " +
                       "rt.behavior                behavior,        " +
                       "rt.grid_view               grid_view,        " +
                       "rt.hide_in_all             hide_in_all,        " +
                       "rt.sort_order " +
                       "FROM   [RELATIONSHIPTYPE] rt " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) +
                       "       LEFT JOIN [ITEMTYPE] relship_it " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) +
                       "         ON rt.relationship_id = relship_it.id        " +
                       "LEFT JOIN [ITEMTYPE] source_it " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) +
                       "         ON rt.source_id = source_it.id        " +
                       "LEFT JOIN [ITEMTYPE] related_it " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) +
                       "         ON rt.related_id = related_it.id " +
                       "ORDER  BY rt.name",
                        connection.QuoteName(I18NHelperStatic.GetRealColumnNm("label", sessionI18NContext)),
                        connection.QuoteName(I18NHelperStatic.GetDefaultColumnNm("label", sessionI18NContext)));
            var rs = connection.ExecuteSelectCommand(sqlstr, null);
            // The range variable s is not used, because Create reads from rs itself. Each call
            // therefore sees the row Enumerate has moved rs to, and ToList runs this over every
            // row before the collection is built. Rows arrive ordered by name, which decides which
            // duplicate ByName keeps.
            var list = (from s in rs.Enumerate() select RelationshipTypeInfoCreator.Create(rs)).ToList();
            return new RelationshipTypesInfo(list);
        }
        #endregion
    }
}
