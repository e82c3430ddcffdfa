/*
 * Caches the name, id and modified date of every life cycle state as MetaDataDate entries. The
 * entry is tied to the Life Cycle State item type and a fixed region id that also appears in the
 * cache key. GetInstance packs the hinted query's rows with CacheHelper.PackItemsMetadata.
 * GetMaxModified reuses the same select without hints as a subquery and takes its overall maximum
 * date, paired with a fixed label.
 */
using System.Collections;
using System.Collections.Generic;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [System.Serializable()]
    internal class LifeCycleStateDates : Aras.IOME.ICacheable
    {
        private const string TypeCacheLifeCycleStateDatesId = "03E9AA0CD9C64E678D0B2AD478A8BF85";

        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new string[] { "Life Cycle State" }, TypeCacheLifeCycleStateDatesId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList { "LifeCycleStateDates", TypeCacheLifeCycleStateDatesId };
        }

        internal static LifeCycleStateDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new LifeCycleStateDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSql(iInnovatorDatabase), GetParams()))
            };
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new string[0];
        }

        /// <summary>
        /// GetSql aliases modified_on as maxModon, so this outer MAX can refer to that name. Each
        /// inner row carries its own date with no grouping, so the result is the newest state date,
        /// or NULL when there are no states.
        /// </summary>
        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            return "SELECT max(res.maxModon), 'LifeCycleStates' from (" + GetSql(innovatorDatabase, false) + ") as res";
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            return "SELECT name, id, modified_on maxModon FROM innovator.Life_Cycle_State" + (useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) : string.Empty);
        }

        internal static Aras.Server.Core.InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }
    }
}
