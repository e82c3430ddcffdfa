/*
 * Resolves an ItemType name to its id and wraps that id so it can be cached under a key built from
 * the name. GetInstance runs a parameterized select on ITEMTYPE and returns null when no ItemType
 * has that name, so callers must handle a null result. The dependency covers the "ItemType" item
 * type without a region id, and GetGuidsItemDependsOn returns the resolved id.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    #region . Cache related .

    [Serializable]
           
    internal class ItemTypeIdInfo : ICacheable
    {
        #region . Methods .

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            {
                "ItemType"
            });
        }

        internal static ArrayList GetKey(string name)
        {
            return new ArrayList(3)
            {
                "GetItemTypeId",
                name
            };
        }

        internal static ItemTypeIdInfo GetInstance(string name, IInnovatorDatabase connection)
        {
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@name", InnovatorDataType.string_, name);

            // The name is bound through @name, and the isolation hint is inserted where the format
            // string has {0}.
            IInnovatorDataSet rs = connection.ExecuteSelectCommand(string.Format(CultureInfo.InvariantCulture, @"SELECT [ID] FROM [ITEMTYPE] {0} WHERE [NAME] = @name", connection.GetIsolationLevelSqlHintsForCacheQueries()), parameters);

            if (rs.Eof)
            {
                // A missing ItemType gives null here instead of an exception.
                return null;
            }

            // Only the id column of the current row is kept.
            return new ItemTypeIdInfo
            {
                Value = rs.GetValue<string>("id")
            };
        }

        #endregion

        #region . Properties .

        internal string Value { get; set; }

        /// <summary>
        /// Expose list of item ids, this item is dependent on
        /// </summary>
        /// <returns>Related ids</returns>
        /// <remarks>Implementation of ICacheable interface</remarks>
        public string[] GetGuidsItemDependsOn()
        {
            // Returns a one-element array holding Value.
            return new[] { Value };
        }

        #endregion
    }

    #endregion
}
