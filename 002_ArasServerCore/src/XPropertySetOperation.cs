/*
 * Flags for what to set; Value | Explicit | Permission_Id gives 7.
 */
using System;

namespace Aras.Server.Core
{
    [Flags]
    internal enum XPropertySetOperation
    {
        None = 0,
        Value = 1,
        Explicit = 2,
        Permission_Id = 4
    }
}
