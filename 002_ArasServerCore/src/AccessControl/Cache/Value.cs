/*
 * Checks that a value to be cached is not null and returns it unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal class Value
    {
        public static object Get([NotNull] object value)
        {
            // The result of Ensure is ignored; only its exception matters.
            Ensure(value);
            return value;
        }

        private static object Ensure(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            return value;
        }
    }
}
