using System;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Represent a contract that describes a listener object for
    /// changes in expression tree.
    /// </summary>
    internal interface IExpressionTreeChangesListener
    {
        /// <summary>
        /// Publishers hold this weak reference rather than the listener itself.
        /// </summary>
        WeakReference<IExpressionTreeChangesListener> WeakReference { get; }
        void OnExpressionTreeChanges();
    }
}
