using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    /// <summary>
    /// Maps the code of an Internal method, the full name of the class that implements it, to
    /// that class. A name that names no internal method gives null.
    /// </summary>
    internal class InternalMethodMap : IInternalMethodMap
    {
        private readonly Dictionary<string, Type> _types;

        internal InternalMethodMap(IEnumerable<Type> internalMethodTypes)
        {
            _types = internalMethodTypes.ToDictionary(t => t.FullName, StringComparer.Ordinal);
        }

        public Type GetMethodType(string name)
        {
            return name != null && _types.TryGetValue(name.Trim(), out var type) ? type : null;
        }
    }
}
