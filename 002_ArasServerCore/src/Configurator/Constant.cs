/*
 * Wraps one value whose type parameter is limited at run time to Int32, string or DateTime. The
 * parameterless constructor checks typeof(T) against a static list and throws
 * InvalidOperationException for any other type. The value constructor chains to it, so both ways
 * of building an instance are checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    public class Constant<T>
    {
        private static readonly List<Type> AcceptableTypes = new List<Type>
                                                                 {
                                                                     typeof(Int32),
                                                                     typeof(string),
                                                                     typeof(DateTime)
                                                                 };

        private static readonly string AcceptableTypeNamesJoined = string.Join(", ", AcceptableTypes.Select(x => x.Name));

        public T Value { get; set; }

        public Type ValueType
        {
            get
            {
                return typeof(T);
            }
        }

        public Constant()
        {
            // The check runs on every construction, so Constant<bool> compiles but throws as soon
            // as it is created.
            if (!AcceptableTypes.Contains(typeof(T)))
            {
                throw new InvalidOperationException($"Type can be {AcceptableTypeNamesJoined} only");
            }
        }

        public Constant(T value)
            : this()
        {
            Value = value;
        }
    }
}
