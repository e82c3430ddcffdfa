/*
 * Writes a tracking mode onto the items bound to a promoted state, reading the setting from the
 * "tracking_mode" field. The base handler supplies the setting, the source ids and the bound item
 * types. One parameterized SQL update runs per bound item type's table.
 */
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal class CmfTrackingModeHandler : CmfPromoteHandler
    {
        private readonly IDatabase _database;
        private readonly Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;

        public CmfTrackingModeHandler(
            ICacheItemType cacheItemType,
            IDatabase database,
            Server.Core.Abstractions.Internal.IErrorLookup errorLookup,
            Aras.IOM.IServerConnection serverConnection)
            : base(cacheItemType, serverConnection)
        {
            this._database = database;
            this._errorLookup = errorLookup;
        }

        protected override string GetSettingFieldName()
        {
            return "tracking_mode";
        }

        protected override void OnPromoteToStateWithSetting(string stateSetting, List<string> idlist, Dictionary<string, ItemTypeInfo> boundItemTypes)
        {
            InnovatorDatabase innovatorDB = _database.InnDatabase;

            // The match ignores case, but the Replace below removes only the exact "Force" text
            // wherever it occurs. For example, "ForceX" gives makeForce true and stores "X".
            bool makeForce = stateSetting.StartsWith("Force", System.StringComparison.OrdinalIgnoreCase);

            var itemCriteria = new ItemCriteria(_errorLookup, "SOURCE_ID", idlist);
            var sqlParams = new InnovatorDBCommandParameterCollection
        {
          itemCriteria,
          { "@tracking_mode", InnovatorDataType.list_, stateSetting.Replace("Force", string.Empty) },
          { "@force_life_cycle_value", InnovatorDataType.boolean_, makeForce }
        };
            // The same parameter collection is reused for every table. Unless the update is
            // forced, a row whose current mode begins with "Hard" (charindex returns 1) keeps its
            // value; every other row takes the new mode.
            foreach (ItemTypeInfo itemType in boundItemTypes.Values)
            {
                innovatorDB.ExecuteSQL(
                    $@"update innovator.{innovatorDB.GetTableName(itemType)} set
              [TRACKING_MODE] = case when @force_life_cycle_value = 'F' and charindex('Hard', [TRACKING_MODE]) = 1 then [TRACKING_MODE] else @tracking_mode end
            where ({itemCriteria.SqlClause})",
                    sqlParams);
            }
        }
    }
}
