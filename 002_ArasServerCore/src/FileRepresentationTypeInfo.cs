using System;
using Aras.IOME;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using Aras.VisualBasic.CompilerServices;
using Aras.Server.Core.Abstractions.Internal;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    #region . Classes .

    /// <summary>
    /// Cached view of one fr_RepresentationType row with its supported file type ids and allowed
    /// characteristic ids.
    /// </summary>
    [Serializable]           
    internal class FileRepresentationTypeInfo: ICacheable
    {
        #region . Fields .

        private readonly List<string> _idsToUpdate;
        private const string FileRepresentationTypeInfoCacheId = "11A7C595B8F4478AA4A42726C8F517F0";

        #endregion

        #region .  Constructors .

        /// <summary>
        /// Both related lists are loaded here, after Id is set, because their queries filter on Id
        /// and add relationship ids to the dependency list.
        /// </summary>
        internal FileRepresentationTypeInfo(IInnovatorDataSet rs, IInnovatorDatabase connection)
        {
            this.Id = rs.GetValue<string>("ID") ?? string.Empty;
            // A missing IS_ACTIVE value falls back to 0, so only a stored 1 makes the type active.
            int isActiveValue = Conversions.ToInteger(rs["IS_ACTIVE", 0]);
            this.IsActive = isActiveValue == 1;
            this.SourceId = rs.GetValue<string>("SOURCE_ID") ?? String.Empty;
            this._idsToUpdate = new List<string>();
            // The type's own id comes first in the dependency list; relationship row ids are
            // appended by the related list queries.
            this._idsToUpdate.Add(this.Id);

            this.SupportFileTypeIds = this.GetSupportedFileTypeIds(connection);
            this.AllowedXPropertyIds = this.GetAllowedXPropertyIds(connection);
        }

        #endregion

        #region . Properties .

        internal string Id { get; private set; }
        internal string SourceId { get; private set; }
        internal bool IsActive { get; private set; }
        internal string[] SupportFileTypeIds { get; }
        internal string[] AllowedXPropertyIds { get; }

        #endregion

        #region . Methods .

        private string[] GetSupportedFileTypeIds(IInnovatorDatabase connection)
        {
            return GetRelatedListFromTable(connection, "FR_SUPPORTEDFILETYPE");
        }

        private string[] GetAllowedXPropertyIds(IInnovatorDatabase connection)
        {
            return GetRelatedListFromTable(connection, "FR_REPTYPE_CHARACTERISTIC");
        }
        
        /// <summary>
        /// Returns RELATED_ID for each relationship row whose SOURCE_ID is this Id, and records
        /// each relationship row id as a dependency. The array is sized from RowsNumber, so that
        /// count must match the rows read.
        /// </summary>
        private string[] GetRelatedListFromTable(IInnovatorDatabase connection, String tableName)
        {
            string SQL_SELECT = "SELECT \t[ID],\t[RELATED_ID] FROM {0} WHERE [SOURCE_ID] = @source_id";

            // Only the table name is formatted into the text; the source id is passed as a
            // parameter.
            SQL_SELECT = string.Format(CultureInfo.InvariantCulture, SQL_SELECT, connection.GetTableName(tableName));

            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@source_id", InnovatorDataType.string_, this.Id);

            string[] result;

            using (IInnovatorDataSet rs = connection.ExecuteSelectCommand(SQL_SELECT, parameters))
            {
                result = new string[rs.RowsNumber];
                int i = 0;

                while (!rs.Eof)
                {
                    // Add the relationship id to the update list,
                    // so that changes to the relationship row invalidate this instance.
                    string relationshipId = rs.GetValue<string>("ID") ?? string.Empty;
                    _idsToUpdate.Add(relationshipId);

                    string relatedId = rs.GetValue<string>("RELATED_ID") ?? string.Empty;
                    result[i] = relatedId;

                    checked
                    {
                        i += 1;
                    }
                    rs.MoveNext();
                }
            }

            return result;
        }

        /// <summary>
        /// Expose list of item ids, this item is dependent on
        /// </summary>
        /// <returns>Related ids</returns>
        /// <remarks>Implementation of ICacheable interface</remarks>
        public string[] GetGuidsItemDependsOn()
        {
            return _idsToUpdate.ToArray();
        }

        /// <summary>
        /// Expose all item types and region id this object depends on.
        /// This method is used to determine what changes can lead to stale data in this object
        /// <remarks>Implementation of ICacheable interface</remarks>
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            // Changes to the representation type or either relationship type can make this object
            // stale.
            return new CacheItemTypeRegion(new[]
            { 
                "fr_RepresentationType",
                "fr_SupportedFileType",
                "fr_RepType_Characteristic"
            }, FileRepresentationTypeInfoCacheId);
        }

        /// <summary>
        /// Get cache key corresponding to fr_RepresentationType record with provided Id
        /// </summary>
        /// <param name="frRepTypeId">Value indicating what id to obtain key for</param>
        /// <returns>Key which identified FileRepresentationTypeInfo object in cache</returns>
        internal static ArrayList GetKey(string frRepTypeId)
        {
            return new ArrayList
            {
                "GetFileRepresentationTypeInfo", 
                frRepTypeId,
                FileRepresentationTypeInfoCacheId // FileRepresentationTypeInfoCacheId to make sure cache items are removed on KillCache
            };
        }

        /// <summary>
        /// Create FileRepresentationTypeInfo object from database
        /// </summary>
        internal static FileRepresentationTypeInfo GetInstance(string frRepTypeId, IInnovatorDatabase connection, IErrorLookup errorLookup)
        {
            // {0} is the table name and {1} the cache isolation hints, placed right after the
            // table.
            const string SQL_SELECT = "SELECT \t[ID],\t[SOURCE_ID],\t[IS_ACTIVE] FROM " +
            @"{0}{1} WHERE [ID] = @id";

            string sql = string.Format(CultureInfo.InvariantCulture, SQL_SELECT, connection.GetTableName("FR_REPRESENTATIONTYPE"), connection.GetIsolationLevelSqlHintsForCacheQueries());

            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@id", InnovatorDataType.string_, frRepTypeId);
            using (IInnovatorDataSet rs = connection.ExecuteSelectCommand(sql, parameters))
            {
                // An unknown id raises ItemNotFoundException instead of caching an empty object.
                if (rs.Eof)
                {
                    throw ItemNotFoundException.Create(errorLookup, new FailedItemDetails("fr_RepresentationType", CriteriaType.Id, frRepTypeId));
                }

                return new FileRepresentationTypeInfo(rs, connection);
            }
        }

        #endregion
    }

    #endregion
}
