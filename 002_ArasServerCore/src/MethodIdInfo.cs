/*
 * Caches the id of the current METHOD row with a given name, keyed by that name, within a
 * dependency region that covers Method items.
 */
namespace Aras.Server.Core {
    using System;
    using System.Collections;
    using Aras.IOME;
    using Aras.Server.Core.Abstractions.Internal;

    [Serializable]
    internal class MethodIdInfo : ICacheable {
        internal string Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies() {
            return new CacheItemTypeRegion(new[] { "Method" });
        }

        internal static ArrayList GetKey(string name) {
            var alKey = new ArrayList(4);
            alKey.Add("GetMethodIDByNameFromCache");
            alKey.Add(name);

            return alKey;
        }

        /// <summary>
        /// Only rows with is_current set are matched. When there is no match, or the id is null,
        /// Value is an empty string, and that empty result is returned for caching as well.
        /// </summary>
        internal static MethodIdInfo GetInstance(string name, IInnovatorDatabase connection) {
            string sql = "SELECT [ID] FROM [METHOD]"
                                    + connection.GetIsolationLevelSqlHintsForCacheQueries()
                                    + "WHERE [NAME] = @name AND is_current = @is_current ";

            var arrParams = new InnovatorDBCommandParameterCollection {
                            { "@name", InnovatorDataType.string_, name },
                            { "@is_current", InnovatorDataType.boolean_, "1" }
                         };
            var dataSet = connection.ExecuteSelectCommand(sql, arrParams);

            return new MethodIdInfo {
                Value = dataSet.Eof ? string.Empty : dataSet.GetValue<string>("id") ?? string.Empty
            };
        }

        /// <summary>
        /// The dependency is Value itself, which is empty when no method was found.
        /// </summary>
        public string[] GetGuidsItemDependsOn() {
            return new[] { Value };
        }
    }
}
