/*
 * Turns an XML Item request into SQL, runs it and writes the rows back as XML items in a response
 * document. Each request then fetches linked items and relationship items by calling GetItem again
 * on the same instance. Every public get path funnels into GetItem_Implementation, which offers
 * the request to an onGet action and otherwise runs GetItem_DefaultImplementation. That method
 * builds a QueryDataInfo for columns, permissions, criteria, paging and order, turns it into SQL
 * with BuildSql, executes it and serializes the result. Initialize must run before any get,
 * because it resolves the apply-item, permissions and server-events services. Two instance flags
 * change how criteria and paging are read, but only during GetItemWithPropertyConditions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.I18NUtils;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.GetItem;
using Aras.Server.Core.GetItem.QueryDataInfo;
using Aras.Server.Core.ItemAnalysis;
using Aras.Server.Core.MetaData;
using Aras.Server.Core.MetaData.ItemType.Events;
using Aras.Server.Core.ObjectModel.Serialization;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// Implements IGetItem. Holds only service references and two mode flags, so each call builds
    /// its own QueryDataInfo and XML documents rather than keeping per-request state in fields.
    /// </summary>
    internal class GetItemInternal : IGetItem
    {
        /// <summary>
        /// Null until Initialize runs, because the constructor stores only the factory. GetRelId
        /// uses it to apply nested items.
        /// </summary>
        private IApplyItem _applyItem;
        private readonly ICacheI18NHelper _cacheI18NHelper;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheLifecycle _cacheLifecycle;
        private readonly ICacheList _cacheList;
        /// <summary>
        /// Not readonly so that ShallowCopy can give a copy a different property cache while every
        /// other service stays shared.
        /// </summary>
        protected ICacheProperties _cacheProperties;
        private readonly ICacheSequence _cacheSequence;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly IDatabase _db;
        private readonly IErrorLookup _errorLookup;
        /// <summary>
        /// Resolved late by Initialize like _applyItem. It chooses the secured table provider and
        /// answers root-identity checks.
        /// </summary>
        private IPermissions _permissions;
        /// <summary>
        /// Resolved late by Initialize. It fires onBeforeGet and onAfterGet and looks up
        /// after-event handler methods for SetDoGetItemAttribute.
        /// </summary>
        private IServerEvents _serverEvents;
        private readonly II18NHelper _i18NHelper;
        private readonly IWhereClauseValidator _whereClauseValidator;
        private readonly ICss _css;
        private readonly IGuidModule _guid;
        private readonly IXProperties _xProperties;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly IQueryDataInfoFactory _queryDataInfoFactory;
        private readonly Mediator.IActionProcessor _actionProcessor;
        private readonly IEventsFactoryProvider _eventsFactoryProvider;

        /// <summary>
        /// Captures the three factories from the constructor. Invoking it fills _applyItem,
        /// _permissions and _serverEvents.
        /// </summary>
        private readonly Action _initialize;
        /// <summary>
        /// True only while GetItemWithPropertyConditions runs. It makes BuildWhereCondition use
        /// TwoSidePropertyNodeParser, so a criterion can compare two columns.
        /// </summary>
        private bool _propertyConditionEnabled;
        /// <summary>
        /// True only while GetItemWithPropertyConditions runs. It lets the raw fetch and offset
        /// request attributes reach PopulateFetchOffsetConfiguration; page and pagesize work
        /// without it.
        /// </summary>
        private bool _offsetFetchEnabled;

        /// <summary>
        /// Selects every child element except Relationships. These are the criteria nodes, because
        /// Relationships holds nested requests instead of filters.
        /// </summary>
        private const string NotRelationshipsXPath = "./*[local-name()!='Relationships']";

        /// <summary>
        /// Matches GetItem_DefaultImplementation. That method is passed inside OnGetEventArgs, so
        /// an onGet action can still run the built-in query.
        /// </summary>
        internal delegate void GetItemDefaultImplementation(
            XmlElement item,
            XmlDocument inDom,
            XmlDocument outDom,
            ItemTypeInfo itemType,
            bool maxGeneration,
            bool forceIgnorePermissions,
            InnovatorDBCommandParameterCollection pars,
            int curLevel,
            int maxLevel);

        /// <summary>
        /// Subscribers get the item type, the raw result set and the criteria element after the
        /// main select has run.
        /// </summary>
        internal delegate void QueryExecutedDelegate(GetItemInternal sender, QueryExecutedEventArgs args);

        /// <summary>
        /// Raised by OnQueryExecuted only when returnMode is not countOnly. With no subscribers
        /// nothing happens.
        /// </summary>
        internal event QueryExecutedDelegate QueryExecuted;

        /// <summary>
        /// Subscribers get the finished QueryDataInfo and its table-statement provider before
        /// BuildSql turns it into text.
        /// </summary>
        internal delegate void QueryBuiltDelegate(GetItemInternal sender, QueryBuiltEventArgs args);

        /// <summary>
        /// Raised by OnQueryBuilt before BuildSql, so a subscriber can still add where conditions
        /// or select columns to the QueryDataInfo.
        /// </summary>
        internal event QueryBuiltDelegate QueryBuilt;


        /// <summary>
        /// Three dependencies arrive as factories and are not called here. They are wrapped in
        /// _initialize, so until Initialize runs, _applyItem, _permissions and _serverEvents stay
        /// null and any get path that needs them fails.
        /// </summary>
        public GetItemInternal(
            Func<IApplyItem> applyItem,
            ICacheItemType cacheItemType, ICacheI18NHelper cacheI18NHelper, ICacheLifecycle cacheLifecycle,
            ICacheList cacheList, ICacheProperties cacheProperties,
            ICacheRelationshipType cacheRelationshipType, ICacheSequence cacheSequence,
            IDatabase db, IErrorLookup errorLookup,
            Func<IPermissions> permissions, Func<IServerEvents> serverEvents,
            II18NHelper i18NHelper,
            IWhereClauseValidator whereClauseValidator, ICss css, IGuidModule guid,
            IXProperties xProperties,
            ISessionI18nProvider sessionI18NProvider,
            IQueryDataInfoFactory queryDataInfoFactory,
            Mediator.IActionProcessor actionProcessor,
            IEventsFactoryProvider eventsFactoryProvider
        )
        {
            _cacheItemType = cacheItemType;
            _cacheI18NHelper = cacheI18NHelper;
            _cacheLifecycle = cacheLifecycle;
            _cacheList = cacheList;
            _cacheProperties = cacheProperties;
            _cacheRelationshipType = cacheRelationshipType;
            _cacheSequence = cacheSequence;
            _css = css;
            _db = db;
            _errorLookup = errorLookup;
            _guid = guid;
            _i18NHelper = i18NHelper;
            _whereClauseValidator = whereClauseValidator;
            _xProperties = xProperties;
            _sessionI18NProvider = sessionI18NProvider;
            _queryDataInfoFactory = queryDataInfoFactory;
            _actionProcessor = actionProcessor;
            _eventsFactoryProvider = eventsFactoryProvider;
            _initialize =
                () =>
                {
                    _applyItem = applyItem.Invoke();
                    _permissions = permissions.Invoke();
                    _serverEvents = serverEvents.Invoke();
                };
        }

        /// <summary>
        /// Must run once before the first get. Calling it again calls the factories again and
        /// replaces the three service references.
        /// </summary>
        internal void Initialize()
        {
            _initialize.Invoke();
        }

        /// <summary>
        /// Same as the five-argument overload with no permission type, so the secured table
        /// statement uses the provider's default.
        /// </summary>
        public IQueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions)
        {
            return GetSelectSql(itemType, item, maxGeneration, ignorePermissions, permissionType: null);
        }

        /// <summary>
        /// Generation-only filtering stays on only when the request has no generation criterion.
        /// The lookup path is "generation", or "AND/generation" when the only non-Relationships
        /// child is an AND element. Example:
        /// &lt;Item&gt;&lt;AND&gt;&lt;generation&gt;3&lt;/generation&gt;&lt;/AND&gt;&lt;/Item&gt;
        /// gives the path AND/generation and the value "3", so the method returns false even if
        /// initialValue was true. With two children, one of them AND, the path stays "generation"
        /// and a nested generation is not seen.
        /// </summary>
        private static bool DoGetMaxGeneration(XmlElement item, bool initialValue)
        {
            XmlNodeList criteriaRootNodes = item.SelectNodes(NotRelationshipsXPath);
            if(criteriaRootNodes == null)
            {
                return initialValue;
            }

            string generationAttributePath = "generation";
            if(criteriaRootNodes.Count == 1 && string.Equals(criteriaRootNodes[0].LocalName, "AND", StringComparison.OrdinalIgnoreCase))
            {
                generationAttributePath = "AND/generation";
            }

            // A missing or empty generation node keeps initialValue, and a present one always
            // turns it off.
            return string.IsNullOrEmpty(BaseXml.GetNodeElement(item, generationAttributePath)) && initialValue;
        }

        /// <summary>
        /// Reads stdProps, select, config_path and language from the request to resolve the
        /// columns. It then decides permissions and the generation mode and builds the SQL. A
        /// stdProps value of "0", in any case, drops standard properties from the default
        /// selection.
        /// </summary>
        public IQueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions, string permissionType)
        {
            bool doExcludeStdProps = string.Equals(item.GetAttribute("stdProps"), "0", StringComparison.OrdinalIgnoreCase);
            string selectAttributeValue = item.GetAttribute("select");
            string configPathAttributeValue = item.GetAttribute("config_path");
            var props2Select = ConfigPathRoutines.GetPropsToSelect(itemType, selectAttributeValue, configPathAttributeValue, doExcludeStdProps, _xProperties, _cacheProperties);
            var languages2Select = GetLanguagesToSelect(item.GetAttribute("language"));

            var allColumnsInfo = GetColumnsToSelect(itemType, props2Select, languages2Select, doExcludeStdProps);
            // The caller's ignorePermissions only forces the bypass. Without it, the item type and
            // the user's root identity still decide.
            bool doIgnorePermissions = DoIgnorePermissionsOnGet(ignorePermissions, itemType, _permissions);

            maxGeneration = DoGetMaxGeneration(item, maxGeneration);

            return GetSelectSql(itemType, item, maxGeneration, doIgnorePermissions, allColumnsInfo, permissionType: permissionType);
        }

        /// <summary>
        /// After BuildSql, FromTables on the returned object holds the whole SELECT statement, and
        /// DbCommandParameters holds its parameters. When withoutOrder is true there is no ORDER BY
        /// clause.
        /// </summary>
        public QueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions, IList<SelectedColumnInfo> allColumnsInfo, bool withoutOrder = false, string permissionType = null)
        {
            QueryDataInfo queryDataInfo = GetQueryDataInfo(itemType, item, maxGeneration, ignorePermissions, allColumnsInfo, GetTableStatementProvider(ignorePermissions), withoutOrder, permissionType);
            BuildSql(queryDataInfo);
            return queryDataInfo;
        }

        /// <summary>
        /// MemberwiseClone copies every field, so the copy shares all services, the current flag
        /// values and the event subscribers from the moment of copying. Only _cacheProperties is
        /// replaced.
        /// </summary>
        internal GetItemInternal ShallowCopy(ICacheProperties newCacheProperties)
        {
            var shallowCopy = (GetItemInternal)MemberwiseClone();
            shallowCopy._cacheProperties = newCacheProperties;
            return shallowCopy;
        }

        /// <summary>
        /// Works in two phases. CreateQueryDataInfo sets the FROM source, then
        /// PopulateQueryDataInfo adds columns, criteria, the source_id restriction and ordering.
        /// </summary>
        private QueryDataInfo GetQueryDataInfo(
            ItemTypeInfo itemType,
            XmlElement item,
            bool maxGeneration,
            bool ignorePermissions,
            IList<SelectedColumnInfo> allColumnsInfo,
            ITableStatementProvider tableStatementProvider,
            bool withoutOrder = false,
            string permissionType = null)
        {
            QueryDataInfo queryDataInfo = CreateQueryDataInfo(itemType, allColumnsInfo, tableStatementProvider, null, permissionType);
            PopulateQueryDataInfo(queryDataInfo, itemType, item, maxGeneration, ignorePermissions, allColumnsInfo, withoutOrder);
            return queryDataInfo;
        }

        /// <summary>
        /// With a parent QueryDataInfo the factory builds a nested query for a subselect. Otherwise
        /// it builds a top-level one. TableSource may be a permission-checking function expression
        /// from the provider, while TableSourceAlias is always the plain table name that column
        /// prefixes use. FromTables starts as " FROM &lt;source&gt;", and BuildSql later puts the
        /// SELECT list in front.
        /// </summary>
        private QueryDataInfo CreateQueryDataInfo(ItemTypeInfo itemType, IList<SelectedColumnInfo> allColumnsInfo, ITableStatementProvider tableStatementProvider, QueryDataInfo parentQueryDataInfo, string permissionType)
        {
            QueryDataInfo queryDataInfo = parentQueryDataInfo == null ?
                                              _queryDataInfoFactory.Create(itemType, allColumnsInfo) :
                                              _queryDataInfoFactory.Create(itemType, allColumnsInfo, parentQueryDataInfo);

            string tableName = _db.InnDatabase.GetTableName(itemType);
            string tableStatement = tableStatementProvider.GetTableStatement(itemType, queryDataInfo, permissionType);
            queryDataInfo.TableSource = tableStatement;
            queryDataInfo.TableSourceAlias = tableName;

            queryDataInfo.FromTables.Append(" FROM ");
            queryDataInfo.FromTables.Append(queryDataInfo.TableSource);
            return queryDataInfo;
        }

        /// <summary>
        /// Each column's own SQL query builder adds its select expressions, joins and parameters to
        /// queryDataInfo. Criteria are added after every column is in place, then the source_id
        /// restriction, then the ORDER BY unless withoutOrder is set.
        /// </summary>
        private void PopulateQueryDataInfo(QueryDataInfo queryDataInfo, ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions, IList<SelectedColumnInfo> allColumnsInfo, bool withoutOrder = false)
        {
            var innovatorDatabase = _db.InnDatabase;
            var dbCommandParameters = queryDataInfo.DbCommandParameters;
            string tableName = innovatorDatabase.GetTableName(itemType);
            for(int i = 0; i < allColumnsInfo.Count; i++)
            {
                var prop = allColumnsInfo[i].Prop;
                prop.GetSqlQueryBuilderInstance().PopulateQueryDataInfo(itemType.InstanceData, queryDataInfo, ignorePermissions, allColumnsInfo[i], _cacheItemType, _cacheProperties, _db, _errorLookup, _permissions);
            }

            BuildWhereCondition(item, itemType, queryDataInfo, maxGeneration, ignorePermissions);

            // A source_id attribute limits results to items related from that source through the
            // relationship table named by relationship_type.
            string itemSourceId = item.GetAttribute("source_id");
            if(!string.IsNullOrEmpty(itemSourceId))
            {
                string relationschipType = item.GetAttribute("relationship_type");
                // Builds the parameter name from the relationship type and the source id, checked
                // against the existing parameters, so it does not clash with names already in the
                // collection.
                string sourceTableParameterName = innovatorDatabase.GetUniqueParameterName(relationschipType, itemSourceId, dbCommandParameters);
                dbCommandParameters.Add(sourceTableParameterName, InnovatorDataType.item_, itemSourceId);

                // A bracketed name is unwrapped before the table lookup. Example: "[Part BOM]"
                // becomes "Part BOM" and is then passed to GetTableName.
                if(relationschipType.StartsWith("[", StringComparison.Ordinal) && relationschipType.EndsWith("]", StringComparison.Ordinal))
                {
                    relationschipType = relationschipType.Substring(1, relationschipType.Length - 2);
                }

                // Example: with table T, relationship table R and parameter @p, the clause reads
                // T.[ID] IN (SELECT [RELATED_ID] FROM R WHERE [SOURCE_ID]=@p).
                string clause = $"{tableName}.[ID] IN (SELECT [RELATED_ID] FROM {innovatorDatabase.GetTableName(relationschipType)} WHERE [SOURCE_ID]={sourceTableParameterName})";
                queryDataInfo.WhereConditions.Add(clause);
                // The same clause also goes into CanGetCheckClause and ShowPermissionsCheckClause,
                // so those clause lists carry the source restriction along with WhereConditions.
                queryDataInfo.CanGetCheckClause.Add(clause);
                queryDataInfo.ShowPermissionsCheckClause.Add(clause);
            }

            if(!withoutOrder)
            {
                PopulateOrderBy(item, itemType, queryDataInfo, ignorePermissions);
            }
        }

        /// <summary>
        /// Builds a subquery linked to baseQueryDataInfo for use inside an IN or UNION expression.
        /// It has no permission type and never gets an ORDER BY.
        /// </summary>
        private QueryDataInfo GetInnerQueryDataInfo(ItemTypeInfo itemType, XmlElement item, QueryDataInfo baseQueryDataInfo, bool maxGeneration, bool ignorePermissions, IList<SelectedColumnInfo> allColumnsInfo, ITableStatementProvider tableStatementProvider)
        {
            QueryDataInfo queryDataInfo = CreateQueryDataInfo(itemType, allColumnsInfo, tableStatementProvider, baseQueryDataInfo, null);

            PopulateQueryDataInfo(queryDataInfo, itemType, item, maxGeneration, ignorePermissions, allColumnsInfo, true);

            return queryDataInfo;
        }

        /// <summary>
        /// Without the bypass, every FROM goes through the permissions service's secured function.
        /// With it, the plain table name from the database is used.
        /// </summary>
        private ITableStatementProvider GetTableStatementProvider(bool ignorePermissions)
        {
            ITableStatementProvider tableStatementProvider;
            if(!ignorePermissions)
            {
                tableStatementProvider = new SecuredFunctionTableStatementProvider(_permissions);
            }
            else
            {
                tableStatementProvider = new TableStatementProvider(_db.InnDatabase);
            }
            return tableStatementProvider;
        }

        /// <summary>
        /// Changes FromTables in place into the full statement, so it must run exactly once per
        /// QueryDataInfo. A second call would put a second SELECT list in front. Result: "SELECT
        /// \r\na,\r\nb\r\n FROM src\r\n WHERE c1 AND c2" followed by whatever OrderBy holds, which
        /// may be empty.
        /// </summary>
        private static void BuildSql(QueryDataInfo queryDataInfo)
        {
            string selectFields = "SELECT \r\n" + string.Join(",\r\n", queryDataInfo.SelectList);
            queryDataInfo.FromTables.Insert(0, "\r\n");
            queryDataInfo.FromTables.Insert(0, selectFields);
            queryDataInfo.FromTables.Append("\r\n");

            // With no where conditions the WHERE keyword is left out entirely.
            if(queryDataInfo.WhereConditions.Count > 0)
            {
                queryDataInfo.FromTables.Append(" WHERE ");
                queryDataInfo.FromTables.Append(string.Join(" AND ", queryDataInfo.WhereConditions));
            }
            queryDataInfo.FromTables.Append(queryDataInfo.OrderBy);
        }

        /// <summary>
        /// The orderBy attribute wins. order_by is read only when orderBy is missing or empty. The
        /// item type then writes the ORDER BY clause into queryDataInfo.
        /// </summary>
        private void PopulateOrderBy(
            XmlElement item, ItemTypeInfo itemType, QueryDataInfo queryDataInfo, bool ignorePermissions)
        {
            string orderBy = item.GetAttribute("orderBy");
            if(string.IsNullOrEmpty(orderBy))
            {
                orderBy = item.GetAttribute("order_by");
            }

            itemType.PopulateOrderByClause(_db.InnDatabase, _cacheItemType, _cacheProperties, _permissions,
                orderBy, _i18NHelper, queryDataInfo, _xProperties, ignorePermissions);
        }

        /// <summary>
        /// Criteria child nodes are read only when the request has neither id nor idlist. The
        /// conditions are added in this order: the released, effective or latest date condition,
        /// then either the is_current filter or the id filter, then the child-node criteria, then
        /// the where attribute. All of them are later joined with AND.
        /// </summary>
        private void BuildWhereCondition(XmlElement item, ItemTypeInfo itemType, QueryDataInfo queryDataInfo, bool maxGeneration, bool ignorePermissions)
        {
            string itemId = item.GetAttribute("id");
            string itemIdList = item.GetAttribute("idlist");
            InnovatorDBCommandParameterCollection dbCommandParameters = queryDataInfo.DbCommandParameters;
            string tableName = _db.InnDatabase.GetTableName(itemType);

            string itemCondition = string.Empty;
            if(string.IsNullOrEmpty(itemId) && string.IsNullOrEmpty(itemIdList))
            {
                // The two-sided parser is used only while _propertyConditionEnabled is set. Both
                // parsers are given the x-properties allowed for this type.
                itemCondition = GetCondition(item, " AND ", queryDataInfo, ignorePermissions,
                    this._propertyConditionEnabled
                        ? new TwoSidePropertyNodeParser(_db.InnDatabase, itemType, _cacheProperties, _i18NHelper, _xProperties.GetAllowedXProperties(itemType.Id, true))
                        : new PropertyNodeParser(_db.InnDatabase, itemType, _cacheProperties, _i18NHelper, _xProperties.GetAllowedXProperties(itemType.Id, true)),
                    itemType);
            }

            string releasedCondition = GetConditionForReleasedEffectiveOrLatestProps(
                itemType, item, itemId, maxGeneration, itemCondition, dbCommandParameters);
            // A date-based generation condition already picks one generation per configuration.
            // Clearing maxGeneration skips the is_current filter and sends control into the id
            // branch below.
            if(!string.IsNullOrEmpty(releasedCondition))
            {
                maxGeneration = false;
                queryDataInfo.WhereConditions.Add(releasedCondition);
            }

            if(maxGeneration && itemType.IsVersionable)
            {
                // The parameter name is fixed as @is_current, not made unique.
                queryDataInfo.WhereConditions.Add(tableName + ".[is_current] = @is_current");
                dbCommandParameters.Add("@is_current", InnovatorDataType.boolean_, "1");
            }
            else
            {
                string itemIdParameterName = _db.InnDatabase.GetUniqueParameterName(tableName, "id", dbCommandParameters);

                // IsIdListStandard may rewrite itemIdList and fills condition with the SQL
                // expression for the list parameter. If it reports a non-standard list, an
                // ArgumentException stops the query.
                if(!string.IsNullOrEmpty(itemIdList))
                {
                    string condition = null;
                    if(!_db.InnDatabase.IsIdListStandard(ref itemIdList, itemIdParameterName, ref condition))
                    {
                        throw new ArgumentException("Corrupted db. Non standard IDList=" +
                                                         itemIdList);
                    }

                    string[] idListArr = itemIdList.Split(',');
                    // Example: "A,B" goes in as one text parameter holding the whole list, inside
                    // IN (condition). "A" alone becomes an item-typed parameter compared with an
                    // equals sign.
                    if(idListArr.Length > 1)
                    {
                        dbCommandParameters.Add(itemIdParameterName, InnovatorDataType.text_, itemIdList);
                        queryDataInfo.WhereConditions.Add(tableName + ".id IN (" + condition + ") ");
                    }
                    else
                    {
                        string singleId = GuidModuleInternal.GetSingleIdFromIdList(idListArr);
                        dbCommandParameters.Add(itemIdParameterName, InnovatorDataType.item_, singleId);
                        queryDataInfo.WhereConditions.Add(tableName + ".id = " + itemIdParameterName);
                    }
                }
                else if(!string.IsNullOrEmpty(itemId))
                {
                    dbCommandParameters.Add(itemIdParameterName, InnovatorDataType.item_, itemId);
                    queryDataInfo.WhereConditions.Add(tableName + ".id = " + itemIdParameterName);
                }
            }

            // Non-empty only when neither id nor idlist was given, so it never adds to an id
            // filter.
            if(!string.IsNullOrEmpty(itemCondition))
            {
                queryDataInfo.WhereConditions.Add(itemCondition);
            }

            var itemWhereClause = item.GetAttribute("where");
            if(!string.IsNullOrEmpty(itemWhereClause))
            {
                // The where attribute is validated and escaped, then handed to the x-property
                // service so it can add the joins that the clause needs. It is then added as a
                // condition as it stands.
                var validItemWhereClause = _whereClauseValidator.ValidateAndEscapeWhereClause(itemWhereClause);
                _xProperties.HandleWhereClause(validItemWhereClause, itemType, queryDataInfo, ignorePermissions);
                queryDataInfo.WhereConditions.Add(validItemWhereClause);
            }
        }

        /// <summary>
        /// Returns an empty string unless generation-only filtering is on and the type is
        /// versionable. queryType Released or Effective always applies. Latest applies only with a
        /// queryDate, and any other value gives an empty string. Example: queryType Released with
        /// no date matches each configuration's highest generation with release_date at or before
        /// the current UTC time, and also requires that row's own release_date to pass.
        /// </summary>
        private string GetConditionForReleasedEffectiveOrLatestProps(
            ItemTypeInfo itemType,
            XmlElement itemNd,
            string itemId,
            bool maxGeneration,
            string itemCondition,
            InnovatorDBCommandParameterCollection dbParams)
        {
            if(!(maxGeneration && itemType.IsVersionable))
                return string.Empty;

            string dateCondition = string.Empty;
            string criteriaQueryType = itemNd.GetAttribute("queryType");
            string criteriaQueryDateString = itemNd.GetAttribute("queryDate");
            if(!string.IsNullOrEmpty(criteriaQueryType))
            {
                if(string.Equals(criteriaQueryType, "Released", StringComparison.Ordinal) ||
                    string.Equals(criteriaQueryType, "Effective", StringComparison.Ordinal) ||
                    (string.Equals(criteriaQueryType, "Latest", StringComparison.Ordinal) && !string.IsNullOrEmpty(criteriaQueryDateString))
                )
                {
                    string itemTableName = _db.InnDatabase.GetTableName(itemType);
                    string dateField = string.Empty;
                    switch(criteriaQueryType)
                    {
                        case "Latest":
                            dateField = "modified_on";
                            break;
                        case "Released":
                            dateField = "release_date";
                            break;
                        case "Effective":
                            dateField = "effective_date";
                            break;
                    }

                    // Released or Effective with no queryDate compares against the current time.
                    DateTime queryDateTime = default(DateTime);
                    if(!string.IsNullOrEmpty(criteriaQueryDateString))
                    {
                        try
                        {
                            // queryDate is read as local time in the session's time zone. A
                            // FormatException becomes a property value format error that names the
                            // date property picked above.
                            queryDateTime = DateTimeConverter.ParseFromLocal(_sessionI18NProvider.GetSessionI18nContext().GetTimeZone(), criteriaQueryDateString);
                        }
                        catch(FormatException ex)
                        {
                            throw ServerExceptionFactory.Create( _errorLookup, typeof(PropertyValueFormatException), itemType.Name,
                                itemId, _cacheProperties.GetPropertyInfo(itemType.Id, dateField), criteriaQueryDateString, itemNd, ex, this);
                        }
                    }
                    else if(string.Equals(criteriaQueryType, "Effective", StringComparison.Ordinal) ||
                        string.Equals(criteriaQueryType, "Released", StringComparison.Ordinal))
                    {
                        // Effective or Released without a date means as of now, in UTC.
                        queryDateTime = DateTime.UtcNow;
                    }

                    // The parameter name is made unique per table and date field, because another
                    // condition may already use the same field name.
                    string dateParamName = _db.InnDatabase.GetUniqueParameterName(itemTableName, dateField, dbParams);
                    if(string.Equals(dateField, "modified_on", StringComparison.Ordinal))
                    {
                        // For Latest, a row whose modified_on is empty falls back to created_on
                        // through the database's null-substitution function.
                        dateField = _db.InnDatabase.sqlNull() + "(__table__.[modified_on], __table__.[created_on])";
                    }
                    else
                    {
                        // __table__ is a placeholder. It is replaced with the subquery alias eff
                        // in the inner query and with the real table name in the outer one.
                        dateField = "__table__." + dateField;
                    }

                    string dateClause;
                    if(string.Equals(criteriaQueryType, "Effective", StringComparison.Ordinal))
                    {
                        // Effective also requires the row to be released and not superseded before
                        // the date. The same date parameter appears twice, and is_released uses a
                        // fixed parameter name.
                        dateClause = dateField + " <= " + dateParamName + " AND __table__.[is_released]=@is_released AND "
                            + "(__table__.[superseded_date] IS NULL OR __table__.[superseded_date]>" + dateParamName + ")";
                        dbParams.Add(dateParamName, InnovatorDataType.date_, queryDateTime);
                        dbParams.Add("@is_released", InnovatorDataType.boolean_, "1");
                    }
                    else
                    {
                        dateClause = dateField + " <= " + dateParamName;
                        dbParams.Add(dateParamName, InnovatorDataType.date_, queryDateTime);
                    }

                    // Picks the largest generation among rows with the same config_id that meet
                    // the date clause, so one version per configuration survives.
                    string generationClause = itemTableName + ".[generation]=" +
                        "(SELECT MAX([eff].[generation]) " +
                            "FROM " + itemTableName + " AS [eff] " +
                                "WHERE " + itemTableName + ".[config_id]=[eff].[config_id] AND " +
                                    dateClause.Replace("__table__", "eff");

                    // The request criteria are rewritten to point at eff by replacing the table
                    // name as text, so the maximum is taken only over versions that also match the
                    // criteria.
                    if(!string.IsNullOrEmpty(itemCondition))
                    {
                        generationClause = generationClause + " AND " +
                            itemCondition.Replace(itemTableName, "eff");
                    }

                    // Closes the subquery, then applies the date clause to the outer row as well.
                    generationClause = generationClause + ") AND " + dateClause.Replace("__table__", itemTableName);
                    dateCondition = generationClause;
                }
            }
            return dateCondition;
        }

        /// <summary>
        /// A foreign property needs its source property's value in the row. For each foreign column
        /// whose DataSource is not one of the selected property ids, the source property is added
        /// as a hidden column (IsNotForReturn). Example: two foreign columns that share one
        /// unselected source property add a single extra column, because selectedForeignProps
        /// removes the duplicate. New columns are appended only after the scan, so the search looks
        /// only at the original columns.
        /// </summary>
        private void EnforceSelectOfSourcePropertyForEachForeignProperty(List<SelectedColumnInfo> allColumnsInfo)
        {
            var selectedForeignProps = new List<PropertyInfo>(allColumnsInfo.Count);
            var propsToSelectForForeignsToSelect = new List<SelectedColumnInfo>(allColumnsInfo.Count);
            for(int i = 0; i < allColumnsInfo.Count; i++)
            {
                var curProp = allColumnsInfo[i].Prop;
                if(curProp.DataType != InnovatorDataType.foreign_)
                    continue;

                bool isFound = false;
                foreach(var selectedProp in allColumnsInfo)
                {
                    if(string.Equals(curProp.DataSource, selectedProp.Prop.Id, StringComparison.Ordinal))
                    {
                        isFound = true;
                        break;
                    }
                }

                if(!isFound)
                {
                    var sourceProp = _cacheProperties.GetPropertyInfoById(curProp.SourceId, curProp.DataSource);
                    var newPropToSelect = new SelectedColumnInfo(sourceProp, SelectedColumnInfo.Flags.Value);
                    if(!selectedForeignProps.Contains(sourceProp))
                    {
                        newPropToSelect.IsNotForReturn = true; propsToSelectForForeignsToSelect.Add(newPropToSelect);
                        selectedForeignProps.Add(sourceProp);
                    }
                }
            }

            allColumnsInfo.AddRange(propsToSelectForForeignsToSelect);
        }

        /// <summary>
        /// The UserMessage type gets a fixed message, and every other type gets the localized
        /// no-items text. The fault detail includes the full criteria XML.
        /// </summary>
        private void SetNoItemsFoundFaultCode(XmlDocument dom, string itemTypeName, XmlNode criteriaNode)
        {
            var message = string.Equals(itemTypeName, "UserMessage", StringComparison.Ordinal) ? "Failed to get the items of type User Message" : _errorLookup.Lookup("GetItem_NoItemsFound", itemTypeName);
            var detail = $"No items of type '{itemTypeName}' found using the criteria: \r\n{criteriaNode.OuterXml}\r\n";
            dom.SetErrorMessage(FaultCodes.GetItem_NoItemsFound, message, detail);
        }

        #region GetItem

        /// <summary>
        /// Entry point for a request document. Both documents must be non-null, and the request
        /// must contain an item. levels defaults to 0 and becomes maxLevel, while curLevel starts
        /// at -1.
        /// </summary>
        public void GetItem(XmlDocument itemDom, XmlDocument passedResponseDom)
        {
            if(itemDom == null)
                throw new ArgumentNullException(nameof(itemDom));
            if(passedResponseDom == null)
                throw new ArgumentNullException(nameof(passedResponseDom));

            var responseDom = passedResponseDom;
            var sourceItem = itemDom.GetNotNullRequestItem(_errorLookup);

            var singlePointIdSelection = false;

            string itemId = sourceItem.GetAttribute("id");
            string idlist = sourceItem.GetAttribute("idlist");
            int maxLevel = GetPagingAttribute(sourceItem, "levels", 0);

            // Generation-only filtering applies only when the request names no id as an attribute,
            // an idlist or an id child. So criteria searches return current versions, while a
            // request by id can reach any generation.
            if(string.IsNullOrEmpty(itemId) && string.IsNullOrEmpty(idlist) && sourceItem.SelectSingleNode("./id") == null)
            {
                singlePointIdSelection = true;
            }

            // With relas_only="1" the normal get runs first. The result is then flattened so that
            // it holds only the relationship items of every returned item.
            if(string.Equals(sourceItem.GetAttribute("relas_only"), "1", StringComparison.Ordinal))
            {
                this.CallGetItemAndDoNotIgnorePermissions(ref sourceItem, singlePointIdSelection, -1, maxLevel, ref responseDom);

                XmlElement result = (XmlElement)responseDom.SelectSingleNode(Soap.EnvelopeBodyResultXPath);
                if(result != null)
                {
                    // The result is cloned before RemoveAll because RemoveAll detaches the
                    // children the loop reads from. The relationship items are then copied back
                    // from the clone.
                    XmlElement resultClone = (XmlElement)result.CloneNode(true);
                    result.RemoveAll();
                    foreach(XmlElement item in resultClone.SelectNodes("Item/Relationships/Item"))
                    {
                        result.AppendChild(item.CloneNode(true));
                    }
                }
                return;
            }
            this.CallGetItemAndDoNotIgnorePermissions(ref sourceItem, singlePointIdSelection, -1, maxLevel, ref responseDom);
            return;
        }

        /// <summary>
        /// Same as the two-argument overload, writing into a newly created document that it
        /// returns.
        /// </summary>
        public XmlDocument GetItem(XmlDocument itemDom)
        {
            var outDom = BaseXml.CreateNewXMLDocument();
            this.GetItem(itemDom, outDom);
            return outDom;
        }

        /// <summary>
        /// Id criteria set the id attribute and Name criteria set a name property child. Any other
        /// criteria type adds neither, so the request has no id or name filter. Generation-only
        /// filtering is off and levels is 0.
        /// </summary>
        public XmlDocument GetItemByCriteria(string itemTypeName, CriteriaType criteriaType, string criteriaValue, string selectAttribute)
        {
            var outDom = BaseXml.CreateNewXMLDocument("<Empty />");

            // The element is created by outDom but never attached. GetItem_Implementation imports
            // it into its own document before using it.
            var itemElem = outDom.CreateElement("Item");
            itemElem.SetAttribute("type", itemTypeName);

            if(criteriaType == CriteriaType.Id)
            {
                itemElem.SetAttribute("id", criteriaValue);
            }
            else if(criteriaType == CriteriaType.Name)
            {
                itemElem.SetItemProperty("name", criteriaValue);
            }

            if(!string.IsNullOrEmpty(selectAttribute))
            {
                itemElem.SetAttribute("select", selectAttribute);
            }

            CallGetItemAndDoNotIgnorePermissions(ref itemElem, false, -1, 0, ref outDom);
            return outDom;
        }

        /// <summary>
        /// Wraps FillItem with no related_expand value, writing into a new document whose root
        /// starts as &lt;Empty /&gt;.
        /// </summary>
        public XmlDocument GetItem(ItemTypeInfo itemType, string[] idlist, string selectAttr, string serverEvent, string language, string levels)
        {
            var outDom = BaseXml.CreateNewXMLDocument("<Empty />");
            this.FillItem(itemType, idlist, selectAttr, serverEvent, language, levels, null, outDom);
            return outDom;
        }

        /// <summary>
        /// The default select asks for every property with the is_not_null function, plus the
        /// x-properties the service reports as defined for these ids. Example: if the service
        /// returns S, the select becomes "*[is_not_null()], S", and with an empty S it stays
        /// "*[is_not_null()]".
        /// </summary>
        public void FillItem(ItemTypeInfo itemType, IList<string> idlist, string serverEvent, string language, string levels, string doExpandRelated, XmlDocument outDom)
        {
            var xDefinedPropertiesIfNotAsterisk = _xProperties.GetSelectAttributeForDefinedXProperties(itemType, idlist, "[is_not_null()]");
            FillItem(itemType, idlist, "*[is_not_null()]" + (!string.IsNullOrEmpty(xDefinedPropertiesIfNotAsterisk) ? $", {xDefinedPropertiesIfNotAsterisk}" : string.Empty), serverEvent, language, levels, doExpandRelated, outDom);
        }

        /// <summary>
        /// Builds a request with the ids joined by commas in idlist, adding only the optional
        /// attributes that are non-empty. Any fault in outDom, a no-items fault included, is thrown
        /// as InnovatorServerException instead of being returned.
        /// </summary>
        public void FillItem(ItemTypeInfo itemType, IList<string> idlist, string selectAttr, string serverEvent, string language, string levels, string doExpandRelated, XmlDocument outDom)
        {
            var incomingDom = BaseXml.CreateNewXMLDocument();

            var incomingItem = BaseXml.AppendNewNode(incomingDom, "Item");
            incomingItem.SetAttribute("type", itemType.Name);
            incomingItem.SetAttribute("idlist", string.Join(",", idlist));
            if(!string.IsNullOrEmpty(selectAttr))
            {
                incomingItem.SetAttribute("select", selectAttr);
            }
            if(!string.IsNullOrEmpty(serverEvent))
            {
                incomingItem.SetAttribute("serverEvents", serverEvent);
            }
            if(!string.IsNullOrEmpty(language))
            {
                incomingItem.SetAttribute("language", language);
            }
            if(!string.IsNullOrEmpty(levels))
            {
                incomingItem.SetAttribute("levels", levels);
            }
            if(!string.IsNullOrEmpty(doExpandRelated))
            {
                incomingItem.SetAttribute("related_expand", doExpandRelated);
            }

            this.GetItem(incomingDom, outDom);
            if(Soap.HasAnyFault(outDom))
            {
                throw new InnovatorServerException(outDom);
            }
        }

        /// <summary>
        /// Always passes forceIgnorePermissions false, so the permission rules apply. The ref
        /// parameters are passed on but not reassigned here.
        /// </summary>
        public void CallGetItemAndDoNotIgnorePermissions(ref XmlElement criteriaItem, bool maxGeneration, int curLevel, int maxLevel, ref XmlDocument outDom)
        {
            this.GetItem_Implementation(criteriaItem, maxGeneration, curLevel, maxLevel, false, outDom);
        }

        /// <summary>
        /// Reads the first related_id element anywhere in the request. If it has a type attribute,
        /// that type and the element's id are fetched directly. Otherwise the relationship type is
        /// looked up by name from the type attribute, or by typeId when type is empty. The id is
        /// then fetched as an item of that relationship type's ParentItemTypeName, and an empty
        /// parent name gives a general fault.
        /// </summary>
        public void GetRelatedItem(XmlDocument itemDom, XmlDocument responseDom)
        {
            if(itemDom == null)
                throw new ArgumentNullException(nameof(itemDom));
            if(responseDom == null)
                throw new ArgumentNullException(nameof(responseDom));

            var incomingDom = BaseXml.CreateNewXMLDocument();
            var relatedId = (XmlElement)itemDom.SelectSingleNode("//related_id");
            string type = relatedId.GetAttribute("type");
            string id = relatedId.InnerText;

            if(type.Length > 0)
            {
                incomingDom.LoadXml("<Item type='" + type + "' action='get' id='" + id + "'></Item>");
                this.GetItem(incomingDom, responseDom);
                return;
            }

            var sourceItem = itemDom.GetNotNullRequestItem(_errorLookup);
            string target = sourceItem.GetAttribute("type");
            CriteriaForRelationshipType criteriaForReltype = CriteriaForRelationshipType.Name;
            if(string.IsNullOrEmpty(target))
            {
                target = sourceItem.GetAttribute("typeId");
                criteriaForReltype = CriteriaForRelationshipType.Id;
            }

            var rti = _cacheRelationshipType.GetRelTypeInfo(criteriaForReltype, target);
            if(string.IsNullOrEmpty(rti.ParentItemTypeName))
            {
                string errStr = _errorLookup.Lookup("GetItem_NoItemsFound", target);
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, errStr);
                return;
            }
            target = rti.ParentItemTypeName;

            incomingDom.LoadXml("<Item type='" + target + "' action='get' id='" + id + "'></Item>");
            this.GetItem(incomingDom, responseDom);
        }

        /// <summary>
        /// Reads the concrete item type of each id from the polymorphic table. Ids are grouped in
        /// sets under each type id. Ids with no row in the table are left out of the map.
        /// </summary>
        private Dictionary<string, HashSet<string>> GetItemTypeIdsForPolymorphic(ItemTypeInfo itemType, HashSet<string> idlist)
        {
            var ic = new ItemCriteria(_errorLookup, "[ID]", idlist);
            var sql =
                "SELECT [ID], [ITEMTYPE] \r\n" +
                    "FROM   " + _db.InnDatabase.GetTableName(itemType) + "\r\n" +
                    "WHERE  " + ic.SqlClause;

            var cmd = new InnovatorDBCommandParameterCollection(ic);

            var dataset = _db.InnDatabase.ExecuteSelectCommand(sql, cmd);

            var itemTypeDictionary = new Dictionary<string, HashSet<string>>(dataset.RowsNumber);

            for(int i = 0; i < dataset.RowsNumber; i++)
            {
                string curItemTypeId = dataset.GetValue<string>("itemtype");
                string curItemId = dataset.GetValue<string>("id");
                itemTypeDictionary.AddValueToHashSet(curItemTypeId, curItemId);
                dataset.MoveNext();
            }
            return itemTypeDictionary;
        }

        /// <summary>
        /// Returns at once if outDom has any fault. For each non-system list or multi-value list
        /// property with a resolvable list, each result value not found in the list is shown grey
        /// and italic through fed_css, and a value found in the list has those four styles removed.
        /// The fed_css property is never treated as a list property.
        /// </summary>
        private void GetItem_Implementation_HandlePropertiesOfTypeList(ItemTypeInfo itemType, XmlDocument outdom)
        {
            if(Soap.HasAnyFault(outdom))
            {
                return;
            }

            //collect result item elements from dom
            var resultsNodes = outdom.SelectNodes(Soap.ResultItemXPath);

            var properties = itemType.GetProperties(_cacheProperties);
            foreach(PropertyInfo propInfo in properties)
            {
                string propName = propInfo.Name;
                if(propInfo.IsSystem || string.Equals(propName, "fed_css", StringComparison.Ordinal))
                    continue;

                var dataType = propInfo.DataType;
                if(dataType == InnovatorDataType.list_ || dataType == InnovatorDataType.mv_list_)
                {
                    // set style
                    var propList = _cacheList.GetList(propInfo.DataSource, CriteriaType.Id);
                    if(propList == null)
                        continue;

                    foreach(XmlElement resultItem in resultsNodes)
                    {
                        string resultValue = BaseXml.GetNodeElement(resultItem, propName);
                        if(string.IsNullOrEmpty(resultValue))
                            continue;

                        string css = BaseXml.GetNodeElement(resultItem, "fed_css");

                        // Double quotes in the value are encoded as &quot; before the comparison,
                        // so list values are matched in that encoded form. Operators.CompareString
                        // is called with false, so the match is exact and case-sensitive.
                        string encodedResult = resultValue.Replace("\"", "&quot;");
                        ListInfo.value tempValue = null;
                        for(int i = 0; i < propList.ValueArr.Length; i++)
                        {
                            if(Operators.CompareString(propList.ValueArr[i].Value, encodedResult, false) == 0)
                            {
                                tempValue = propList.ValueArr[i];
                            }
                        }

                        if(tempValue == null)
                        {
                            css = _css.SetPropertyStyleInternal(css, propName, "color", "#b0b0b0");
                            css = _css.SetPropertyStyleInternal(css, propName, "font-family", "Arial");
                            css = _css.SetPropertyStyleInternal(css, propName, "font-size", "12");
                            css = _css.SetPropertyStyleInternal(css, propName, "font-style", "italic");
                        }
                        else
                        {
                            _css.RemovePropertyStyle(ref css, propName, "color");
                            _css.RemovePropertyStyle(ref css, propName, "font-family");
                            _css.RemovePropertyStyle(ref css, propName, "font-size");
                            _css.RemovePropertyStyle(ref css, propName, "font-style");
                        }

                        // fed_css is written only when the updated style text has content other
                        // than whitespace.
                        if(css?.Trim().Length > 0)
                        {
                            resultItem.SetItemProperty("fed_css", css);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one request Item per config-path element. When both Subselect and
        /// SubSelectStr4SubConfigPath are set, select joins them with "|" and config_path gets a
        /// leading ".|", so the two pipe-separated parts line up. Example: Subselect "a,b",
        /// SubSelectStr4SubConfigPath "c" and SubConfigPath "X" give select "a,b|c" and config_path
        /// ".|X". The child levels is maxLevel minus one.
        /// </summary>
        private static void AddItemsToRelationshipsNode(
            XmlNode relationshipsNode,
            bool doExpand,
            bool doExpandRelated,
            int maxLevel,
            IEnumerable<ConfigPathElement> relshipTypes2SelectArr)
        {
            foreach(ConfigPathElement elem in relshipTypes2SelectArr)
            {
                XmlElement newItem = relationshipsNode.AppendNewNode("Item");
                newItem.SetAttribute("type", elem.Name);

                bool hasCombinedSelect = false;
                if(!string.IsNullOrEmpty(elem.Subselect) && !string.IsNullOrEmpty(elem.SubSelectStr4SubConfigPath))
                {
                    hasCombinedSelect = true;
                    newItem.SetAttribute("select", elem.Subselect + "|" + elem.SubSelectStr4SubConfigPath);
                }
                else if(!string.IsNullOrEmpty(elem.Subselect))
                {
                    newItem.SetAttribute("select", elem.Subselect);
                }
                else if(!string.IsNullOrEmpty(elem.SubSelectStr4SubConfigPath))
                {
                    newItem.SetAttribute("select", elem.SubSelectStr4SubConfigPath);
                }

                if(!string.IsNullOrEmpty(elem.SubConfigPath))
                {
                    if(hasCombinedSelect)
                    {
                        newItem.SetAttribute("config_path", ".|" + elem.SubConfigPath);
                    }
                    else
                    {
                        newItem.SetAttribute("config_path", elem.SubConfigPath);
                    }
                }

                newItem.SetAttribute("expand", doExpand ? "1" : "0");
                newItem.SetAttribute("related_expand", doExpandRelated ? "1" : "0");
                newItem.SetAttribute("levels", (maxLevel - 1).ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Attaches relationship items to each result item. It looks for a Relationships child Item
        /// that is neither excluded nor search_only. When there is none and curLevel &lt; maxLevel
        /// - 1, requests are made up from relshipTypes2SelectArr. Example: levels 1 gives curLevel
        /// -1 and maxLevel 1, so -1 &lt; 0 and the relationship types are fetched automatically.
        /// The default levels 0 fails the test, so no relationships are fetched unless the request
        /// lists them.
        /// </summary>
        private void GetItem_Implementation_ProcessRelationships(XmlNode item, XmlNode resultNode, bool doExpand,
            bool doExpandRelated, int curLevel, int maxLevel, IEnumerable<ConfigPathElement> relshipTypes2SelectArr)
        {
            XmlDocument tmpDom = BaseXml.CreateNewXMLDocument();
            XmlDocument relatedOutDom = BaseXml.CreateNewXMLDocument();
            XmlNode relationshipsNode = item.SelectSingleNode("Relationships/Item[(not(@action) or (@action and @action != 'exclude')) and (not(@search_only) or (@search_only and @search_only != 'yes'))]");
            bool relationshipsNotExist = (curLevel < maxLevel - 1 && relationshipsNode == null);
            var sourceIds = new List<string>();
            var resultItemNodes = new Lazy<XmlNodeList>(() => resultNode.SelectNodes("Item"));
            XmlNode relationshipsRoot;


            // Result ids are collected only when there are relationships to fetch. The Lazy list
            // means the result node is searched only in that case.
            if(relationshipsNotExist || relationshipsNode != null)
            {
                foreach(XmlElement resultItem in resultItemNodes.Value)
                {
                    sourceIds.Add(resultItem.GetAttribute("id"));
                }
            }

            if(relationshipsNotExist && sourceIds.Count > 0)
            {
                relationshipsRoot = tmpDom.CreateElement("Relationships");
                relationshipsNode = relationshipsRoot;
                AddItemsToRelationshipsNode(relationshipsRoot, doExpand, doExpandRelated, maxLevel, relshipTypes2SelectArr);
            }
            else
            {
                // When there is no synthetic Relationships root, the request's own Relationships
                // element is used, and its child requests are changed in place. That is safe
                // because the criteria item is a private copy made in GetItem_Implementation.
                relationshipsRoot = item.SelectSingleNode("Relationships");
            }
            //
            if(relationshipsNode != null && sourceIds.Count > 0)
            {
                // Each relationship request is limited to the current page of parent ids.
                // source_id holds the comma-joined ids and gets condition "in" when there is more
                // than one.
                foreach(XmlElement relationshipNode in relationshipsRoot.SelectNodes("Item[not(@action) or (@action and @action != 'exclude')]"))
                {
                    relatedOutDom.LoadXml("<Empty />");
                    XmlElement sourceIdNode = relationshipNode.AppendNewNode("source_id");
                    sourceIdNode.InnerText = string.Join(",", sourceIds);
                    if(sourceIds.Count > 1)
                    {
                        sourceIdNode.SetAttribute("condition", "in");
                    }
                    var selectAttr = relationshipNode.GetAttribute("select");
                    // An explicit select other than "*" gets source_id added, so that the results
                    // can be grouped by parent below.
                    if(!string.IsNullOrEmpty(selectAttr) && !string.Equals(selectAttr, "*", StringComparison.OrdinalIgnoreCase))
                    {
                        relationshipNode.SetAttribute("select", selectAttr + ",source_id");
                    }

                    // Loads a copy of the relationship request into tmpDom, which the recursive
                    // GetItem then reads.
                    BaseXml.CopyXmlDocument(tmpDom, relationshipNode);

                    this.GetItem(tmpDom, relatedOutDom);
                    // A fault with a non-zero code stops the whole get by throwing an exception.
                    // Other outcomes go on to grouping, and an empty result simply attaches
                    // nothing.
                    if(Soap.HasNonZeroFault(relatedOutDom))
                    {
                        throw new InnovatorServerException(relatedOutDom);
                    }

                    var relatedOutResultItems = relatedOutDom.SelectNodes(Soap.ResultItemXPath);
                    var relationshipItemSets = new Dictionary<string, List<int>>(relatedOutResultItems.Count);

                    List<int> relTypesIndexes;
                    // Groups result positions by source_id so that each parent receives only its
                    // own relationships, in the order they were returned.
                    for(int i = 0; i < relatedOutResultItems.Count; i++)
                    {
                        var id = BaseXml.GetNodeElement(relatedOutResultItems[i], "source_id");

                        if(!relationshipItemSets.TryGetValue(id, out relTypesIndexes))
                        {
                            relTypesIndexes = new List<int>(10);
                            relationshipItemSets[id] = relTypesIndexes;
                        }

                        relTypesIndexes.Add(i);
                    }

        			foreach(XmlElement resultItem in resultItemNodes.Value)
        			{
                        string resultItemId = resultItem.GetAttribute("id");
                        if (relationshipItemSets.TryGetValue(resultItemId, out relTypesIndexes))
                        {
                            // Created only for parents that have at least one matching
                            // relationship, and an existing Relationships element is reused.
                            relationshipsNode = BaseXml.AppendNewElementIfNotExist(resultItem, "Relationships");
                            for (int i = 0; i < relTypesIndexes.Count; i++)
                            {
                                var rawItem = relatedOutResultItems[relTypesIndexes[i]];
                                relationshipsNode.AppendChild(relationshipsNode.OwnerDocument.ImportNode(rawItem, true));
                            }
                        }
        			}
                }
            }
        }

        /// <summary>
        /// Tells MakeBordersImplementation whether any selected column is a translation, then
        /// streams every row through InnovatorDataSetReader into the result node with an XmlWriter.
        /// The expand and empty-select modes are passed to the reader as option flags.
        /// </summary>
        private XmlElement GetItem_Implementation_CreateXmlDom(ItemTypeInfo itemType, IInnovatorDataSet rs, List<SelectedColumnInfo> allColumnsInfo, bool doExpand, bool selectIsEmpty, XmlDocument outDom)
        {
            bool isTranslation = false;
            foreach(var column in allColumnsInfo)
            {
                if(column.Prop.IsTranslation)
                {
                    isTranslation = true;
                    break;
                }
            }

            var resultNode = outDom.MakeBordersImplementation(isTranslation);

            DataSetReaderOptions options = DataSetReaderOptions.None;
            if(doExpand)
                options |= DataSetReaderOptions.DoExpand;
            if(selectIsEmpty)
                options |= DataSetReaderOptions.SelectIsEmpty;

            var reader = new InnovatorDataSetReader(
                _cacheItemType, _cacheLifecycle, _cacheList, _cacheProperties, _cacheSequence,
                _errorLookup, this, _guid,
                itemType, allColumnsInfo, options,
                _sessionI18NProvider);

            using(var writer = resultNode.CreateNavigator().AppendChild())
            {
                while(!rs.Eof)
                {
                    var item = reader.ReadRow((InnovatorDataSet)rs);
                    // Rows of a type used in polymorphic sets, except ItemType and List, get an
                    // itemtype property holding the queried type's id. The property is defined
                    // first when the row does not already have it.
                    if(itemType.IsUsedInPolymorphic &&
                        !string.Equals(itemType.Name, "ItemType", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(itemType.Name, "List", StringComparison.OrdinalIgnoreCase))
                    {
                        if(item.PropertyNames.All(x => x != "itemtype"))
                        {
                            var itemTypeNameProperty = new PropertyDefinition<string>("itemtype", false);
                            item.DefineProperty(itemTypeNameProperty);
                        }

                        item.Property("itemtype").SetValue(itemType.Id);
                    }

                    ObjectModel.Serialization.Serialization.WriteToXmlWriter(writer, item);
                    rs.MoveNext();
                }
            }

            return resultNode;
        }

        /// <summary>
        /// Goes through the type's own properties and its allowed x-properties together. With a
        /// select list, a property is included when its name matches an entry. A translation column
        /// is also included when the entry names its multilingual property and its language is
        /// requested; the entry's subselect, x-property flags and functions go with the column.
        /// Without a select list, the default rules apply and extended properties are dropped.
        /// Translation columns are dropped unless their language is requested, and plain ml_string
        /// columns are dropped once any language is requested. The id column is always included.
        /// </summary>
        public List<SelectedColumnInfo> GetColumnsToSelect(ItemTypeInfo itemType, IList<SubSelect> props2Select, ICollection<string> languages2Select, bool excludeStdProps)
        {
            var allColumnsInfo = new List<SelectedColumnInfo>();

            var props = itemType.GetProperties(_cacheProperties);
            var xProperties = _xProperties.GetAllowedXProperties(itemType.Id, true);
            foreach(PropertyInfo propInfo in Enumerable.Concat(props, xProperties))
            {
                var realPropInfo = propInfo.GetRealPropertyInfo(_cacheProperties);
                string config_path = string.Empty;
                XPropertySelectFlags xPropertySelectFlags = XPropertySelectFlags.Value;
                SelectFunctions functions = SelectFunctions.IsNotNull;

                bool doInclude;
                if(props2Select.Count > 0)
                {
                    doInclude = false;
                    for(int j = 0; j < props2Select.Count; j++)
                    {
                        SubSelect subSel4Prop = props2Select[j];
                        if(string.Equals(subSel4Prop.Name, propInfo.Name, StringComparison.Ordinal) ||
                            realPropInfo.IsTranslation && string.Equals(subSel4Prop.Name, propInfo.MlPropName, StringComparison.Ordinal)
                                && languages2Select.Contains(realPropInfo.LangId))
                        {
                            // If there is no languages enumerated in the select, add getItem should return 
                            // only database column (translations aren't included)
                            // otherwise (if there are languages value) return translation including English
                            if(languages2Select.Count != 0 || !realPropInfo.IsTranslation
                                || !string.Equals(propInfo.Name, realPropInfo.MlPropName, StringComparison.Ordinal))
                            {
                                doInclude = true;
                                config_path = subSel4Prop.Subselect;
                                xPropertySelectFlags = subSel4Prop.XPropertySelectFlags;
                                functions = subSel4Prop.Functions;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Default inclusion depends on the resolved property and on whether standard
                    // properties are excluded.
                    doInclude = realPropInfo.DoIncludePropToSelectList(excludeStdProps, _cacheProperties);

                    if(realPropInfo.IsExtended)
                    {
                        doInclude = false;
                    }
                    if(realPropInfo.IsTranslation && !languages2Select.Contains(realPropInfo.LangId))
                    {
                        doInclude = false;
                    }
                    if(languages2Select.Count > 0 && realPropInfo.DataType == InnovatorDataType.ml_string_)
                    {
                        doInclude = false;
                    }
                }

                // SQL Server cannot get ID without createtable for the table valued function
                if(string.Equals(realPropInfo.Name, "id", StringComparison.Ordinal))
                {
                    doInclude = true;
                }
                // A column is added only when the resolved property's data type is not item_. The
                // column keeps propInfo, not the resolved property.
                if(realPropInfo.DataType != InnovatorDataType.item_)
                {
                    if(doInclude)
                    {
                        var newCollumn = new SelectedColumnInfo(propInfo, SelectedColumnInfo.Flags.Value);
                        newCollumn.SubSelectList = config_path;
                        newCollumn.XPropertySelectFlags = xPropertySelectFlags;
                        newCollumn.Functions = functions;
                        allColumnsInfo.Add(newCollumn);
                    }
                }
            }
            // Hidden source columns for foreign properties are added last, after every requested
            // column.
            EnforceSelectOfSourcePropertyForEachForeignProperty(allColumnsInfo);
            return allColumnsInfo;
        }

        /// <summary>
        /// An empty or missing attribute gives defaultValue, and a number too large for Int32 is
        /// capped at int.MaxValue. Example: "99999999999" gives 2147483647. Exceptions other than
        /// OverflowException from the conversion are not caught here.
        /// </summary>
        private static int GetPagingAttribute(XmlElement item, string attributeName, int defaultValue)
        {
            string levelsAttribute = item.GetAttribute(attributeName);

            int result = defaultValue;
            if(!string.IsNullOrEmpty(levelsAttribute))
            {
                try
                {
                    result = Conversions.ToInteger(levelsAttribute);
                }
                catch(OverflowException)
                {
                    result = int.MaxValue;
                }
            }
            return result;
        }

        /// <summary>
        /// A select of "*" is treated as empty. Without config_path, every relationship type the
        /// cache lists for this item type becomes an element with empty subselects. Otherwise the
        /// elements are parsed from config_path and the select.
        /// </summary>
        private IEnumerable<ConfigPathElement> GetRelshipPropsToSelect(string itemTypeId, string selectAttributeValue, string configPathAttributeValue)
        {
            if(string.Equals(selectAttributeValue, "*", StringComparison.Ordinal))
            {
                selectAttributeValue = string.Empty;
            }

            var relshipTypes2SelectArr = new List<ConfigPathElement>();
            if(string.IsNullOrEmpty(configPathAttributeValue))
            {
                var allowedTypesList = _cacheRelationshipType.GetRelTypesList(itemTypeId, false);
                for(int i = 0; i < allowedTypesList.Count; i++)
                {
                    var relType = allowedTypesList[i];
                    var itemTypeOfRelship = _cacheItemType.GetItemType(CriteriaType.Id, relType.RelationshipId);
                    relshipTypes2SelectArr.Add(new ConfigPathElement(itemTypeOfRelship.Name, string.Empty, string.Empty, string.Empty));
                }
            }
            else
            {
                ConfigPathRoutines.GetRelshipsFromConfigPath(configPathAttributeValue, selectAttributeValue, _cacheItemType, _cacheRelationshipType, relshipTypes2SelectArr, itemTypeId);
            }
            return relshipTypes2SelectArr;
        }

        /// <summary>
        /// Returns language ids, not codes, in the cache's order. "*" selects every language, and
        /// otherwise each cached code is compared exactly with each comma-separated entry, with no
        /// trimming. Example: "en,de" against cached en, fr and de gives the ids of en and de,
        /// while "en, de" matches only en.
        /// </summary>
        private List<string> GetLanguagesToSelect(string languageAttributeValue)
        {
            var languages2Select = new List<string>();
            if(!string.IsNullOrEmpty(languageAttributeValue))
            {
                bool isAllLanguages = string.Equals(languageAttributeValue, "*", StringComparison.Ordinal);
                var arrOfLngs = languageAttributeValue.Split(',');
                foreach(var langCertiticate in _cacheI18NHelper.GetLanguagesList())
                {
                    bool addThisLang = isAllLanguages;

                    if(!addThisLang)
                    {
                        for(int j = 0; j < arrOfLngs.Length; j++)
                        {
                            if(Operators.CompareString(langCertiticate.Code, arrOfLngs[j], false) == 0)
                            {
                                addThisLang = true;
                                break;
                            }
                        }
                    }

                    if(addThisLang)
                    {
                        languages2Select.Add(langCertiticate.Id);
                    }
                }
            }

            return languages2Select;
        }

        /// <summary>
        /// Replaces the id in each item-typed reference column with the full referenced item. A
        /// column is expanded when expand is on, when it has a subselect, or when the request holds
        /// a nested Item with action get for it. related_id also expands whenever related_expand
        /// allows it, and nothing expands once curLevel is past maxLevel.
        /// </summary>
        private void GetItem_Implementation_GetRelateItemIfRequired(
            XmlNode resultNode,
            XmlNode item,
            IEnumerable<SelectedColumnInfo> allColumnsInfo,
            bool doExpand,
            bool doExpandRelated,
            int curLevel,
            int maxLevel)
        {
            foreach(var colInfo in allColumnsInfo)
            {
                if(!colInfo.IsNotForReturn && colInfo.Flag == SelectedColumnInfo.Flags.Value &&
                    colInfo.Prop.DataType == InnovatorDataType.item_ &&
                    !string.IsNullOrEmpty(colInfo.Prop.DataSource))
                {
                    bool expandProperty = doExpand || !string.IsNullOrEmpty(colInfo.SubSelectList) || item.SelectSingleNode(colInfo.Prop.Name + "/Item[@action = 'get']") != null;
                    var prop = colInfo.Prop;
                    if((string.Equals(prop.Name, "related_id", StringComparison.Ordinal) || expandProperty) && doExpandRelated && curLevel <= maxLevel)
                    {
                        var relatedIds = new HashSet<string>();
                        foreach(XmlElement resultItem in resultNode.SelectNodes("Item"))
                        {
                            string curRelatedId = XmlItem.GetPropertyValue(prop, resultItem, _sessionI18NProvider.GetSessionI18nContext());

                            // The set removes repeated ids so each referenced item is fetched
                            // once. When expand is on, an item that points to itself is skipped.
                            if(!string.IsNullOrEmpty(curRelatedId) && !relatedIds.Contains(curRelatedId) &&
                                !(doExpand && string.Equals(resultItem.GetAttribute("id"), curRelatedId, StringComparison.Ordinal)))
                            {
                                relatedIds.Add(curRelatedId);
                            }
                        }

                        if(relatedIds.Count == 0)
                        {
                            continue;
                        }

                        var resultDom = BaseXml.CreateNewXMLDocument("<Empty />");

                        // A nested Item from the criteria is cloned so its select and criteria
                        // carry over without changing the criteria. Without one, a bare Item is
                        // created in resultDom.
                        XmlElement relatedItemNode = (XmlElement)item.SelectSingleNode(prop.Name + "/Item");
                        if(relatedItemNode == null)
                        {
                            relatedItemNode = resultDom.CreateElement("Item");
                        }
                        else
                        {
                            relatedItemNode = (XmlElement)relatedItemNode.CloneNode(true);
                        }

                        var sourceItemType = prop.GetDataSourceItemType(_cacheItemType,_cacheProperties);
                        relatedItemNode.SetAttribute("type", sourceItemType.Name);
                        var idNode = relatedItemNode.AppendNewNode("id");
                        // All distinct ids go into a single request as a comma-joined id child,
                        // with condition "in" when there is more than one.
                        idNode.InnerText = string.Join(",", relatedIds);

                        if(relatedIds.Count > 1)
                        {
                            idNode.SetAttribute("condition", "in");
                        }

                        // An explicit select on the nested Item takes priority over the column's
                        // subselect.
                        if(string.IsNullOrEmpty(relatedItemNode.GetAttribute("select")) &&
                            !string.IsNullOrEmpty(colInfo.SubSelectList))
                        {
                            relatedItemNode.SetAttribute("select", colInfo.SubSelectList);
                        }

                        var doJustOnceRun = true;
                        var sumResult = resultDom.CreateElement("Item");

                        // For a polymorphic data source, the concrete type of each id decides the
                        // request type. If the ids span more than one type, one request per type
                        // is run. If they share a single type, that type replaces the polymorphic
                        // one and the single request below runs.
                        if(sourceItemType.ImplementationType == ImplementationType.Polymorphic)
                        {
                            var itemTypeForEachId = GetItemTypeIdsForPolymorphic(sourceItemType, relatedIds);
                            if(itemTypeForEachId.Count > 1)
                            {
                                foreach(string itemTypeID in itemTypeForEachId.Keys)
                                {
                                    var curIdList = itemTypeForEachId[itemTypeID];
                                    if(curIdList.Count == 0)
                                        continue;

                                    var curIdsItemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeID);
                                    relatedItemNode.SetAttribute("type", curIdsItemType.Name);
                                    idNode.InnerText = string.Join(",", curIdList);
                                    // The condition is set on every pass because idNode is reused
                                    // for each type and still holds the previous pass's setting.
                                    if(curIdList.Count > 1)
                                        idNode.SetAttribute("condition", "in");
                                    else
                                        idNode.SetAttribute("condition", "eq");

                                    CallGetItemAndDoNotIgnorePermissions(ref relatedItemNode, false, curLevel, maxLevel, ref resultDom);
                                    doJustOnceRun = false;

                                    foreach(XmlNode result in resultDom.SelectNodes(Soap.ResultItemXPath))
                                    {
                                        // Appending moves each result node out of resultDom into
                                        // sumResult, which collects the items of every type.
                                        sumResult.AppendChild(result);
                                    }
                                }
                            }
                            else
                            {
                                var curIdsItemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeForEachId.Keys.FirstOrDefault());
                                relatedItemNode.SetAttribute("type", curIdsItemType.Name);
                            }
                        }

                        if(doJustOnceRun)  // run just once if single item type or no polymorphic
                        {
                            CallGetItemAndDoNotIgnorePermissions(ref relatedItemNode, false, curLevel, maxLevel, ref resultDom);
                        }

                        // A fault with a non-zero code from the referenced-item fetch is thrown
                        // and ends the whole get.
                        if(Soap.HasNonZeroFault(resultDom))
                        {
                            throw new InnovatorServerException(resultDom);
                        }

                        var relatedOutResultItems = doJustOnceRun ? resultDom.SelectNodes(Soap.ResultItemXPath) : sumResult.SelectNodes("/Item");

                        if(relatedOutResultItems.Count > 0)
                        {
                            //row order is changed after getting related items (different ids list) SQLServer
                            //order results by order in relatedIds, need for correct checking of permissions;                           
                            Dictionary<string, int> orderDictionary = new Dictionary<string, int>(relatedOutResultItems.Count);
                            for (int i = 0; i < relatedOutResultItems.Count; i++)
                            {
                                orderDictionary[((XmlElement)relatedOutResultItems[i]).GetAttribute("id")] = i;
                            }

                            // Each reference node whose id was returned has its text cleared and
                            // receives an imported copy of the item. Ids with no returned item
                            // keep their plain text.
                            XmlNodeList relatedNodes = resultNode.SelectNodes($"Item/{prop.Name}");
                            for (int i = 0; i < relatedNodes.Count; i++)
                            {
                                XmlNode relatedNode = relatedNodes[i];

                                string relatedId = relatedNode.InnerText;

                                if(string.IsNullOrEmpty(relatedId))
                                    continue;

                                int relatedNodeOrder;
                                if (orderDictionary.TryGetValue(relatedId, out relatedNodeOrder))
                                {
                                    relatedNode.InnerText = string.Empty;
                                    relatedNode.AppendChild(relatedNode.OwnerDocument.ImportNode(relatedOutResultItems.Item(relatedNodeOrder), true));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a polymorphic type when one id is known, either from the id argument or from a
        /// non-empty id child with no condition or condition "eq". The concrete type is read from
        /// the table, the request is retyped and run again through GetItem, so curLevel starts
        /// again at -1. The result item gets an itemtype child copied from its typeId attribute.
        /// Returns true when the request has been handled, including when the id does not exist.
        /// Returns false when the type is not polymorphic or no single id is given, and the caller
        /// then queries the polymorphic type itself.
        /// </summary>
        private bool GetPolymorphicItems(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            string id,
            int curLevel,
            XmlDocument responseDom)
        {
            if(itemType.ImplementationType != ImplementationType.Polymorphic)
            {
                return false;
            }

            var item = inDom.GetNotNullRequestItem(_errorLookup);
            string itemId = id;
            if(string.IsNullOrEmpty(itemId))
            {
                XmlNode node = item.SelectSingleNode("id[string(.)!='' and (not(@condition) or @condition='eq')]");
                if(node != null)
                {
                    itemId = node.InnerText;
                }
            }

            if(!string.IsNullOrEmpty(itemId))
            {
                var typeSql =
                    "SELECT itemtype FROM " + _db.InnDatabase.GetTableName(itemType) + " WHERE id = @id";

                var cmdParams = new InnovatorDBCommandParameterCollection();
                cmdParams.Add("@id", InnovatorDataType.item_, itemId);

                var rs2 = _db.InnDatabase.ExecuteSelectCommand(typeSql, cmdParams);
                // An unknown id gives the no-items fault only at the top level (curLevel -1).
                // Nested levels just get an empty response.
                if(rs2.Eof)
                {
                    if(curLevel == -1)
                    {
                        this.SetNoItemsFoundFaultCode(responseDom, itemType.Name, item);
                    }
                    return true;
                }

                var targetItemType = _cacheItemType.GetItemType(CriteriaType.Id, rs2.GetValue<string>("itemtype"));
                item.SetAttribute("type", targetItemType.Name);

                this.GetItem(inDom, responseDom);

                if(!Soap.HasAnyFault(responseDom))
                {
                    XmlElement resultItem = (XmlElement)responseDom.SelectSingleNode(Soap.ResultItemXPath);
                    if(resultItem != null)
                    {
                        resultItem.AppendChild(responseDom.CreateElement("itemtype")).InnerText = resultItem.GetAttribute("typeId");
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Empties outDom and returns when curLevel has reached maxLevel. The criteria element is
        /// copied into a private document so later steps can change it without touching the
        /// caller's XML. The polymorphic path uses a second copy.
        /// </summary>
        public void GetItem_Implementation(XmlElement criteriaItem, bool maxGeneration, int curLevel, int maxLevel, bool forceIgnorePermissions, XmlDocument outDom)
        {
            if(curLevel >= maxLevel)
            {
                outDom.RemoveAll();
                return;
            }

            var criteriaItemDoc = BaseXml.CreateNewXMLDocument();
            criteriaItem = (XmlElement)criteriaItemDoc.AppendChild(criteriaItemDoc.ImportNode(criteriaItem, true));

            var resultDom = BaseXml.CreateNewXMLDocument();

            var itemType = _cacheItemType.GetItemType(criteriaItem);
            resultDom.AppendChild(resultDom.ImportNode(criteriaItemDoc.GetNotNullRequestItem(_errorLookup), true));
            var item = resultDom.GetNotNullRequestItem(_errorLookup);


            var cmdParams = new InnovatorDBCommandParameterCollection();
            var itemId = item.GetAttribute("id");

            if(GetPolymorphicItems(itemType, resultDom, itemId, curLevel, outDom))
                return;

            // The event args carry GetItem_DefaultImplementation as a delegate, so an onGet action
            // can run the built-in query itself. When the processor reports the action as handled,
            // the default query is not run.
            var itemEventArgs = new OnGetEventArgs(criteriaItem, criteriaItemDoc, itemType, maxGeneration, forceIgnorePermissions, cmdParams, curLevel, maxLevel, GetItem_DefaultImplementation);
            var factory = _eventsFactoryProvider.GetFactory(itemType);
            var onGetAction = factory.CreateOnGetAction(itemType, criteriaItemDoc, outDom, EventSpecificData.ServerEvents, itemEventArgs);
            
            if(_actionProcessor.Process(onGetAction))
            {
                return;
            }
            else
            {
                GetItem_DefaultImplementation(criteriaItem, criteriaItemDoc, outDom, itemType, maxGeneration, forceIgnorePermissions, cmdParams, curLevel, maxLevel);
            }

            return;
        }

        /// <summary>
        /// The main query pipeline. It fires onBeforeGet and resolves the columns, permissions,
        /// criteria and paging. It then runs the select, or the count alone for countOnly, and
        /// builds the result XML with referenced and relationship items. Finally it works out
        /// paging messages, fires onAfterGet and styles list values. A no-items fault is set when
        /// nothing is returned.
        /// </summary>
        private void GetItem_DefaultImplementation(XmlElement item, XmlDocument inDom, XmlDocument outDom, ItemTypeInfo itemType, bool maxGeneration, bool forceIgnorePermissions, InnovatorDBCommandParameterCollection pars, int curLevel, int maxLevel)
        {
            IInnovatorDataSet rs = null;
            // serverEvents="0" turns off both onBeforeGet and onAfterGet. related_expand is on
            // unless it is exactly "0", ignoring case.
            bool doFireServerEvents = !string.Equals(item.GetAttribute("serverEvents"), "0", StringComparison.Ordinal);
            bool doExpand = string.Equals(item.GetAttribute("expand"), "1", StringComparison.OrdinalIgnoreCase);
            bool doExpandRelated = !string.Equals(item.GetAttribute("related_expand"), "0", StringComparison.OrdinalIgnoreCase);
            var doExcludeStdProps = string.Equals(item.GetAttribute("stdProps"), "0", StringComparison.OrdinalIgnoreCase);

            var dataForOnBeforeServerEventCall = new Dictionary<XmlDocument, object>();
            dataForOnBeforeServerEventCall.Add(inDom, null);
            // The handlers receive inDom, whose root is item. serverEvents, expand, related_expand
            // and stdProps were read before the handlers ran. Everything read below, such as
            // select, config_path, language and paging, reflects any changes the handlers make.
            _serverEvents.Execute(itemType, "onBeforeGet", EventSpecificData.None, dataForOnBeforeServerEventCall, doFireServerEvents);

            maxGeneration = DoGetMaxGeneration(item, maxGeneration);
            // -1 means there is no maxRecords limit.
            int maxRecord = GetPagingAttribute(item, "maxRecords", -1);

            string selectAttributeValue = item.GetAttribute("select");
            string configPathAttributeValue = item.GetAttribute("config_path");
            bool selectIsEmpty = string.IsNullOrEmpty(ConfigPathRoutines.GetRootSelectValueFromConfigPath(selectAttributeValue, configPathAttributeValue));

            var props2Select = ConfigPathRoutines.GetPropsToSelect(itemType, selectAttributeValue, configPathAttributeValue, doExcludeStdProps, _xProperties, _cacheProperties);
            var relshipTypes2SelectArr = GetRelshipPropsToSelect(itemType.Id, selectAttributeValue, configPathAttributeValue);
            var languages2Select = GetLanguagesToSelect(item.GetAttribute("language"));

            var allColumnsInfo = GetColumnsToSelect(itemType, props2Select, languages2Select, doExcludeStdProps);
            bool doIgnorePermissions = DoIgnorePermissionsOnGet(forceIgnorePermissions, itemType, _permissions);
            var tableStatementProvider = GetTableStatementProvider(doIgnorePermissions);
            var queryDataInfo = GetQueryDataInfo(itemType, item, maxGeneration, doIgnorePermissions, allColumnsInfo, tableStatementProvider);
            // Must run after GetQueryDataInfo, because it writes Fetch, Offset and MaxRecord on
            // the finished QueryDataInfo.
            this.PopulateFetchOffsetConfiguration(queryDataInfo, item);

            bool isItemsOnly = string.Equals(item.GetAttribute("returnMode"), "itemsOnly", StringComparison.OrdinalIgnoreCase);
            bool isCountOnly = string.Equals(item.GetAttribute("returnMode"), "countOnly", StringComparison.OrdinalIgnoreCase);
            // countOnly never runs the main select, so rs stays null and the row count comes only
            // from the count queries below.
            if(!isCountOnly)
            {
                OnQueryBuilt(itemType, queryDataInfo, tableStatementProvider, doIgnorePermissions, item);
                if (!XPropertyBatching.RequiresBatching(allColumnsInfo))
                {
                    BuildSql(queryDataInfo);

                    rs = _db.InnDatabase.ExecuteSelectCommand(queryDataInfo);
                }
                else
                {
                    // Standard columns are read in one query. Each x-property batch is then read
                    // in its own query, limited to the ids the standard query returned.
                    var batchedQueryPlan = XPropertyBatching.SplitIntoBatches(allColumnsInfo);
                    // Validate standard property count stays within the column limit
                    const int maxStandardProperties = 4000;
                    if (batchedQueryPlan.StandardProperties.Count > maxStandardProperties)
                    {
                        throw new InvalidOperationException(
                            $"Standard properties exceed {maxStandardProperties} column limit");
                    }

                    var queryDataInfoStandard = GetQueryDataInfo(itemType, item, maxGeneration, doIgnorePermissions, batchedQueryPlan.StandardProperties, tableStatementProvider);
                    BuildSql(queryDataInfoStandard);
                    rs = _db.InnDatabase.ExecuteSelectCommand(queryDataInfoStandard);

                    var ids = XPropertyBatching.ExtractItemIds(rs);
                    // The id column from the standard set is added to every batch so that
                    // MergeResults can match batch rows to standard rows.
                    var idColumn = batchedQueryPlan.StandardProperties.FirstOrDefault(x => x.Prop.Name == "id");
                    var rsXValues = new List<IInnovatorDataSet>();
                    foreach (var columnsWithId in batchedQueryPlan.XPropertyBatches)
                    {
                        columnsWithId.Add(idColumn);
                        // Each batch query drops the request criteria and permission filter and
                        // keeps only an IN list of the returned ids, so the standard query alone
                        // decides which rows appear.
                        var queryDataInfoX = GetQueryDataInfo(itemType, item, maxGeneration, true, columnsWithId, tableStatementProvider);

                        queryDataInfoX.WhereConditions.Clear();
                        queryDataInfoX.WhereConditions.Add(queryDataInfoX.TableSourceAlias + ".[ID] IN ('" + string.Join("','", ids) + "')");

                        BuildSql(queryDataInfoX);
                        var rsXBatch = _db.InnDatabase.ExecuteSelectCommand(queryDataInfoX);
                        rsXValues.Add(rsXBatch);
                    }
                    XPropertyBatching.MergeResults(rs, rsXValues);
                }
            }

            // Zero for countOnly, and otherwise the number of rows fetched, which may be only one
            // page.
            int qtyOfRecords = rs?.RowsNumber ?? 0;
            int page = GetPagingAttribute(item, "page", 0);
            int pageSize = GetPagingAttribute(item, "pagesize", 0);

            bool pagingEnabled = pageSize > 0 && page > 0;
            // Comes from the values PopulateFetchOffsetConfiguration stored. Page and pagesize set
            // them too, so this is true whenever paging is on.
            bool fetchOffsetEnabled = queryDataInfo.Fetch > -1 || queryDataInfo.Offset > -1;

            var getItemCount = new GetItemCount(_db.InnDatabase, queryDataInfo, tableStatementProvider);

            // A separate total count is needed when the fetched rows may not be the full total.
            // That happens with fetch or offset when maxRecords is absent or not yet reached, or
            // without them when exactly maxRecords rows came back. countOnly always needs it.
            // Example: page 2 with pagesize 10 fetches at most 10 rows, so the total is counted.
            // The operators group as (not itemsOnly and paging and (...)) or countOnly.
            if(!isItemsOnly && pagingEnabled && ((fetchOffsetEnabled && (maxRecord == -1 || maxRecord > qtyOfRecords)) || (!fetchOffsetEnabled && qtyOfRecords == maxRecord)) || isCountOnly)
            {
                qtyOfRecords = getItemCount.GetTotalItemCount(maxRecord);
            }

            int itemPermWarnCount = -1;
            // The count of items the user cannot see is the count that includes them, minus the
            // visible total.
            if ((!isItemsOnly && page > 0) || isCountOnly)
            {
                itemPermWarnCount = getItemCount.GetItemWithPermWarnCount(maxRecord);
                itemPermWarnCount = itemPermWarnCount - qtyOfRecords;
            }

            if(!isCountOnly)
                OnQueryExecuted(itemType, rs, item);

            // At the top level an empty result is a no-items fault, which also carries the
            // no-access count when one was computed. Nested levels go on and produce an empty
            // result node.
            if(rs != null && rs.Eof && curLevel == -1)
            {
                this.SetNoItemsFoundFaultCode(outDom, itemType.Name, item);
                if(itemPermWarnCount > -1)
                {
                    outDom.SetMessage("items_with_no_access_count", itemPermWarnCount.ToString(CultureInfo.InvariantCulture));
                }

                return;
            }

            XmlElement resultNode;
            if(isCountOnly)
            {
                resultNode = outDom.MakeBordersImplementation();
            }
            else
            {
                // Rows are written first, then referenced items are expanded, then relationships
                // are attached. The last two both read the Item elements written first.
                resultNode = this.GetItem_Implementation_CreateXmlDom(itemType, rs, allColumnsInfo, doExpand, selectIsEmpty, outDom);
                this.GetItem_Implementation_GetRelateItemIfRequired(resultNode, item, allColumnsInfo, doExpand, doExpandRelated, curLevel, maxLevel);
                this.GetItem_Implementation_ProcessRelationships(item, resultNode, doExpand, doExpandRelated, curLevel, maxLevel, relshipTypes2SelectArr);
            }

            // Paging calculations
            if(curLevel == -1 && resultNode != null && (pagingEnabled || isCountOnly))
            {
                int pageMax = 1;
                if(!isItemsOnly && page > 0 || isCountOnly)
                {
                    if(maxRecord != -1)
                    {
                        // The total is capped at maxRecords. When that cap is reached, the
                        // no-access count is set to 0.
                        if(qtyOfRecords > maxRecord)
                            qtyOfRecords = maxRecord;
                        if(qtyOfRecords >= maxRecord)
                            itemPermWarnCount = 0;
                    }

                    // The page size comes from Fetch, or otherwise the whole total is one page.
                    // Example: a total of 25 with Fetch 10 gives 25 / 10 = 2 with 5 left over, so
                    // pagemax is 3. A total of 0 leaves pagemax at 1.
                    pageSize = queryDataInfo.Fetch > -1 ? queryDataInfo.Fetch : qtyOfRecords;
                    if(pageSize != 0)
                    {
                        pageMax = qtyOfRecords / pageSize;
                        if(qtyOfRecords % pageSize > 0)
                            pageMax += 1;
                    }

                    outDom.SetMessage("pagemax", pageMax.ToString(CultureInfo.InvariantCulture));
                    outDom.SetMessage("itemmax", qtyOfRecords.ToString(CultureInfo.InvariantCulture));
                }

                if(!isCountOnly)
                {
                    // Outside itemsOnly, a page past the last page is set back to pagemax, and
                    // every mode raises a page below 1 to 1.
                    if(!isItemsOnly && page > pageMax)
                    {
                        page = pageMax;
                    }

                    if(page < 1)
                    {
                        page = 1;
                    }

                    string page2out = page.ToString(CultureInfo.InvariantCulture);
                    string pageMax2out = pageMax.ToString(CultureInfo.InvariantCulture);
                    string qtyOfRecords2Out = qtyOfRecords.ToString(CultureInfo.InvariantCulture);

                    // Every result item carries its page number. pagemax and itemmax are added
                    // only outside itemsOnly.
                    foreach(XmlElement itemElem in resultNode.SelectNodes("./Item"))
                    {
                        itemElem.SetAttribute("page", page2out);
                        if(!isItemsOnly)
                        {
                            itemElem.SetAttribute("pagemax", pageMax2out);
                            itemElem.SetAttribute("itemmax", qtyOfRecords2Out);
                        }
                    }
                }
            }

            if(itemPermWarnCount > -1)
            {
                outDom.SetMessage("items_with_no_access_count", itemPermWarnCount.ToString(CultureInfo.InvariantCulture));
            }

            dataForOnBeforeServerEventCall = new Dictionary<XmlDocument, object>();
            dataForOnBeforeServerEventCall.Add(outDom, null);
            // onAfterGet receives outDom and may change the result before the steps below.
            _serverEvents.Execute(itemType, "onAfterGet", EventSpecificData.None, dataForOnBeforeServerEventCall, doFireServerEvents);

            //move item node from document root to Result/Item
            XmlElement r = (XmlElement)outDom.SelectSingleNode("/Item");
            if(r != null)
            {
                // An Item that a handler leaves at the document root is moved under the result
                // envelope built by MakeBordersImplementation.
                resultNode = outDom.MakeBordersImplementation();
                resultNode.AppendChild(r);
            }

            // A response with no fault and no result item gets the no-items fault, at any level.
            // countOnly responses are exempt.
            if(!Soap.HasAnyFault(outDom) && outDom.SelectSingleNode(Soap.ResultItemXPath) == null && !isCountOnly)
            {
                this.SetNoItemsFoundFaultCode(outDom, itemType.Name, item);
            }

            // Runs last, so list styling also covers items that onAfterGet changed or added.
            this.GetItem_Implementation_HandlePropertiesOfTypeList(itemType, outDom);
        }
        
        /// <summary>
        /// Stores maxRecords, then the page window. page and pagesize always apply, while raw fetch
        /// and offset apply only when _offsetFetchEnabled is set. With page and pagesize, fetch is
        /// pagesize and offset is (page-1)*pagesize, capped at int.MaxValue on overflow. MaxRecord
        /// is then reduced by the offset. Example: maxRecords 100, page 3 and pagesize 20 give
        /// Fetch 20, Offset 40 and MaxRecord 60. If none of these modes applies, Fetch and Offset
        /// are left as they were.
        /// </summary>
        private void PopulateFetchOffsetConfiguration(QueryDataInfo queryDataInfo, XmlElement item)
        {
            int maxRecord = GetPagingAttribute(item, "maxRecords", -1);
            queryDataInfo.MaxRecord = maxRecord;
            bool isCountOnly = string.Equals(item.GetAttribute("returnMode"), "countOnly", StringComparison.OrdinalIgnoreCase);
            int page = GetPagingAttribute(item, "page", 0);
            int pageSize = GetPagingAttribute(item, "pagesize", 0);
            int fetch = GetPagingAttribute(item, "fetch", -1);
            int offset = GetPagingAttribute(item, "offset", -1);

            bool pagingEnabled = pageSize > 0 && page > 0;
            bool fetchOffsetEnabled = _offsetFetchEnabled && (fetch > -1 || offset > -1);
            if(pagingEnabled || fetchOffsetEnabled || isCountOnly)
            {
                // countOnly also turns pagesize into a fetch window when pagesize is positive,
                // even without a valid page number.
                if(pagingEnabled || isCountOnly && pageSize > 0)
                {
                    fetch = pageSize;
                    try
                    {
                        offset = checked((page - 1) * pageSize);
                    }
                    catch(OverflowException)
                    {
                        offset = int.MaxValue;
                    }
                }
                var recordCountDiff = 0;
                if(maxRecord > -1)
                {
                    recordCountDiff = 0 - offset;
                }
                queryDataInfo.Fetch = fetch;
                queryDataInfo.Offset = offset;
                queryDataInfo.MaxRecord = queryDataInfo.MaxRecord + recordCountDiff;
            }
        }

        #endregion


        /// <summary>
        /// Uses the null-conditional call, so with no subscribers nothing happens.
        /// </summary>
        internal void OnQueryExecuted(ItemTypeInfo itemType, IInnovatorDataSet resultSet, XmlElement inDom)
        {
            QueryExecuted?.Invoke(this, new QueryExecutedEventArgs(itemType, resultSet, inDom));
        }

        private void OnQueryBuilt(ItemTypeInfo itemType, QueryDataInfo queryDataInfo, ITableStatementProvider tableStatementProvider, bool ignorePermissions, XmlElement inDom)
        {
            QueryBuilt?.Invoke(this, new QueryBuiltEventArgs(itemType, queryDataInfo, tableStatementProvider, ignorePermissions, inDom));
        }


        /// <summary>
        /// Permissions are skipped when the caller forces it, or when the type is both dependent
        /// and a relationship that uses its source's access. In every other case the user's root
        /// identity decides.
        /// </summary>
        private static bool DoIgnorePermissionsOnGet(bool forceIgnorePermissions, ItemTypeInfo itemType, IPermissions permissions)
        {
            if(!forceIgnorePermissions)
            {
                if(!itemType.IsDependent || !itemType.IsRelationshipAndUseSrcAccess)
                {
                    return permissions.CurrentSecurityPermissions.UserHasRootIdentity();
                }
            }

            return true;
        }

        #region GetCondition

        /// <summary>
        /// Turns the criteria child nodes into one SQL boolean expression joined by separator and
        /// wrapped in parentheses. It calls itself for AND, OR and NOT groups. Example:
        /// &lt;name&gt;A&lt;/name&gt;&lt;OR&gt;&lt;x&gt;1&lt;/x&gt;&lt;y&gt;2&lt;/y&gt;&lt;/OR&gt;
        /// gives "(name-clause AND (x-clause OR y-clause))". Nodes for unknown properties are
        /// skipped. An empty string means no condition.
        /// </summary>
        internal string GetCondition(XmlElement item, string separator, QueryDataInfo queryDataInfo, bool ignorePermissions, PropertyNodeParser nodeParser, ItemTypeInfo itemType)
        {
            string condition = string.Empty;

            var properties = itemType.GetProperties(_cacheProperties);
            // Normalize multilingual properties
            for(int i = 0; i < properties.Count; i++)
            {
                var propInfo = properties[i];
                // Each multilingual property criterion in the criteria item is moved to the
                // translation column node for the session, so the loop below sees column-level
                // nodes.
                if(propInfo.DataType.Equals(InnovatorDataType.ml_string_))
                {
                    //item is criteria set for query
                    _sessionI18NProvider.GetSessionI18nContext().MoveMLPropNdToRequiredTranslationPropNd(item, propInfo.Name, properties);
                }
            }

            //puts Item child nodes of the item criteria into the 
            //separate relship nodes concatenated with the correspondent relationship_type nodes
            //be default relationship type name equals to relshp itemtype name

            XmlNodeList relationship4RelatedItems = item.SelectNodes("Relationships/Item[@action='get' and (not(@isCriteria) or @isCriteria != '0')]");

            if(relationship4RelatedItems.Count > 0)
            {
                // Cloned before id nodes are appended, so the caller's criteria element is not
                // changed.
                item = (XmlElement)item.CloneNode(true);

                foreach(XmlElement relatedItem in relationship4RelatedItems)
                {
                    RelationshipTypeInfo rti = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Name, relatedItem.GetAttribute("type")); //SPR-752
                    ItemTypeInfo relshipType = _cacheItemType.GetItemType(CriteriaType.Name, rti.Name);

                    // Whether this relationship type's MorphaeSourceIds contain a fixed type id
                    // decides which table-statement provider the subquery uses.
                    bool doIgnorePermissions = !relshipType.MorphaeSourceIds.Contains("930ACA5CE9AC49708F730EEDFE9AB885");

                    QueryDataInfo morphaeQueryData = GetInnerQueryDataInfo(relshipType, relatedItem, queryDataInfo, false, ignorePermissions, new List<SelectedColumnInfo>(), GetTableStatementProvider(doIgnorePermissions));

                    // The relationship's own criteria are built with a parser for the relationship
                    // type.
                    string relshipTypeCondition = GetCondition(relatedItem, " AND ", morphaeQueryData, ignorePermissions, new PropertyNodeParser(_db.InnDatabase, relshipType, _cacheProperties, _i18NHelper, _xProperties.GetAllowedXProperties(relshipType.Id, true)), itemType);
                    if(!string.IsNullOrEmpty(relshipTypeCondition))
                    {
                        XmlElement idNode = BaseXml.AppendNewNode(item, "id");
                        idNode.SetAttribute("condition", "in");

                        // The relationship criteria become an extra id criterion holding a SELECT
                        // source_id subquery with condition "in". The loop below then treats it
                        // like any other id criterion.
                        idNode.InnerText = "SELECT source_id " + morphaeQueryData.FromTables + " WHERE " + relshipTypeCondition;
                    }
                }
            }

            
            XmlNodeList notRelationshipNodeSet = item.SelectNodes(NotRelationshipsXPath);

            foreach(XmlElement itemNode in notRelationshipNodeSet)
            {
                string nameAttrValue = itemNode.LocalName;

                string langCode = itemNode.GetAttribute("xml:lang");
                PropertyInfo altPropInfo = null;
                // Nodes in the I18N namespace name a language column. The code comes from
                // xml:lang, or else from the session language, and the property found for that
                // column replaces the one the parser would give.
                if(string.Equals(itemNode.NamespaceURI, "http://www.aras.com/I18N", StringComparison.Ordinal))
                {
                    langCode = !string.IsNullOrEmpty(langCode) ? langCode : _sessionI18NProvider.GetSessionI18nContext().GetLanguageCode();
                    nameAttrValue = _i18NHelper.GetRealColumnNmByLangCode(nameAttrValue, langCode);
                    altPropInfo = _cacheProperties.GetPropertyInfo(itemType.Id, nameAttrValue, langCode);
                }

                string tmpCondition = null;

                switch(nameAttrValue.ToLowerInvariant())
                {
                    case "and":
                        tmpCondition = GetCondition(itemNode, " AND ", queryDataInfo, ignorePermissions, nodeParser, itemType);
                        break;
                    case "or":
                        tmpCondition = GetCondition(itemNode, " OR ", queryDataInfo, ignorePermissions, nodeParser, itemType);
                        break;
                    case "not":
                        // NotConditionsCount is raised for the length of the recursion, so clause
                        // builders called inside can tell that they are under a NOT. An empty
                        // inner condition adds nothing.
                        queryDataInfo.NotConditionsCount++;
                        tmpCondition = GetCondition(itemNode, " AND ", queryDataInfo, ignorePermissions, nodeParser, itemType);
                        if(tmpCondition.Length > 0)
                        {
                            tmpCondition = "not(" + tmpCondition + ")";
                        }
                        queryDataInfo.NotConditionsCount--;
                        break;
                    default:
                        PropertyReference propertyReference;
                        try
                        {
                            propertyReference = nodeParser.GetPropertyReference(itemNode);
                            if(altPropInfo != null)
                                propertyReference.PropertyInfo = altPropInfo;
                        }
                        catch(ItemNotFoundException)
                        {
                            // A criterion naming a property the parser cannot resolve is skipped
                            // and adds no condition.
                            continue;
                        }

                        string itemValue = string.Empty;
                        string nodeCondition = itemNode.GetAttribute("condition");
                        FilteringAcrossMultiType filteringAcrossMultiType = null;

                        // A criterion without a condition attribute compares with eq.
                        if(string.IsNullOrEmpty(nodeCondition))
                            nodeCondition = "eq";

                        PropertyReference rightPropertyReference = null;
                        try
                        {
                            rightPropertyReference = nodeParser.GetValuePropertyReference(itemNode);
                        }
                        catch(ItemNotFoundException)
                        {
                            continue;
                        }

                        string tmpItemCondition = null;
                        // Only the two-sided parser returns a right-hand property, and then the
                        // clause compares two columns instead of a value.
                        if(rightPropertyReference != null) {
                            var criteriaArgs = new PropertyCriteriaArgs(
                                itemNode, nodeCondition, string.Empty, langCode, ignorePermissions);
                            tmpItemCondition = propertyReference.PropertyInfo.GetSqlQueryBuilderInstance().
                                ConvertCriteriaToSqlClause(_cacheItemType, _cacheProperties, _db.InnDatabase, _whereClauseValidator,
                                                           propertyReference.TableReference, criteriaArgs, queryDataInfo,
                                                           rightPropertyReference.TableReference, rightPropertyReference.PropertyInfo);
                        }

                        // HandlingInnerItemNode may change nodeCondition to eq, in or skip, and
                        // may give filteringAcrossMultiType a value, so the args below pick up
                        // those changes.
                        itemValue = itemNode.NodeType == XmlNodeType.Element
                                        ? HandlingInnerItemNode(queryDataInfo, ignorePermissions, propertyReference, itemNode, itemValue,
                                                                ref filteringAcrossMultiType, ref nodeCondition)
                                        : itemNode.InnerText;

                        var itemNodeCriteriaArgs = new PropertyCriteriaArgs(
                            itemNode, nodeCondition, itemValue, langCode, ignorePermissions, filteringAcrossMultiType);

                        if(tmpItemCondition == null)
                        {
                            tmpItemCondition = propertyReference.PropertyInfo.GetSqlQueryBuilderInstance().ConvertCriteriaToSqlClause(
                            _cacheItemType, _cacheProperties, _db.InnDatabase, _whereClauseValidator, propertyReference.TableReference, itemNodeCriteriaArgs,
                            queryDataInfo);
                        }
                        if(!string.IsNullOrEmpty(tmpItemCondition))
                        {
                            // Each leaf clause is validated and escaped before it is joined with
                            // the others.
                            tmpCondition = _whereClauseValidator.ValidateAndEscapeWhereClause(tmpItemCondition);
                        }
                        break;
                }

                if(!string.IsNullOrEmpty(tmpCondition))
                {
                    if(!string.IsNullOrEmpty(condition))
                    {
                        condition = condition + separator;
                    }
                    condition = condition + tmpCondition;
                }
            }

            if(!string.IsNullOrEmpty(condition))
                condition = "(" + condition + ")";

            return condition;
        }

        /// <summary>
        /// Checks that the list is standard and that every id is valid, passing true to IsIdValid,
        /// then returns the ids quoted for an IN list. Example: A and B give 'A','B'. A
        /// non-standard list throws InnovatorServerException.
        /// </summary>
        internal static string GetIdListCondition(IList<string> idList)
        {
            if(GuidModuleInternal.IsIdListStandard(idList))
            {
                for(int j = 0; j < idList.Count; j++)
                {
                    GuidModule.IsIdValid(idList[j], true);
                }
            }
            else
            {
                throw new InnovatorServerException("Id list is not standard!");
            }

            return "'" + string.Join("','", idList) + "'";
        }

        /// <summary>
        /// Resolves the value of a property criterion that may hold a nested Item. isCriteria="0"
        /// sets condition to skip. An xClass getxClassAndAllDescendants request becomes an IN list
        /// of the class and its descendants, written into the node. An idlist with one id gives eq,
        /// and with several gives in. With neither id nor idlist, subqueries over the referenced
        /// types are joined with UNION ALL under in, and no subqueries means skip. An id is
        /// validated and used as the value with the condition unchanged. Without a nested Item the
        /// node's text is returned.
        /// </summary>
        internal string HandlingInnerItemNode(
            QueryDataInfo queryDataInfo,
            bool ignorePermissions,
            PropertyReference propertyInfo,
            XmlElement node, string propValue,
            ref FilteringAcrossMultiType filteringAcrossMultiType,
            ref string condition)
        {
            var itemNode = GetItemCondition(propertyInfo.PropertyInfo, node);
            if(itemNode != null)
            {
                //zero value isCriteria attribute - means that items criteria is invalid and it should be ignored
                var isCriteria = itemNode.GetAttribute("isCriteria");

                if(!string.Equals(isCriteria, "0", StringComparison.OrdinalIgnoreCase))
                {
                    if(string.Equals(itemNode.GetAttribute("type"), "xClass", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(itemNode.GetAttribute("action"), "getxClassAndAllDescendants", StringComparison.OrdinalIgnoreCase))
                    {
                        var xClassAndAllDescendants = _xProperties.GetxClassAndAllDescendants(itemNode);
                        string idInString = string.Format("'{0}'", string.Join("','", xClassAndAllDescendants));
                        // Setting IsEmpty clears the node's children before the quoted id list is
                        // written as its text.
                        node.IsEmpty = true;
                        node.InnerText = idInString;
                        node.SetAttribute("condition", "in");
                        condition = "in";
                        propValue = node.InnerText;
                    }
                    else
                    {
                        var idlist = itemNode.GetAttribute("idlist");
                        string id = itemNode.GetAttribute("id");

                        if(!string.IsNullOrEmpty(idlist))
                        {
                            var idArray = idlist.Split(',');
                            if(idArray.Length == 1)
                            {
                                // Whether is it possible to implement a problem that listed below: 
                                // Passed items id list containts a single id, but the number of ids in the database
                                // is more then one. So the permission checking will be wrong.  
                                propValue = GuidModuleInternal.GetSingleIdFromIdList(idArray);
                                GuidModule.IsIdValid(propValue, true);
                                condition = "eq";
                            }
                            else
                            {
                                propValue = GetIdListCondition(idArray);
                                condition = "in";
                            }
                        }
                        // If no link to a property was given,
                        // default is to find a value for this property from any of permitted relationshiptypes
                        else if(string.IsNullOrEmpty(id))
                        {
                            filteringAcrossMultiType = new FilteringAcrossMultiType(itemNode, _cacheItemType, _xProperties, propertyInfo.PropertyInfo, _errorLookup);
                            var itemIds = GetItemCondition(itemNode, propertyInfo.PropertyInfo, queryDataInfo, ignorePermissions, filteringAcrossMultiType);
                            if(itemIds.Count == 0)
                                isCriteria = "0";
                            else
                            {
                                propValue = "(" + string.Join(" UNION ALL ", itemIds) + ")";
                                condition = "in";
                            }
                        }
                        else
                        {
                            propValue = id;
                            GuidModule.IsIdValid(propValue, true);
                        }
                    }
                }
                if(string.Equals(isCriteria, "0", StringComparison.OrdinalIgnoreCase))
                {
                    condition = "skip";
                }
            }
            else
            {
                propValue = node.InnerText;
            }

            return propValue;
        }

        /// <summary>
        /// Builds one SELECT per candidate item type, each returning the id, or the referenced
        /// property's column in across-multitype mode. A property with no data source type takes
        /// its candidate type ids from the QueryDataInfo map keyed by property name. Only types
        /// whose nested criteria produce a where condition give a subquery, so an empty list means
        /// the nested Item filtered nothing.
        /// </summary>
        private IList<string> GetItemCondition(XmlElement itemNd, PropertyInfo propertyInfo, QueryDataInfo queryDataInfo, bool ignorePermissions, FilteringAcrossMultiType filteringAcrossMultiType)
        {
            bool filterAcrossMultitypeMode = filteringAcrossMultiType.IsAcrossMultiTypeFlterMode;
            string colName = (filterAcrossMultitypeMode) ? filteringAcrossMultiType.RefItemPropertyName : "id";

            List<string> typeList = new List<string>();
            var itemType = filterAcrossMultitypeMode ? filteringAcrossMultiType.DataSourceItemTypeInfo : propertyInfo.GetDataSourceItemType(_cacheItemType,_cacheProperties);

            if(itemType == null)
            {
                if(queryDataInfo.InformationAboutItemPropsWithEmptyDataSource != null)
                {
                    typeList = queryDataInfo.InformationAboutItemPropsWithEmptyDataSource[propertyInfo.Name];
                }
            }
            else
            {
                typeList.Add(itemType.Id);
            }
            var res = new List<string>();

            if(typeList != null)
            {
                for(int i = 0; i < typeList.Count; i++)
                {
                    itemType = _cacheItemType.GetItemType(CriteriaType.Id, typeList[i]);
                    QueryDataInfo tmpQueryDataInfo = GetInnerQueryDataInfo(itemType, itemNd, queryDataInfo, false, ignorePermissions, new List<SelectedColumnInfo>(), GetTableStatementProvider(ignorePermissions));
                    if(tmpQueryDataInfo.WhereConditions.Count != 0)
                    {
                        string tableAlias;
                        // When the referenced property is extended, its values table is joined
                        // once under its alias, and the check on FkTables prevents a second join.
                        if(filterAcrossMultitypeMode && filteringAcrossMultiType.RefItemPropertyInfo.IsExtended)
                        {
                            tableAlias = filteringAcrossMultiType.RefItemPropertyInfo.GetSqlQueryBuilderInstance().GetForeignTableAlias(filteringAcrossMultiType.DataSourceItemTypeInfo.InstanceData);
                            if(!tmpQueryDataInfo.FkTables.ContainsKey(tableAlias))
                            {

                                var joinStatement = filteringAcrossMultiType.GetJoinClauseForXPropertyValuesTable(tmpQueryDataInfo, ignorePermissions, _db);
                                tmpQueryDataInfo.AppendFkTable(tableAlias, tableAlias, null);
                                tmpQueryDataInfo.JoinStatements.Add(joinStatement);
                                tmpQueryDataInfo.FromTables.Append(joinStatement);
                            }
                        }
                        else
                        {
                            tableAlias = itemType.InstanceData;
                        }

                        tmpQueryDataInfo.SelectList.Add(string.Format(CultureInfo.InvariantCulture, "{0}.{1} AS {1}", _db.InnDatabase.QuoteName(tableAlias), _db.InnDatabase.QuoteName(colName)));
                        BuildSql(tmpQueryDataInfo);
                        res.Add(tmpQueryDataInfo.FromTables.ToString());
                    }
                }
            }
            return res;
        }

        #endregion

        /// <summary>
        /// Finds the ids of every version that shares the item's config_id and fetches them in one
        /// idlist request. The order is by the type's order columns followed by generation.
        /// Example: order columns item_number give "item_number, generation". With no order
        /// columns, or when generation is already among them, the order is just "generation".
        /// </summary>
        public void GetItemAllVersions(XmlDocument itemDom, XmlDocument responseDom)
        {
            var item = itemDom.GetNotNullRequestItem(_errorLookup);

            var itemTypeInfo = _cacheItemType.GetItemType(item);
            string itemId = item.GetNotEmptyId(_errorLookup);

            string[] versionIds = GetItemVersions(itemTypeInfo, itemId, false);

            var itemsDetails =
                BaseXml.CreateNewXMLDocument(String.Concat("<Item type='", itemTypeInfo.Name, "' idlist='", string.Join(",", versionIds), "'/>")).DocumentElement;
            string orderByValue = "generation";
            IList<string> propertiesToOrderBy = itemTypeInfo.GetListOfColumnsToOrderBy(_cacheProperties);
            if(propertiesToOrderBy.Count > 0 && !propertiesToOrderBy.Contains("generation"))
            {
                orderByValue = String.Join(",", propertiesToOrderBy) + ", generation";
            }

            itemsDetails.SetAttribute("order_by", orderByValue);
            this.CallGetItemAndDoNotIgnorePermissions(ref itemsDetails, false, -1, 0, ref responseDom);
        }

        public void GetItemLastVersion(XmlDocument itemDom, XmlDocument responseDom)
        {
            var item = itemDom.GetNotNullRequestItem(_errorLookup);

            var itemTypeInfo = _cacheItemType.GetItemType(item);
            string itemId = item.GetNotEmptyId(_errorLookup);
            GetItemLastVersionInternal(itemTypeInfo, itemId, null, responseDom);
        }

        /// <summary>
        /// With onlyIsCurrent the version list holds the current version, and the first entry is
        /// fetched with permissions applied. Any fault is thrown by FillItem.
        /// </summary>
        internal void GetItemLastVersionInternal(ItemTypeInfo itemTypeInfo, string itemId, string selectProperties, XmlDocument responseDom)
        {
            string[] versions = GetItemVersions(itemTypeInfo, itemId, true);
            this.FillItem(itemTypeInfo, new List<string> { versions[0] }, selectProperties, null, null, null, null, responseDom);
        }

        /// <summary>
        /// Joins the table to itself on config_id to list every version of the item, or only the
        /// current one with onlyIsCurrent. A non-versionable type and an unknown id both throw. The
        /// query has no ORDER BY, so the array order is whatever the database returns.
        /// </summary>
        internal string[] GetItemVersions(ItemTypeInfo itemType, string id, bool onlyIsCurrent)
        {
            if(!itemType.IsVersionable)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(ItemTypeNotVersionableException));
            }

            var cmdParams = new InnovatorDBCommandParameterCollection();
            cmdParams.Add("@id", InnovatorDataType.item_, id);

            string itemTableName = _db.InnDatabase.GetTableName(itemType);

            string sql =
                "SELECT ft.id \r\n" +
                    "FROM   " + itemTableName + " ft \r\n" +
                    "       INNER JOIN " + itemTableName + " st \r\n" +
                    "         ON ft.config_id = st.config_id \r\n" +
                    "WHERE  st.id = @id \r\n";
            if(onlyIsCurrent)
            {
                sql += "       AND ft.[is_current] = @is_current ";
                cmdParams.Add("@is_current", InnovatorDataType.boolean_, "1");
            }

            var rs = _db.InnDatabase.ExecuteSelectCommand(sql, cmdParams);

            if(rs.Eof)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemType.Name, CriteriaType.Id, id));
            }

            var result = new string[rs.RowsNumber];

            for(int i = 0; i < rs.RowsNumber; i++)
            {
                result[i] = rs.GetValue<string>("id");
                rs.MoveNext();
            }
            return result;
        }

        /// <summary>
        /// Fetches one item by id with permissions forced off, curLevel -1 and maxLevel 0. The
        /// request element belongs to outDom but is never attached to it.
        /// </summary>
        public void GetSingleItem(string itemTypeName, string itemId, string selectProperties, XmlDocument outDom)
        {
            if(outDom == null)
                throw new ArgumentNullException(nameof(outDom));
            var item = outDom.CreateElement("Item");
            item.SetAttribute("type", itemTypeName);
            item.SetAttribute("id", itemId);
            item.SetAttribute("action", "get");

            if(!string.IsNullOrEmpty(selectProperties))
            {
                item.SetAttribute("select", selectProperties);
            }

            this.GetItem_Implementation(item, false, -1, 0, true, outDom);
        }

        /// <summary>
        /// Rewrites a copy of the request into a get on the relationship type named by relName,
        /// filtered by source_id equal to the request's id. Other attributes and child criteria are
        /// kept. An empty relName returns a general fault instead of throwing.
        /// </summary>
        public void GetItemRelationships(XmlDocument inDom, XmlDocument outDom)
        {
            var item = inDom.GetNotNullRequestItem(_errorLookup);
            string sourceItemId = item.GetNotEmptyId(_errorLookup);

            string relType = item.GetAttribute("relName");

            if(string.IsNullOrEmpty(relType))
            {
                string errStr = _errorLookup.Lookup("GetItemRelationships_TypeNotSpecified");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errStr, "item.GetAttribute of relName returned an empty string");
                return;
            }

            //Prepare incoming dom for getting the items from relationship table
            var tempItem = BaseXml.CreateNewXMLDocument();
            tempItem.AppendChild(tempItem.ImportNode(item, true));

            item = tempItem.DocumentElement;

            item.RemoveAttribute("id");
            item.RemoveAttribute("relName");
            item.SetAttribute("type", relType);
            item.SetItemProperty("source_id", sourceItemId);

            this.GetItem(tempItem, outDom);
        }

        /// <summary>
        /// Builds the request for a relationship type by name or id, including its views and grid
        /// events. Any other criteriaName adds no filter element. criteriaValue is placed into the
        /// XML text as given.
        /// </summary>
        internal static string GetRelationshipTypeAml(string criteriaValue, string criteriaName)
        {
            string criteria = string.Equals(criteriaName, "name", StringComparison.Ordinal) ? "<name>" + criteriaValue + "</name>" : (string.Equals(criteriaName, "id", StringComparison.Ordinal) ? "<id>" + criteriaValue + "</id>" : string.Empty);

            return "<Item type='RelationshipType' action='get' select='name,label,auto_search,copy_permissions,core,default_page_size,description,grid_view,hide_in_all,inc_rel_key_name,inc_related_key_name,is_list_type,max_occurs,min_occurs,new_show_related,related_notnull,related_option,create_related,use_src_access,source_id,relationship_id,related_id,behavior' related_expand='0' isCriteria='0'>" +
                criteria +
                "<Relationships>" +
                    "<Item type='Relationship View' action='get' select='form,grid,start_page,parameters,related_id' related_expand='0' isCriteria='0'/>" +
                    "<Item type='Relationship Grid Event' action='get' select='grid_event,related_id(name,method_type,method_code)' isCriteria='0'/>" +
                "</Relationships>" +
            "</Item>";
        }

        /// <summary>
        /// Turns on two-sided property conditions and raw fetch and offset for one GetItem call,
        /// and the finally block turns them off even when an exception is thrown. Because these are
        /// instance fields, every nested get made on this instance during the call sees them too.
        /// </summary>
        public XmlDocument GetItemWithPropertyConditions(XmlDocument itemDom)
        {
            try
            {
                _propertyConditionEnabled = true;
                _offsetFetchEnabled = true;
                return this.GetItem(itemDom);
            }
            finally
            {
                _propertyConditionEnabled = false;
                _offsetFetchEnabled = false;
            }
        }

        public string[] GetItemIdsByItemCriteria(XmlElement item, ItemTypeInfo itemType)
        {
            return GetItemIdsByItemCriteria(itemType, new ItemCriteria(_errorLookup, item));
        }

        /// <summary>
        /// Id returns the single id and Idlist splits on commas, with no database access in either
        /// case. Where runs a query with permissions ignored, which throws when nothing matches.
        /// Any other criteria type returns an empty array.
        /// </summary>
        public string[] GetItemIdsByItemCriteria(ItemTypeInfo itemType, ItemCriteria itemCriteria)
        {
            switch(itemCriteria.CriteriaType)
            {
                case ItemCriteriaType.Id:
                        return new[] { itemCriteria.ParamValue };
                case ItemCriteriaType.Idlist:
                        return itemCriteria.ParamValue.Split(',');
                case ItemCriteriaType.Where:
                        var rs = ((IGetItem)this).GetItemInfoFromDatabase(itemType, new[] { "id" }, itemCriteria);
                        var idList = new string[rs.RowsNumber];
                        for(int i = 0; i < rs.RowsNumber; i++)
                        {
                            idList[i] = rs.GetValue<string>("id");
                            rs.MoveNext();
                        }
                        return idList;
                default: 
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Order items by input list of identifiers
        /// </summary>
        /// <param name="itemType">Type of items</param>
        /// <param name="idlist">List of identifiers</param>
        /// <param name="responseDom">Document with items</param>
        /// <returns>Result item nodes in order like identifiers list list</returns>
        internal static Dictionary<string,XmlNode> OrderResult(ItemTypeInfo itemType, IList<string> idlist, XmlDocument responseDom )
        {            
            // Reading the first node is a shortcut for a single id and does no reordering. For
            // more ids, the results are indexed by id, and imported copies are added in idlist
            // order to a new result envelope. The returned dictionary points to the original
            // nodes. A repeated result id throws ArgumentException from Dictionary.Add, and an id
            // with no result throws KeyNotFoundException.
            var resultItemNodes = responseDom.SelectNodes(Soap.ResultItemXPath + "[@type='" + itemType.Name + "']");
            var result = new Dictionary<string, XmlNode>(idlist.Count);
            var selectedResultNodes = new Dictionary<string, XmlNode>(idlist.Count);
            if(idlist.Count == 1)
            {
                result.Add(idlist[0], resultItemNodes[0]);
                return result;
            }

            for(int i = 0; i < resultItemNodes.Count; i++)
            {
                XmlElement item = (XmlElement)resultItemNodes[i];
                selectedResultNodes.Add(item.GetAttribute("id"), item);

            }

            var outResult = responseDom.MakeBordersImplementation();
            for(int i = 0; i < idlist.Count; i++)
            {
                var id = idlist[i];
                var selectedItemNode = selectedResultNodes[id];
                outResult.AppendChild(responseDom.ImportNode(selectedItemNode, true));
                result[id] = selectedItemNode;
            }
            
            return result;
        }

        /// <summary>
        /// For a versionable type, returns the id of the current version with the same config_id.
        /// Returns the id it was given when the type is not versionable or no current version is
        /// found.
        /// </summary>
        public string GetIsCurrentItemId(ItemTypeInfo itemTypeInfo, string itemId)
        {
            string resultId = itemId;
            if(itemTypeInfo.IsVersionable)
            {
                string tableName = _db.InnDatabase.GetTableName(itemTypeInfo);
                string sql =
                    "SELECT T2.[ID] \r\n" +
                        "FROM   " + tableName + " T1 \r\n" +
                        "       INNER JOIN " + tableName + " T2 \r\n" +
                        "         ON T1.[CONFIG_ID] = T2.[CONFIG_ID] \r\n" +
                        "            AND T2.[IS_CURRENT] = @is_current \r\n" +
                        "WHERE  T1.[ID] = @id ";

                var cmdParms = new InnovatorDBCommandParameterCollection();
                cmdParms.Add("@id", InnovatorDataType.item_, itemId);
                cmdParms.Add("@is_current", InnovatorDataType.boolean_, "1");

                var rs = _db.InnDatabase.ExecuteSelectCommand(sql, cmdParms);
                if(!rs.Eof)
                {
                    resultId = rs.GetValue<string>("id");
                }
            }

            return resultId;
        }

        public InnovatorDataSet GetItemInfoFromDatabase(ItemTypeInfo itemType, IList<string> propertiesToSelect, ItemCriteria itemCriteria)
        {
            return GetItemInfoFromDatabase(itemType, propertiesToSelect, itemCriteria, true, true);
        }

        /// <summary>
        /// Column names are quoted one by one. With ignorePermissions the plain table is read with
        /// a fresh parameter set. Otherwise the secured function clause is used, together with the
        /// parameters it added to a temporary QueryDataInfo. The criteria parameters are added to
        /// whichever set was chosen, and an empty result throws only when doThrowException is true.
        /// </summary>
        public InnovatorDataSet GetItemInfoFromDatabase(ItemTypeInfo itemType, IList<string> propertiesToSelect, ItemCriteria itemCriteria, bool doThrowException, bool ignorePermissions)
        {
            string sql = "SELECT " + string.Join(",", propertiesToSelect.Select(propName => _db.InnDatabase.QuoteName(propName)));

            InnovatorDBCommandParameterCollection cmd;
            if(ignorePermissions)
            {
                sql += " FROM " + _db.InnDatabase.GetTableName(itemType.InstanceData);
                cmd = new InnovatorDBCommandParameterCollection();
            }
            else
            {
                var columnsInfo = new List<SelectedColumnInfo>();
                var queryDataInfo = _queryDataInfoFactory.Create(itemType, columnsInfo);
                sql += " FROM " + _permissions.GetSecuredFunctionClauseForItemType(null, itemType, queryDataInfo);
                cmd = queryDataInfo.DbCommandParameters;
            }

            sql += " WHERE " + itemCriteria.SqlClause;
            cmd.Add(itemCriteria);

            InnovatorDataSet rs = _db.InnDatabase.ExecuteSelectCommand(sql, cmd );

            if(doThrowException && rs.Eof)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemType.Name, itemCriteria));
            }
            return rs;
        }

        /// <summary>
        /// Never throws inside the lookup itself. An empty result then throws a not-found error
        /// that names the id.
        /// </summary>
        public InnovatorDataSet GetItemInfoFromDatabaseById(ItemTypeInfo itemType, IList<string> propertiesToSelect, string id)
        {
            var itemCriteria = new ItemCriteria(_errorLookup, "id", new[] { id });
            var rs = GetItemInfoFromDatabase(itemType, propertiesToSelect, itemCriteria, false, true);
            if(rs.Eof)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemType.Name, CriteriaType.Id, id));
            }
            return rs;
        }

        /// <summary>
        /// Permissions are skipped only for users with root identity.
        /// </summary>
        public InnovatorDataSet GetItemInfoFromDatabaseWithPermissionsCheck(
            ItemTypeInfo itemType,
            IList<string> propertiesToSelect,
            ItemCriteria itemCriteria)
        {
            bool ignorePermissions = _permissions.CurrentSecurityPermissions.UserHasRootIdentity();
            return GetItemInfoFromDatabase(itemType, propertiesToSelect, itemCriteria, true, ignorePermissions);
        }

        /// <summary>
        /// Builds an idlist request and its SQL with generation filtering off, permissions ignored
        /// and no ORDER BY, then runs it with the given columns.
        /// </summary>
        public InnovatorDataSet GetItemInfoFromDatabase(
            IList<SelectedColumnInfo> allColumnsInfo,
            ItemTypeInfo itemType,
            IEnumerable<string> idlist
            )
        {
            var itemDom = BaseXml.CreateNewXMLDocument();
            itemDom.LoadXml("<Item type='" + itemType.Name + "' />");
            itemDom.DocumentElement.SetAttribute("idlist", string.Join(",", idlist));

            var qeuryDataInfo = this.GetSelectSql(itemType, itemDom.DocumentElement, false, true, allColumnsInfo, true);
            return _db.InnDatabase.ExecuteSelectCommand(qeuryDataInfo.FromTables.ToString(), qeuryDataInfo.DbCommandParameters);
        }

        /// <summary>
        /// A null item does nothing. The root keeps any doGetItem value it already has. Nested
        /// items without one get a value that depends on their type's after-event handlers.
        /// </summary>
        public void SetDoGetItemAttribute(XmlElement item)
        {
            if(item == null) { return; }

            if(string.IsNullOrEmpty(item.GetAttribute("doGetItem")))
            {
                //setting doGetItem attribute default value
                item.SetAttribute("doGetItem", "1");
            }

            SetDoGetItemAttributeToChildNodes(item);
        }

        /// <summary>
        /// Each matching nested item under any child element with no doGetItem value gets "1" when
        /// its type has a handler for any of the five after-events, and "0" otherwise. The
        /// recursion then continues into that item's own children.
        /// </summary>
        private void SetDoGetItemAttributeToChildNodes(XmlNode item)
        {
            string[] eventNames = new[] { "onAfterAdd", "onAfterUpdate", "onAfterMethod", "onAfterUnlock", "onAfterLock" };
            XmlNodeList itemNodes = item.SelectNodes(@"*/Item[@action = 'add' or @action='create' or @action != 'merge' or @action='lock' or @action='unlock'][not(@doGetItem) or @doGetItem = '']");

            for(var i = 0; i < itemNodes.Count; i++)
            {
                XmlElement itemNode = (XmlElement)itemNodes[i];

                var doGetItemValue = "0";
                var itInfo = _cacheItemType.GetItemType(itemNode);
                //checking itemtype data and methods
                bool methodNameExists = eventNames.Any(eventName => _serverEvents.GetServerEventsHandlerMethodsFromCache(itInfo.Id, eventName).Count != 0);
                if(methodNameExists)
                    doGetItemValue = "1";

                itemNode.SetAttribute("doGetItem", doGetItemValue);
                SetDoGetItemAttributeToChildNodes(itemNode);
            }
        }

        #region GetRelativeProperties

        /// <summary>
        /// If the tag has no nested Item, its text is returned as the id. Otherwise the nested Item
        /// is applied, with the parent's id as SourceItemId. Its related_id is copied from the
        /// parent when the parent is a RelationshipType, and an unlock action gets an unlock flag.
        /// Any fault is thrown, with a zero code first changed to the general server fault. The
        /// nested Item is then given the new id and action skip, so later processing of the parent
        /// does not apply it again.
        /// </summary>
        public string GetRelId(XmlElement parentItem, string tagName)
        {
            if(parentItem == null)
            {
                throw new ArgumentNullException(nameof(parentItem));
            }

            if(tagName == null)
            {
                throw new ArgumentNullException(nameof(tagName));
            }

            var relationshipAttr = (XmlElement)parentItem.SelectSingleNode(tagName + "/Item");
            if(relationshipAttr == null)
            {
                return parentItem.GetNodeElement(tagName);
            }

            var additionalInfo = new AddItemInternal.AddItemImplementationAdditionalInfo();

            if(parentItem.HasAttribute("id"))
            {
                additionalInfo.SourceItemId = parentItem.GetAttribute("id");
            }

            if(parentItem.HasAttribute("related_id") && string.Equals(parentItem.GetAttribute("type"), "RelationshipType", StringComparison.Ordinal))
            {
                relationshipAttr.SetAttribute("related_id", parentItem.GetAttribute("related_id"));
            }

            var incomingDom = BaseXml.CreateNewXMLDocument();
            var reponseDom = BaseXml.CreateNewXMLDocument();
            incomingDom.AppendChild(incomingDom.ImportNode(relationshipAttr, true));

            LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo = null;
            if(relationshipAttr.GetAttribute("action") == "unlock")
            {
                lockUnlockItemAdditionalInfo = new LockUnlock.LockUnlockItemAdditionalInfo();
                lockUnlockItemAdditionalInfo.FlagToIndicateThatNotRootItemIsUnlockingWhichShouldBeRemovedWhileImplementingI005256Issue = true;
            }

            _applyItem.ApplyItem(incomingDom, reponseDom, additionalInfo, lockUnlockItemAdditionalInfo);

            if(Soap.HasAnyFault(reponseDom))
            {
                if(Soap.HasZeroFault(reponseDom))
                {
                    Soap.SetFaultCode(reponseDom,FaultCodes.Aras_GeneralServerFault);
                }
                throw new InnovatorServerException(reponseDom);
            }

            string relId;
            var resultItem = (XmlElement)reponseDom.SelectSingleNode("//Item");
            if(resultItem == null)
            {
                // With no Item in the response, the first id element anywhere in the document is
                // used, or an empty string.
                relId = reponseDom.DocumentElement.GetNodeElement("//id") ?? string.Empty;
            }
            else
            {
                relId = resultItem.GetAttribute("id");
            }

            relationshipAttr.SetAttribute("id", relId);
            relationshipAttr.SetAttribute("action", "skip");

            return relId;
        }

        #endregion

        /// <summary>
        /// Returns the nested Item of a property criterion. An x-property is resolved through its
        /// definition first. For a foreign property, the Item found at the resolved property's
        /// Xpath under the first nested Item is used when present, and the first nested Item
        /// otherwise.
        /// </summary>
        public XmlElement GetItemCondition(PropertyInfo propertyInfo, XmlElement item)
        {
            InnovatorDataType dType = propertyInfo.DataType;

            if(propertyInfo is AllowedXProperty xProperty) {
                return GetItemCondition(xProperty.XPropertyDefinitionInfo, item);
            }
            else if(dType == InnovatorDataType.foreign_)
            {
                var result = (XmlElement)item.SelectSingleNode("./Item");
                PropertyInfo realPropInfo = propertyInfo.GetRealPropertyInfo(_cacheProperties);

                XmlNode itemNdOnPermLevel = item.SelectSingleNode("./Item/" + realPropInfo.Xpath);
                if(itemNdOnPermLevel != null)
                {
                    result = (XmlElement)itemNdOnPermLevel.SelectSingleNode("Item");
                }
                return result;
            }
            return (XmlElement)item.SelectSingleNode("./Item");
            
        }

        #region PropertyNodeParser

        /// <summary>
        /// Pairs the table alias a criterion refers to with the property it names.
        /// </summary>
        internal class PropertyReference
        {
            public string TableReference { get; set; }

            public PropertyInfo PropertyInfo { get; set; }
        }

        /// <summary>
        /// Resolves a criterion node to a property of a single item type. Its
        /// GetValuePropertyReference always returns null, so GetCondition compares against literal
        /// values.
        /// </summary>
        internal class PropertyNodeParser
        {
            protected readonly IInnovatorDatabase InnovatorDatabase;
            protected readonly ItemTypeInfo ItemTypeInfo;
            protected readonly ICacheProperties CacheProperties;
            private readonly II18NHelper _i18NHelper;
            private readonly ICollection<PropertyInfo> _allowedXProperties;

            public PropertyNodeParser(IInnovatorDatabase innovatorDatabase, ItemTypeInfo itemTypeInfo, ICacheProperties cacheProperties, II18NHelper i18NHelper, ICollection<PropertyInfo> allowedXProperties)
            {
                this.InnovatorDatabase = innovatorDatabase;
                this.ItemTypeInfo = itemTypeInfo;
                this.CacheProperties = cacheProperties;
                _i18NHelper = i18NHelper;
                _allowedXProperties = allowedXProperties;
            }

            public virtual PropertyReference GetPropertyReference(XmlElement node) {
                var propertyName = GetNodeName(node);
                return new PropertyReference { 
                    TableReference = ItemTypeInfo.InstanceData, 
                    PropertyInfo = GetPropertyInfo(ItemTypeInfo.Id, propertyName)
                };
            }

            /// <summary>
            /// An x-property name is looked up only among the allowed x-properties, ignoring case.
            /// Zero matches throw ItemNotFoundException, which GetCondition catches to skip the
            /// node. Any other name goes to the property cache.
            /// </summary>
            protected virtual PropertyInfo GetPropertyInfo(string itemTypeId, string propertyName)
            {
                if (XProperties.IsXPropertyName(propertyName))
                {
                    var xProperty = _allowedXProperties.SingleOrDefault(propInfo => string.Equals(propInfo.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                    if (xProperty == null)
                        throw new ItemNotFoundException();
                    return xProperty;
                }

                return CacheProperties.GetPropertyInfo(itemTypeId, propertyName);
            }

            /// <summary>
            /// An I18N-namespace node is mapped to its language column using xml:lang as it stands.
            /// Unlike GetCondition, there is no fallback to the session language here.
            /// </summary>
            protected string GetNodeName(XmlElement node)
            {
                var nameAttrValue = node.LocalName;
                var langCode = node.GetAttribute("xml:lang");

                if (string.Equals(node.NamespaceURI, "http://www.aras.com/I18N"))
                {
                    nameAttrValue = _i18NHelper.GetRealColumnNmByLangCode(nameAttrValue, langCode);
                }

                return nameAttrValue;
            }
            
            public virtual PropertyReference GetValuePropertyReference(XmlElement node) {return null; }
        }
        
        // A Value referent to another property, such as property1 = property2
        internal class TwoSidePropertyNodeParser : PropertyNodeParser
        {
            public TwoSidePropertyNodeParser(IInnovatorDatabase innovatorDatabase, ItemTypeInfo itemTypeInfo, ICacheProperties cacheProperties, II18NHelper i18NHelper, ICollection<PropertyInfo> allowedXProperties) : base(innovatorDatabase, itemTypeInfo, cacheProperties, i18NHelper, allowedXProperties)
            {
            }

            /// <summary>
            /// A propertyReference attribute names a second property of the same type and table, so
            /// the criterion compares two columns. Example: &lt;cost condition="gt"
            /// propertyReference="price"/&gt; gives cost greater than price. Without the attribute
            /// the base class result, null, is returned.
            /// </summary>
            public override PropertyReference GetValuePropertyReference(XmlElement node)
            {
                var propertyReference = node.GetAttribute("propertyReference");

                if(!string.IsNullOrEmpty(propertyReference))
                {
                    return new PropertyReference { TableReference = ItemTypeInfo.InstanceData, PropertyInfo = GetPropertyInfo(ItemTypeInfo.Id, propertyReference) };
                }

                return base.GetValuePropertyReference(node);
            }
        }


        #endregion

    }
}
