/*
 * Internal name-to-value store contract; Scope implements it explicitly, so its members are
 * reachable only through this interface and only within the assembly.
 */
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
    internal interface IKeyedItemCollection<TKey, TValue>
    {
        int Count { get; }
        IEnumerable<TKey> Keys { get; }

        TValue this[TKey name] { get; set; }

        void Clear();
        bool Remove(TKey name);
    }
}
