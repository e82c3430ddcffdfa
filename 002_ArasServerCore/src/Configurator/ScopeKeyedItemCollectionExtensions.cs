/*
 * Extension methods that store and read solver state snapshots in a string-keyed object
 * collection, throwing ArgumentNullException when the collection itself is null.
 */
#nullable enable
using System;
using MinisatSolver.NET;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// This class is used for making mapping of solver states with scopes given from Core
    /// </summary>
    internal static class ScopeKeyedItemCollectionExtensions
    {
        internal static void AddOrUpdateSolverStateSnaphot(this IKeyedItemCollection<string, object> scopeKeyedItemCollection, string key, ISolverStateSnapshot snapshot)
        {
            if (scopeKeyedItemCollection == null)
            {
                throw new ArgumentNullException(nameof(scopeKeyedItemCollection));
            }

            // The snapshot is written through the collection's indexer under the given key.
            scopeKeyedItemCollection[key] = snapshot;
        }

        internal static bool TryGetSolverStateSnaphot(this IKeyedItemCollection<string, object> scopeKeyedItemCollection, string key, out ISolverStateSnapshot snapshot)
        {
            if (scopeKeyedItemCollection == null)
            {
                throw new ArgumentNullException(nameof(scopeKeyedItemCollection));
            }

            // The as-cast gives null when the stored value is not a snapshot, so such an entry
            // reports false just like a null value.
            snapshot = scopeKeyedItemCollection[key] as ISolverStateSnapshot;
            return snapshot != null;
        }
    }
}
