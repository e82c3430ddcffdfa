/*
 * Comparison operators of a term; power-of-two values let them combine as flags.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    [Flags]
    public enum TermOperator
    {
        Equal = 1,
        GreaterThanOrEqual = 2,
        LessThanOrEqual = 4
    }
}
