/*
 * Adds an extension that appends each element of a sequence to a queue in enumeration order,
 * rejecting a null queue or sequence before anything is enqueued.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.EffectivityServices
{
    internal static class QueueExtensions
    {
        internal static void EnqueueRange<T>(this Queue<T> queue, IEnumerable<T> items)
        {
            if (queue == null)
                throw new ArgumentNullException(nameof(queue));
            if (items == null)
                throw new ArgumentNullException(nameof(items));
            foreach (T obj in items)
                queue.Enqueue(obj);
        }
    }
}
