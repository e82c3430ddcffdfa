/*
 * Event data that carries the cache dependencies object given at construction.
 */
using System;
namespace Aras.Server.Core
{
    internal class DependenciesInitializedEventArgs : EventArgs
    {
        public ICacheDependencies Dependencies { get; }

        public DependenciesInitializedEventArgs(ICacheDependencies cacheDependencies)
        {
            Dependencies = cacheDependencies;
        }
    }
}
