using System.Collections;
using System.Collections.Generic;
using Aras.IOM;
using System.Linq;
using System.Security.Authentication.ExtendedProtection;
using Aras.Server.Core;


namespace Aras.Server.Core.Configurator
{
   /// <summary>
   /// Base class to be used either in <see cref="Scope.GetExactScopeAwareStructure"/> or <see cref="ScopeCacheService.SetCache"/> methods to build scope structure from scratch.
   /// </summary>
   /// <remarks>For way 1 see <see cref="GetScopeStructureOutputBase"/>. For way 2 <seealso cref="Scope.GetScopeStructure"/>.
   /// Solution will be extending this class once and using it in Scope class and ScopeCacheService class. But to use it in ScopeCacheService.SetCache
   /// you must submit the fact of ids cache dependence. It's shown in method <see cref="GetItemTypeNamesItemDependsOn"/>
   /// Without notifying AS the structure will be built but never will be ready until you change some scope in Environments in UI.</remarks>
   public abstract class ScopeBuilderBase
   {
      /// <summary>
      /// Both values are set by Init, which must be called before the builder is used.
      /// </summary>
      public Item ScopeItem { get; set; }
      public IServerConnection IomConnection { get; private set; }

      public void Init(Item scopeItem, IServerConnection iomConnection)
      {
         ScopeItem = scopeItem;
         IomConnection = iomConnection;
      }
      /// <summary>
      /// Called in <see cref="Scope.GetExactScopeAwareStructure"/> or in <see cref="ScopeCacheService.SetCache"/> methods.
      /// Method to be overridden in inherited classes.
      /// AS contains caches objects along with object ids. By calling <see cref="CacheItemType.Touch(string)"/> or <see cref="CacheItemType.Touch(string[])"/>
      /// objects <see cref="ItemType"/> ids will be updated in cache. That means all objects that depend on these item types are treated as old ones
      /// and will updated after touch them. That's essentially why scope support module exists in AS. In real life you come up
      /// with ItemType (or its relationship) or list of them that correspond to your scope structure.
      /// </summary>
      /// <remarks>Only ItemTypes are cached as scope item names following in 14.0. Don't use item types names with dash "-".
      /// Must pay attention about actual morphae of item type that can differ with its Name in db.
      /// <seealso cref="Scope.Update(string, IServerConnection)"/></remarks>
      abstract public string[] GetGuidsItemDependsOn();
      /// <summary>
      /// Each name must be an item type whose Id is among the poly sources of ScopeCacheDependency,
      /// or GetInstance throws.
      /// </summary>
      abstract public List<string> GetItemTypeNamesItemDependsOn();
      /// <summary>
      /// Called once, when the container is constructed.
      /// </summary>
      abstract public Scope BuildScope();
      /// <summary>
      /// To be used to cache Scope. ServerContext may not be able to cache object if it's context is user depended,
      /// for example it has "scopes" header in it.
      /// You can submit "custom key" that helps to cache object even in user depend context. To cache <see cref="CacheServiceBase.SetCache"/>
      /// (i.e. "custom keys") string list of cache keys will used to define cache key by <see cref="CacheServiceBase.GetItemKey"/>.
      /// </summary>
      abstract public ArrayList GetCustomKey();
   }

   /// <summary>
   /// Class that responds for scope structure building and caching.
   /// ASL forces to separate into 2 objects: <see cref="Scope"/> and <see cref="Scope"/>. The latter is cached and contains structure and ids only
   /// until exhausts their cache life time and is rebuilt again by some subscriber. <see cref="CacheableScopeContainer.ScopeBuilder"/> builds scope and containes to cache
   /// it's holder <see cref="CacheableScopeContainer"/>.
   /// </summary>
   /// <remarks>Cache and caching refers only to Method level of caching. In general ancor is ScopeItem Api.
   /// If you will search for API reference <seealso cref="CacheableScopeContainer.GetKey"/> you will not find any usage of it. The thing is that
   /// for the time being ancor object is Method (AML) but <see cref="Message.API"/> is planned to be used.
   /// <see cref="CacheableScopeContainer.GetItemTypeDependencies"/> is working as place to declare dependency items and used in similar way
   /// as method cache does.</remarks>
   internal class CacheableScopeContainer : Aras.IOME.ICacheable
   {
      internal Scope Scope { get; }
      private ScopeBuilderBase ScopeBuilder { get; }
      /// <summary>
      /// Private so that instances come only through GetInstance, which checks the dependencies
      /// first.
      /// </summary>
      private CacheableScopeContainer(ScopeBuilderBase scopeBuilder)
      {
         ScopeBuilder = scopeBuilder;
         // The scope is built at construction time, not on first access.
         Scope = scopeBuilder.BuildScope();
      }

      internal static CacheItemTypeRegion GetItemTypeDependencies()
      {
         // Cache entries depend on the ScopeCacheDependency item type, so touching it makes cached
         // scopes stale.
         return new CacheItemTypeRegion(new[] { "ScopeCacheDependency" });
      }
      internal static ArrayList GetKey(ArrayList ids)
      {
         // A null key list becomes an empty list.
         return ids ?? new ArrayList();
      }
      public string[] GetGuidsItemDependsOn()
      {
         return ScopeBuilder.GetGuidsItemDependsOn();
      }
      
      /// <summary>
      /// Called in method <see cref="CacheAdmin.Get"/>, that is called in our case from ScopeCacheService.SetCache
      /// </summary>
      /// <param name="builder"> Class instance to do job. That class must derive <see cref="ScopeBuilderBase"/> to custom structure by case.</param>
      internal static CacheableScopeContainer GetInstance(ScopeBuilderBase builder, ICacheItemType cache)
      {
         // Every dependency name is checked against the item type ids that ScopeCacheDependency
         // lists as its morphae.
         var cdidt = cache.GetItemType(CriteriaType.Name, "ScopeCacheDependency");
         List<string> wrongnames = new List<string>();
         foreach (var name in builder.GetItemTypeNamesItemDependsOn())
         {
            ItemTypeInfo ii = cache.GetItemType(CriteriaType.Name, name);
            if (ii == null || !cdidt.MorphaeRelatedIds.Contains(ii.Id))
            {
               // A name is rejected when it is unknown to the cache or not listed as a morphae.
               wrongnames.Add(name);
            }
         };

         // All rejected names are reported together before the scope is built.
         if (wrongnames.Any())
	         throw new System.ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Item Types ('{0}') are not poly sources for ScopeCacheDependency", string.Join("', '", wrongnames)));

         return new CacheableScopeContainer(builder);
      }
   }
}
