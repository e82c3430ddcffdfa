/*
 * Flags for select functions; AnyValue | IsNotNull gives 3.
 */
using System;

namespace Aras.Server.Core
{
    [Flags]
    internal enum SelectFunctions
    {
        NotDefined = 0,
        AnyValue = 1,
        IsNotNull = 2
    }
}
