using System.Collections;
using System.Collections.Generic;
using Aras.IOM;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Base class-provider of extensibility for building a custom scope.Current functionality allows to override scope building for custom items via DependentGuidForCaching.
    /// </summary>
    public abstract class ScopeBuilderBase
    {
        /// <summary>
        /// Scope Item for building.
        /// </summary>
        public Item ScopeItem { get; set; }
        /// <summary>
        /// Currently operating IOM connection.
        /// Feel free to use.
        /// </summary>
        public IServerConnection IomConnection { get; private set; }

        /// <summary>
        /// Init method. Used by the server method logic to initialize the class instantiation.
        /// </summary>
        public void Init(Item scopeItem, IServerConnection iomConnection)
        {
            // Init exists instead of a constructor argument so implementations keep a
            // parameterless constructor, and both properties stay unset until it runs.
            ScopeItem = scopeItem;
            IomConnection = iomConnection;
        }

        /// <summary>
        /// Method that allows to define the main building logic of a scope for custom items. Must be overriden in an implementation.
        /// </summary>
        /// <returns>An implementation constructed scope</returns>
        public abstract Scope BuildScope();
        /// <summary>
        /// Method that allows to define dependent guids for caching
        /// </summary>
        /// <returns>An implementation dependent guids</returns>
        public abstract string[] GetGuidsItemDependsOn();
        /// <summary>
        /// Method that allows to define dependent item types for caching
        /// </summary>
        /// <returns>An implementation item type names</returns>
        public abstract List<string> GetItemTypeNamesItemDependsOn();
        /// <summary>
        /// Method that allows to define custom key for caching
        /// </summary>
        /// <returns>An implementation custom key</returns>
        public abstract ArrayList GetCustomKey();
    }
}
