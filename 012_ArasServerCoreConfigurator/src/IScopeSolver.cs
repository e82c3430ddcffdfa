/*
 * A solver bound to a read-only scope, with a settable Condition expression alongside it.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    public interface IScopeSolver : ISolver, IDisposable
    {
        ReadOnlyScope Scope { get; }

        ExpressionBase Condition
        {
            get;
            set;
        }
    }
}
