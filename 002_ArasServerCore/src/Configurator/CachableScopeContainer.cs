/*
 * Wraps a scope that a ScopeBuilderBase builds once, so it can sit in the server cache as an
 * ICacheable entry. GetInstance first checks that each item type name the builder depends on
 * resolves in the item type cache and is listed in ScopeCacheDependency's MorphaeRelatedIds. It
 * throws an ArgumentException naming every failing type, and only then builds the container.
 * Dependency GUIDs come from the builder, and the cache region is tied to the ScopeCacheDependency
 * item type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.IOME;

namespace Aras.Server.Core.Configurator
{
    internal class CachableScopeContainer : ICacheable
    {
        internal Scope Scope { get; private set; }

        private ScopeBuilderBase ScopeBuilder { get; set; }

        /// <summary>
        /// Private, so every instance goes through the GetInstance check; the scope is built here
        /// once and never rebuilt.
        /// </summary>
        private CachableScopeContainer(ScopeBuilderBase scopeBuilder)
        {
            this.ScopeBuilder = scopeBuilder;
            this.Scope = scopeBuilder.BuildScope();
        }

        internal static CacheItemTypeRegion GetItemTypeDependecies()
        {
            return new CacheItemTypeRegion { ItemTypes = new List<string>() { "ScopeCacheDependency" } };
        }

        /// <summary>
        /// A null id list becomes a new empty ArrayList, so the key is never null.
        /// </summary>
        internal static ArrayList GetKey(ArrayList ids)
        {
            return ids != null ? ids : new ArrayList();
        }

        public string[] GetGuidsItemDependsOn()
        {
            return ScopeBuilder.GetGuidsItemDependsOn();
        }

        internal static CachableScopeContainer GetInstance(ScopeBuilderBase builder, ICacheItemType cache)
        {
            ItemTypeInfo scopeItemTypeDependency = cache.GetItemType(CriteriaType.Name, "ScopeCacheDependency");
            List<string> itemTypeNamesWithInvalidPolyInfo = new List<string>();

            foreach (string itemTypeName in builder.GetItemTypeNamesItemDependsOn())
            {
                ItemTypeInfo itemType = cache.GetItemType(CriteriaType.Name, itemTypeName);

                // A name missing from the cache is reported the same way as one not related to
                // ScopeCacheDependency.
                if (itemType == null || !scopeItemTypeDependency.MorphaeRelatedIds.Contains(itemType.Id))
                {
                    itemTypeNamesWithInvalidPolyInfo.Add(itemTypeName);
                }
            }

            if (itemTypeNamesWithInvalidPolyInfo.Any())
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Item Types ('{0}') are not poly sources for ScopeCacheDependency", string.Join(@"', '", itemTypeNamesWithInvalidPolyInfo)));
            }

            return new CachableScopeContainer(builder);
        }        
    }
}
