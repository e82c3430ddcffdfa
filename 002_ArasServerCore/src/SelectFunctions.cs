using System;

namespace Aras.Server.Core
{
    /// <summary>
    /// Flags for select functions; they can be combined.
    /// </summary>
    [Flags]
    internal enum SelectFunctions
    {
        AnyValue = 1,
        IsNotNull = 2
    }
}
