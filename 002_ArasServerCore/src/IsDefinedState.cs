/*
 * Flags; Explicit | ImplicitFromXClass gives 0x03, defined both ways.
 */
using System;

namespace Aras.Server.Core
{
    [Flags]
    internal enum IsDefinedState
    {
        NotDefined = 0x00,
        Explicit = 0x01,
        ImplicitFromXClass = 0x02
    }
}
