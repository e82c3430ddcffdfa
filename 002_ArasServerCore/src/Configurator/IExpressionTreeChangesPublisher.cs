using System;
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Represent a contract that describes the listeners collection of
    /// changes in expression tree.
    /// </summary>
    internal interface IExpressionTreeChangesPublisher
    {
        /// <summary>
        /// Returns an enumerator of weak references, whose targets may already have been collected.
        /// </summary>
        IEnumerator<WeakReference<IExpressionTreeChangesListener>> GetSubscribedListeners();
        /// <summary>
        /// Subscriptions use weak references, so a publisher does not keep a listener alive.
        /// </summary>
        void SubscribeListener(WeakReference<IExpressionTreeChangesListener> listener);
        void UnsubscribeListener(WeakReference<IExpressionTreeChangesListener> listener);
    }
}
