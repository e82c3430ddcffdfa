/*
 * Counts the rows of an item type's query, either those the can-get check allows or those under
 * the show-permissions-warning check, optionally capped at a maximum. GetSqlForCount fills a fixed
 * template with a TOP clause, the table name used as alias, the FROM text from the table statement
 * provider followed by the query's joins, and the AND-joined where conditions. The two public
 * methods run that SQL with the query's parameters and convert the single returned cell to int.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;
using System.Data.Common;
using System.Globalization;

namespace Aras.Server.Core
{
    internal class GetItemCount
    {
        private enum PermsType : byte
        {
            CanGet,
            ShowPermissionsWarning
        }

        private readonly IInnovatorDatabase _innovatorDatabase;
        private readonly QueryDataInfo _queryDataInfo;
        private readonly ITableStatementProvider _tableStatementProvider;

        internal GetItemCount(IInnovatorDatabase innovatorDatabase, QueryDataInfo queryDataInfo, ITableStatementProvider tableStatementProvider)
        {
            this._innovatorDatabase = innovatorDatabase;
            this._queryDataInfo = queryDataInfo;
            this._tableStatementProvider = tableStatementProvider;
        }

        internal int GetTotalItemCount(int maxRecordsCount)
        {
            var sqlForCount = GetSqlForCount(PermsType.CanGet, maxRecordsCount);
            return Conversions.ToInteger(this._innovatorDatabase.ExecuteSelectCommand(sqlForCount, this._queryDataInfo.DbCommandParameters)[0, 0]);
        }

        internal int GetItemWithPermWarnCount(int maxRecordsCount)
        {
            var sqlForCount = GetSqlForCount(PermsType.ShowPermissionsWarning, maxRecordsCount);
            return Conversions.ToInteger(this._innovatorDatabase.ExecuteSelectCommand(sqlForCount, this._queryDataInfo.DbCommandParameters)[0, 0]);
        }

        /// <summary>
        /// The inner select picks ids, limited by TOP when given, and the outer COUNT(*) counts
        /// them, so a cap of 50 returns at most 50; {1} names both the table and the derived
        /// table's alias.
        /// </summary>
        private const string SqlForCountWithPermissionsCheck =
@"SELECT COUNT(*) 
FROM (SELECT {0} {1}.ID 
      FROM {2} {3}) {1}";

        private string GetSqlForCount(PermsType permissionType, int maxRecordsCount)
        {
            string rtTableName = this._innovatorDatabase.GetTableName(this._queryDataInfo.ItemType);
            string whereClause = string.Empty;
            string maxRecordsStatement = null;
            // Zero or a negative value means no cap: maxRecordsStatement stays null, which
            // string.Format writes as empty. A positive cap is added as a uniquely named integer
            // parameter to the query's parameter collection, so each call adds one more parameter.
            if (maxRecordsCount > 0)
            {
                string paramMaxRecordsName = this._innovatorDatabase.GetUniqueParameterName("MaxRecords", "max_records", this._queryDataInfo.DbCommandParameters);
                this._queryDataInfo.DbCommandParameters.Add(paramMaxRecordsName, InnovatorDataType.integer_, maxRecordsCount);
                maxRecordsStatement = string.Format(CultureInfo.InvariantCulture, "TOP ({0})", paramMaxRecordsName);
            }

            if (this._queryDataInfo.WhereConditions.Count > 0)
            {
                whereClause = " WHERE " + string.Join(" AND ", this._queryDataInfo.WhereConditions);
            }

            string permissionTypeName = null;
            // The can-get count passes a null permission type to the table statement provider;
            // only the warning count passes the warning parameter name.
            if (permissionType != PermsType.CanGet)
            {
                permissionTypeName = this._queryDataInfo.DbParamNmShowPermissionsWarning;
            }

            string rtFrom = this._tableStatementProvider.GetTableStatement(this._queryDataInfo.ItemType, this._queryDataInfo, permissionTypeName) + "\r\n" + string.Join(string.Empty, this._queryDataInfo.JoinStatements);
            return string.Format(CultureInfo.InvariantCulture, SqlForCountWithPermissionsCheck, maxRecordsStatement, rtTableName, rtFrom, whereClause);
        }
    }
}
