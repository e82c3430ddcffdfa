/*
 * Serializable cache entry recording whether a view exists, with static helpers for building its
 * cache key and its item-type dependencies.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.CheckViewExistence
{
    [Serializable]
    internal class ViewExistenceCache : ICacheable
    {
        public ViewExistenceCache(bool isViewExists)
        {
            IsViewExists = isViewExists;
        }

        public bool IsViewExists { get; }

        public static ArrayList GetKey(string viewName)
        {
            // The key is a fixed prefix plus the view name, so each view name gets its own entry.
            return new ArrayList(2) { "GetInBasketViewExistenceCache", viewName };
        }

        public static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion
            {
                ItemTypes = new List<string> { "InBasketViewExistenceCache" }
            };
        }

        /// <summary>
        /// An empty array is returned, so the entry is tied to no specific item id.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            return Array.Empty<string>();
        }
    }
}
