/*
 * Sets the resolution mode column on the tables of bound item types, for rows whose SOURCE_ID is
 * in the given list. It is a promote handler whose state setting comes from the field named here.
 * A setting that starts with "Force" overwrites every matching row. Otherwise, rows whose current
 * value starts with "Hard" keep that value.
 */
using System;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal class CmfResolutionModeHandler : CmfPromoteHandler
    {
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;

        public CmfResolutionModeHandler(ICacheItemType cacheItemType, IDatabase database, IErrorLookup errorLookup, IServerConnection serverConnection)
            : base(cacheItemType, serverConnection)
        {
            _database = database;
            _errorLookup = errorLookup;
        }

        /// <summary>
        /// Name of the setting field this handler supplies to its base class.
        /// </summary>
        protected override string GetSettingFieldName()
        {
            return "resolution_mode";
        }

        protected override void OnPromoteToStateWithSetting(string stateSetting, List<string> idlist, Dictionary<string, ItemTypeInfo> boundItemTypes)
        {
            var innDatabase = _database.InnDatabase;
            // The prefix test ignores case. The value written has "Force" removed, so a setting
            // "ForceX" sets the force flag and writes "X".
            bool isForceLifecycle = stateSetting.StartsWith("Force", StringComparison.OrdinalIgnoreCase);
            ItemCriteria criteria = new ItemCriteria(_errorLookup, "SOURCE_ID", idlist);

            InnovatorDBCommandParameterCollection sqlParameters = new InnovatorDBCommandParameterCollection
            {
                criteria,
                { "@resolution_mode", InnovatorDataType.list_, stateSetting.Replace("Force", string.Empty) },
                { "@force_life_cycle_value", InnovatorDataType.boolean_, isForceLifecycle }
            };
            
            // Runs one UPDATE per bound item type table. Every statement shares the same
            // parameters and the SOURCE_ID criteria clause built from idlist.
            foreach (var boundIT in boundItemTypes.Values)
            {
                innDatabase.ExecuteSQL("update innovator." + innDatabase.GetTableName(boundIT) +
                    // Case should not update this column if a @force_life_cycle_value is not set and value in the table starts the Hard.
                    " set [RESOLUTION_MODE] = case when @force_life_cycle_value = 'F' and charindex('Hard', [RESOLUTION_MODE]) = 1 then [RESOLUTION_MODE] else @resolution_mode end where (" + criteria.SqlClause + ")"
                    , sqlParameters);
            }
        }
    }
}
