/*
 * Reads ids from the database for file-container upkeep. One query finds Morphae rows whose source
 * is the FileContainerItems item type and whose related_id is one of the given item type ids. The
 * other lists every row id in one item type's table. Both copy the result set row by row into an
 * array and return an empty array when there are no rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Files
{
    internal class FileContainerItemsDataLayer : IFileContainerItemsDataLayer
    {
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly ICacheItemType _cacheItemType;

        public FileContainerItemsDataLayer(IDatabase database, IErrorLookup errorLookup, ICacheItemType cacheItemType)
        {
            _database = database;
            _errorLookup = errorLookup;
            _cacheItemType = cacheItemType;
        }

        public string[] GetFileContainerItemsMorphaeIds(IReadOnlyList<string> relatedItemTypeIds)
        {
            // ItemCriteria turns the id list into a SQL clause, and the parameter collection built
            // from it supplies that clause's parameters before @source_id is added.
            ItemCriteria criteria = new ItemCriteria(_errorLookup, "related_id", relatedItemTypeIds.ToArray());
            string sql =
                @" SELECT id " +
                @" FROM " + _database.InnDatabase.GetTableName("Morphae") +
                @" WHERE source_id = @source_id AND " + criteria.SqlClause;
            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection(criteria);
            parameters.Add("@source_id", InnovatorDataType.item_, CommonFileMethods.SpecialItemTypes["FileContainerItems"]);

            IInnovatorDataSet dataSet = _database.InnDatabase.ExecuteSelectCommand(sql, parameters);
            if (dataSet.Eof)
            {
                return Array.Empty<string>();
            }

            // The array is sized from RowsNumber, and each pass reads the current row's id and
            // then advances, so for three rows the cursor moves past rows 0, 1 and 2.
            string[] morphaIdsToRemove = new string[dataSet.RowsNumber];
            for (int i = 0; i < dataSet.RowsNumber; i++)
            {
                morphaIdsToRemove[i] = (string)dataSet["id"];
                dataSet.MoveNext();
            }

            return morphaIdsToRemove;
        }

        public string[] GetInstancesOfItemType(string itemTypeId)
        {
            var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
            // The table name comes from the cached item type and the query has no filter, so every
            // instance id of that type is returned.
            string sql = "SELECT id FROM " + _database.InnDatabase.GetTableName(itemType);
            var dataSet = _database.InnDatabase.ExecuteSelectCommand(sql);
            if (!dataSet.Eof)
            {
                string[] composedFileIds = new string[dataSet.RowsNumber];
                for (int i = 0; i < dataSet.RowsNumber; i++)
                {
                    composedFileIds[i] = (string)dataSet["id"];
                    dataSet.MoveNext();
                }

                return composedFileIds;
            }

            return Array.Empty<string>();
        }
    }
}
