/*
 * Select flags; there is no zero member, so default is unnamed.
 */
using System;

namespace Aras.Server.Core
{
    [Flags]
    internal enum XPropertySelectFlags
    {
        Value = 1,
        Explicit = 2,
        DefinedAs = 4,
        PermissionId = 8
    }
}
