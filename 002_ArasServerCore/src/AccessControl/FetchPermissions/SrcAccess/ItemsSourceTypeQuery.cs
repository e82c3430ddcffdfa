using System.Text;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.FetchPermissions.SrcAccess;

/// <summary>
/// This class executes a query to retrieve the specific source type's item ids that is associated with a list of source/origin item pairs.
/// </summary>
/// <seealso cref="IQuery{ItemsSourceTypeQueryContext, IReadOnlyDictionary{String, ISet{String}}}" />
internal class ItemsSourceTypeQuery : IQuery<ItemsSourceTypeQueryContext, IReadOnlyDictionary<string, ISet<string>>>
{
    private readonly IDatabase _database;

    public ItemsSourceTypeQuery(IDatabase database)
    {
        _database = database;
    }

    public IReadOnlyDictionary<string, ISet<string>> Ask(ItemsSourceTypeQueryContext queryContext)
    {
        var sqlQuery = new StringBuilder();
        // Rows are numbered by origin id, so each page holds a stable slice of the child records
        // that have a matching parent.
        sqlQuery.AppendWindowsLine($@"SELECT  *
			FROM( SELECT sourceItem.id sourceItemId, originItem.id originItemId, RN = ROW_NUMBER() OVER (ORDER BY originItem.id)
FROM innovator.{_database.InnDatabase.GetTableName(queryContext.SourceType)} sourceItem
INNER JOIN innovator.{_database.InnDatabase.GetTableName(queryContext.OriginType)}  originItem ON  originItem.SOURCE_ID = sourceItem.ID");
        // When no origin ids are given, all child records of the origin type are paged.
        if (queryContext.OriginIdList.Any())
        {
            sqlQuery.AppendWindowsLine("WHERE originItem.[ID] IN (SELECT id FROM GenerateTableOfIDs(@itemIds))");
        }
        // The page bounds filter the outer query, because ROW_NUMBER cannot be used in the WHERE
        // clause of the query that computes it.
        sqlQuery.AppendWindowsLine(") AS RowConstrainedResult\r\nWHERE  [RN] BETWEEN @pageBeginNumber AND @pageEndNumber");

        return ExecuteQuery(sqlQuery.ToString(), queryContext.OriginIdList, queryContext.PageBeginNumber, queryContext.PageEndNumber);
    }

    /// <summary>
    /// Returns origin id mapped to the set of its source ids; a duplicate pair from the join is
    /// stored once.
    /// </summary>
    private Dictionary<string, ISet<string>> ExecuteQuery(string sql, IEnumerable<string> originIdList, int? pageBeginNumber, int? pageEndNumber)
    {
        var dataset = new Dictionary<string, ISet<string>>();
        var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@pageBeginNumber", InnovatorDataType.integer_, pageBeginNumber },
                { "@pageEndNumber", InnovatorDataType.integer_, pageEndNumber }
            };
        // @itemIds is added under the same condition as the WHERE line in the query, so the SQL
        // and its parameters always agree.
        if (originIdList.Any())
        {
            parameters.Add(new InnovatorDBCommandParameter("@itemIds", InnovatorDataType.text_,
                                                           string.Join(",", originIdList)));
        }

        foreach (IInnovatorDataSet row in _database.InnDatabase.ExecuteSelectCommand(sql, parameters).Enumerate())
        {
            var originItemId = row.GetValue<string>("originItemId");
            var sourceItemId = row.GetValue<string>("sourceItemId");

            // The set is created the first time an origin id appears; later rows for the same
            // origin are added to it.
            if (!dataset.TryGetValue(originItemId, out ISet<string>? sourceItemIds))
            {
                dataset.Add(originItemId, sourceItemIds = new HashSet<string>());
            }

            sourceItemIds.Add(sourceItemId);
        }

        return dataset;
    }
}

/// <summary>
/// The query context for the ItemsSourceTypeQuery.
/// </summary>
internal class ItemsSourceTypeQueryContext
{
    public ItemsSourceTypeQueryContext(IEnumerable<string> originIdList, ItemTypeInfo originType,
                                       ItemTypeInfo sourceType, int pageBeginNumber, int pageEndNumber)
    {
        OriginIdList = originIdList;
        SourceType = sourceType;
        OriginType = originType;
        PageBeginNumber = pageBeginNumber;
        PageEndNumber = pageEndNumber;
    }

    /// <summary>
    /// Gets the origin type item id list (could be empty).
    /// </summary>
    public IEnumerable<string> OriginIdList { get; }

    /// <summary>
    /// Gets source type.
    /// </summary>
    // ReSharper disable once MemberCanBePrivate.Global
    public ItemTypeInfo SourceType { get; }

    /// <summary>
    /// Gets origin type.
    /// </summary>
    // ReSharper disable once MemberCanBePrivate.Global
    public ItemTypeInfo OriginType { get; }

    /// <summary>
    /// Gets the page begin number.
    /// </summary>
    public int PageBeginNumber { get; }

    /// <summary>
    /// Gets the page end number.
    /// </summary>
    public int PageEndNumber { get; }
}
