/*
 * Loads every row of the FEATURE_LICENSE table into a read-only list of FeatureLicenseInfo objects
 * that can be held in a cache. GetInstance runs one unfiltered select and maps each row to an
 * entry. GetKey and GetItemTypeDependencies return a fixed key and the "Feature License" item type
 * with a region id; a change to that type marks the cached list stale. GetGuidsItemDependsOn
 * reports the ids of the rows that were loaded.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    #region .  Classes .

    internal class FeatureLicenseList : System.Collections.ObjectModel.ReadOnlyCollection<FeatureLicenseInfo>, ICacheable
    {
        #region . Fields .

        /// <summary>
        /// The same id is placed in both the cache key and the dependency region, which ties the
        /// cached list to that region.
        /// </summary>
        internal const string RegionId = "28AAAF3A17AC491F82490B142D704815";

        #endregion

        #region . Constructors .

        public FeatureLicenseList(IList<FeatureLicenseInfo> list) : base(list)
        {
        }

        #endregion

        #region . Properties .

        public string[] GetGuidsItemDependsOn()
        {
            // Returns one id per loaded license, in list order; an empty table gives an empty
            // array.
            return this.Select(item => item.Id).ToArray();
        }

        #endregion

        #region . Methods .

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            { 
                "Feature License"
            }, RegionId);
        }

        /// <summary>
        /// The key has no parameters, so every caller shares a single cached list.
        /// </summary>
        internal static System.Collections.ArrayList GetKey()
        {
            return new System.Collections.ArrayList(3)
            {
                "GetFeatureLicenseList", 
                RegionId
            };
        }

        internal static FeatureLicenseList GetInstance(InnovatorDatabase connection)
        {
            List<FeatureLicenseInfo> licenseStorage = new System.Collections.Generic.List<FeatureLicenseInfo>();
            string sql = @"
SELECT [id], [feature], [framework_license_key], [license_data], [activation_key]
FROM [FEATURE_LICENSE] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + " ";
            // The constructor arguments are in a different order from the selected columns: id,
            // activation_key, feature, framework_license_key, license_data.
            licenseStorage.AddRange(connection.ExecuteSelectCommand(sql)
                .Enumerate()
                .Select(rs => new FeatureLicenseInfo(rs.GetValue<string>("id"), rs.GetValue<string>("activation_key"), rs.GetValue<string>("feature"), rs.GetValue<string>("framework_license_key"), rs.GetValue<string>("license_data"))));

            return new FeatureLicenseList(licenseStorage);
        }

#pragma warning restore

        #endregion
    }

    #endregion
}
