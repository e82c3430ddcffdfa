/*
 * Builds paged queries for two ids through the file and file-representation builders and checks
 * the @itemIds parameter of each. The ids are expected to be bound as one NVarChar text joined by
 * commas.
 */
using System.Data;
using Aras.Server.Core;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler;
using Xunit;

namespace Aras.Tests.EnterpriseSearch;

/// <summary>
/// The SQL that the search's permission handler sends to read the permissions of indexed items.
/// </summary>
public class PermissionHandlerSqlTests
{
    [Fact]
    public void APageOfFilesOrRepresentationsByIdBindsTheIdListAsTheTextThatGenerateTableOfIdsSplits()
    {
        string[] idList = ["6A2F1D0E3B4C4D5E8F9A0B1C2D3E4F50", "B88C14B99EF449828C5D926E39EE8B89"];
        IItemTypeItemIdByFileIdSqlBuilder byFile = new ItemTypeItemIdByFileIdSqlBuilder();
        IItemTypeItemIdByFileRepresentationIdSqlBuilder byRepresentation = new ItemTypeItemIdByFileRepresentationIdSqlBuilder();

        // Both builders are asked for page 1 with 100 rows.
        foreach (var query in new[] { byFile.GetQuery(idList, 1, 100), byRepresentation.GetSqlQuery(idList, 1, 100) })
        {
            var ids = query.Parameters["@itemIds"];
            // The parameter's data type is mapped to a SQL Server type through the database class.
            Assert.Equal(SqlDbType.NVarChar, InnovatorSQLServerDatabase.GetSqlDbType(ids.DataType));
            Assert.Equal(string.Join(",", idList), ids.Value);
        }
    }
}
