/*
 * Loads a History Template together with the ids and names of its related History Actions, using
 * one joined query that gives one row per action. The constructor reads the template's flags and
 * id from the first row, then walks every row and collects the actions into two parallel lists.
 * ActionIDIfRelated then maps an action name to its id, ignoring case. The dependency covers all
 * three item types in the join, while GetGuidsItemDependsOn reports only the template id.
 */
using System;
using Aras.IOME;
using Aras.VisualBasic.CompilerServices;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

using Aras.Server.Core.Abstractions.Internal;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    #region . Classes .

    [Serializable]           
    internal class HistoryTemplateInfo: ICacheable
    {
        #region . Constructors .

        private readonly string _id;
        /// <summary>
        /// _actionIds and _actionNames are filled together, so index i in one list always matches
        /// index i in the other.
        /// </summary>
        private readonly List<string> _actionIds = new System.Collections.Generic.List<string>();
        private readonly List<string> _actionNames = new System.Collections.Generic.List<string>();

        private HistoryTemplateInfo(IInnovatorDataSet rs)
        {
            // The template flags are read before the loop, from the first row; every row of the
            // join belongs to the same template.
            this.PropertyHistory = Conversions.ToBoolean(rs["t_property_history", false]);
            this.ShowItemKeyedNames = Conversions.ToBoolean(rs["t_show_item_keyed_names", false]);
            this._id = rs.GetValue<string>("t_id") ?? string.Empty;
            while (!rs.Eof)
            {
                string actionId = rs.GetValue<string>("a_id") ?? string.Empty;
                // With the LEFT JOINs, a template with no actions returns one row whose action
                // columns are null; that row is skipped, so both lists stay empty.
                if (!string.IsNullOrEmpty(actionId))
                {
                    _actionIds.Add(actionId);
                    // Names are stored lowercased with the invariant culture, which lets
                    // ActionIDIfRelated match them regardless of case.
                    _actionNames.Add((rs.GetValue<string>("a_name") ?? string.Empty).ToLower(CultureInfo.InvariantCulture));
                }
                rs.MoveNext();
            }
        }

        #endregion

        #region . Fields .

        internal bool PropertyHistory { get; }
        internal bool ShowItemKeyedNames { get; }

        #endregion

        #region . Methods .

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            { 
                "History Template",
                "History Template Action",
                "History Action"
            });
        }

        internal static ArrayList GetKey(string id)
        {
            return new ArrayList(3)
            {
                "GetHistoryTemplateInfo",
                id
            };
        }

        internal static HistoryTemplateInfo GetInstance(string id, IErrorLookup iErrorLookup, IInnovatorDatabase connection, bool isShowItemKeyedNamesPropertyExists)
        {
            // When isShowItemKeyedNamesPropertyExists is false, the column is filled with the
            // literal '1', so the constructor can read t_show_item_keyed_names either way.
            string SQL = @"SELECT [ht].[id]               [t_id],        [ht].[property_history] [t_property_history], " + (isShowItemKeyedNamesPropertyExists ? "[ht].[show_item_keyed_names]" : "'1'") + @" [t_show_item_keyed_names],        [ha].[id]               [a_id],        [ha].[name]             [a_name] FROM [HISTORY_TEMPLATE] AS [ht] " + connection.GetIsolationLevelSqlHintsForCacheQueries() + @"       LEFT JOIN [HISTORY_TEMPLATE_ACTION] AS [hta] " + connection.GetIsolationLevelSqlHintsForCacheQueries() + @"         ON [ht].[id] = [hta].[source_id]        LEFT JOIN [HISTORY_ACTION] AS [ha] " + connection.GetIsolationLevelSqlHintsForCacheQueries() + @"         ON [hta].[related_id] = [ha].[id] WHERE  [ht].[id] = @id ";

            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@id", InnovatorDataType.undefined, id);

            var rs = connection.ExecuteSelectCommand(SQL, parameters);

            // Because the joins are LEFT JOINs, an empty result means that no template row exists;
            // it does not mean the template has no actions.
            if (rs.Eof)
            {
                throw ItemNotFoundException.Create(iErrorLookup, new FailedItemDetails("History Template", CriteriaType.Id, id));
            }
            return new HistoryTemplateInfo(rs);
        }

        internal string ActionIDIfRelated(string historableActionName)
        {
            string result = string.Empty;
            // Example: names ["add","delete"] and ids ["A1","D1"]; "Delete" becomes "delete",
            // found at index 1, so the result is "D1". An unknown name returns an empty string,
            // and when names repeat, the first match wins.
            int positionFound = _actionNames.IndexOf(historableActionName.ToLower(CultureInfo.InvariantCulture));
            if (positionFound > -1)
            {
                result = _actionIds[positionFound];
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
            // Only the template id is listed; the action row ids are not included.
            return new string[]{_id};
        }

        #endregion
    }
}
#endregion
