/*
 * Collects the pieces of one item-type SQL query as it is built: the select list, FROM text,
 * joins, where conditions, permission clauses, paging values and foreign-key table aliases, plus
 * the command parameters and their names. Both public constructors go through the private one,
 * which sets Fetch, Offset and MaxRecord to -1 and creates the empty collections. A nested query
 * takes its parameter collection and every parameter name from its parent and keeps a link to that
 * parent.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Aras.Server.Core
{
    internal class QueryDataInfo : IQueryDataInfo
    {
        private QueryDataInfo()
        {
            this.Fetch = -1;
            this.Offset = -1;
            this.MaxRecord = -1;

            this._fkTables = new Dictionary<string, int>();
            this._itemTypeByFkTableAlias = new Dictionary<string, ItemTypeInfo>();
            this.FromTables = new StringBuilder();
            this.JoinStatements = new List<string>();
            this.WhereConditions = new List<string>();
            this.CanGetCheckClause = new List<string>(1024);
            this.ShowPermissionsCheckClause = new List<string>(1024);
        }

        public QueryDataInfo(ItemTypeInfo itemType, int allColumnsInfoCount, IQueryDataInfo parentQueryDataInfo, Dictionary<string, List<string>> informationAboutItemPropsWithEmptyDataSource)
            : this(itemType, allColumnsInfoCount, parentQueryDataInfo.DbCommandParameters, parentQueryDataInfo.DbParamNmCanGet, parentQueryDataInfo.DbParamNmCanDiscover, parentQueryDataInfo.DbParamNmCurIdentityList, parentQueryDataInfo.DbParamNmCurIdentityListId, parentQueryDataInfo.DbParamNmCurUserId, parentQueryDataInfo.DbParamNmShowPermissionsWarning, parentQueryDataInfo.DbParamNmEnvironmentAttributes, informationAboutItemPropsWithEmptyDataSource)
        {
            this.ParentQueryDataInfo = parentQueryDataInfo;
        }

        public QueryDataInfo(ItemTypeInfo itemType, int allColumnsInfoCount, InnovatorDBCommandParameterCollection dbCommandParameters, string dbParamNmCanGet, string dbParamNmCanDiscover, string dbParamNmCurIdentityList, string dbParamNmCurIdentityListId, string dbParamNmCurUserId, string dbParamNmShowPermissionsWarning, string dbParamNmEnvironmentAttributes, Dictionary<string, List<string>> informationAboutItemPropsWithEmptyDataSource)
            : this()
        {
            this.ItemType = itemType;
            // Capacity comes from the caller's column count; the list still starts empty.
            this.SelectList = new List<string>(allColumnsInfoCount);
            this.DbCommandParameters = dbCommandParameters;
            this.DbParamNmCanGet = dbParamNmCanGet;
            this.DbParamNmCanDiscover = dbParamNmCanDiscover;
            this.DbParamNmCurIdentityList = dbParamNmCurIdentityList;
            this.DbParamNmCurIdentityListId = dbParamNmCurIdentityListId;
            this.DbParamNmCurUserId = dbParamNmCurUserId;
            this.DbParamNmShowPermissionsWarning = dbParamNmShowPermissionsWarning;
            this.DbParamNmEnvironmentAttributes = dbParamNmEnvironmentAttributes;
            this.InformationAboutItemPropsWithEmptyDataSource = informationAboutItemPropsWithEmptyDataSource;
        }

        public string DbParamNmCanGet { get; }
        public string DbParamNmCanDiscover { get; }
        public string DbParamNmCurIdentityList { get; }
        public string DbParamNmCurIdentityListId { get; }
        public string DbParamNmCurUserId { get; }
        public string DbParamNmShowPermissionsWarning { get; }
        public string DbParamNmEnvironmentAttributes { get; }
        public InnovatorDBCommandParameterCollection DbCommandParameters { get; }

        public ItemTypeInfo ItemType { get; }
        public List<string> SelectList { get; }
        public int NotConditionsCount { get; set; } = 0;
        public IQueryDataInfo ParentQueryDataInfo { get; set; }

        internal string TableSource;
        internal string TableSourceAlias;
        internal int Fetch { get; set; }
        internal int Offset { get; set; }
        internal int MaxRecord { get; set; }
        internal string OrderBy;
        internal string FetchPartitionProperty { get; set; }

        internal Dictionary<string, List<string>> InformationAboutItemPropsWithEmptyDataSource { get; }
        public StringBuilder FromTables { get; }
        /// <summary>
        /// GetItemCount appends these after the table statement, concatenated with no separator.
        /// </summary>
        public List<string> JoinStatements { get; }

        private readonly Dictionary<string, int> _fkTables;
        /// <summary>
        /// Each access wraps the live dictionary in a new read-only view, so a view obtained
        /// earlier still shows tables appended later.
        /// </summary>
        public IReadOnlyDictionary<string, int> FkTables => new ReadOnlyDictionary<string, int>(this._fkTables);

        private readonly Dictionary<string, ItemTypeInfo> _itemTypeByFkTableAlias;
        public IReadOnlyDictionary<string, ItemTypeInfo> ItemTypeByFkTableAlias => new ReadOnlyDictionary<string, ItemTypeInfo>(this._itemTypeByFkTableAlias);

        /// <summary>
        /// GetItemCount joins these entries with AND into one WHERE clause.
        /// </summary>
        internal List<string> WhereConditions;
        internal List<string> CanGetCheckClause;
        internal List<string> ShowPermissionsCheckClause;

        /// <summary>
        /// Records a foreign-key table under its key with the next sequence number, which is the
        /// count before adding: the first table gets 0, the second 1. The alias maps to the joined
        /// item type. A key or alias already present makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void AppendFkTable(string keyInFkTables, string tableAlias, ItemTypeInfo itemType)
        {
            this._fkTables.Add(keyInFkTables, this.FkTables.Count);
            this._itemTypeByFkTableAlias.Add(tableAlias, itemType);
        }
    }
}
