namespace Aras.Server.Core.AccessControl.FetchPermissions;

/// <summary>
/// This class creates an SQL query that retrieves ItemTypeId and ItemId from file representation id.
/// </summary>
/// <seealso cref="IItemTypeItemIdByFileRepresentationIdSqlBuilder" />
internal class ItemTypeItemIdByFileRepresentationIdSqlBuilder : IItemTypeItemIdByFileRepresentationIdSqlBuilder
{
    // SQLServer requires capital letters in uniqueidentifier type parameter
    private const string FrRepresentationFileItemTypeId = "21121ADEF2C64B2AB86C94371122DEFD";

    /// <summary>
    /// Gets sql query for retrieving ItemTypeId and ItemId from file representation ids.
    /// </summary>
    /// <param name="idList">The related file representation id.</param>
    /// <param name="pageBeginNumber">page start number</param>
    /// <param name="pageEndNumber">page end number</param>
    SqlQuery IItemTypeItemIdByFileRepresentationIdSqlBuilder.GetSqlQuery(IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
    {
        // Both page bounds are inclusive and are applied to row numbers counted after the id
        // filter, so 1 and 100 return at most the first 100 representations ordered by id.
        InnovatorDBCommandParameterCollection parameterCollection = new InnovatorDBCommandParameterCollection
         {
             { "@pageBeginNumber", InnovatorDataType.integer_, pageBeginNumber },
             { "@pageEndNumber", InnovatorDataType.integer_, pageEndNumber }
         };
        var whereClause = string.Empty;
        // With a null or empty id list no filter is added and every file representation is paged
        // through.
        if (idList != null && idList.Count() > 0)
        {
            whereClause = IdListSqlParameter.InWhereClause;
            // All ids go in one comma-joined string parameter, so the SQL text stays the same
            // whatever the number of ids.
            parameterCollection.Add(IdListSqlParameter.Name, InnovatorDataType.text_, string.Join(",", idList));
        }

        // Numbering happens before the join, so a representation whose file sits in several
        // containers yields one row per container, and a page can return more rows than its width.
        return new SqlQuery($@"
				SELECT LOCATOR.[CONTAINER_ID] as ItemID, REPRESENTATION.[ID] as RepresentationID, LOCATOR.[CONTAINER_TYPE_ID] as ItemTypeID, REPRESENTATION.[RN] as RN
				FROM
				(
					SELECT [ID], [SOURCE_ID], RN = ROW_NUMBER() OVER (ORDER BY [ID]) FROM innovator.[FR_REPRESENTATION] {whereClause}
				) REPRESENTATION
				INNER JOIN innovator.[FILECONTAINERLOCATOR] LOCATOR ON REPRESENTATION.[SOURCE_ID] = LOCATOR.[FILE_ID] AND LOCATOR.[CONTAINER_TYPE_ID] <> '{FrRepresentationFileItemTypeId}'
				WHERE [RN] BETWEEN @pageBeginNumber AND @pageEndNumber",
                parameterCollection);
    }
}

/// <summary>
/// The sql query and query parameters to execute it.
/// </summary>
internal class SqlQuery
{
    /// <summary>
    /// Holds the SQL text together with the parameters its placeholders name, so both are passed to
    /// execution as one unit.
    /// </summary>
    public SqlQuery(string sql, InnovatorDBCommandParameterCollection parameters)
    {
        Sql = sql;
        Parameters = parameters;
    }

    public string Sql { get; }

    public InnovatorDBCommandParameterCollection Parameters { get; }
}
