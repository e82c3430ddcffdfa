using System.Collections.Concurrent;
using System.Threading;

namespace Aras.Server.Core
{
    /// <summary>
    /// One instance for the whole application. A missing key reads as null; Lock and Unlock must be
    /// called on the same thread, and a thread may take the lock more than once.
    /// </summary>
    internal class InnovatorApplicationState : IInnovatorApplicationState, IInnovatorApplication
    {
        private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();
        private readonly object _lock = new object();

        public object this[string key]
        {
            get => _values.TryGetValue(key, out var value) ? value : null;
            set => _values[key] = value;
        }

        public void Lock()
        {
            Monitor.Enter(_lock);
        }

        public void Unlock()
        {
            Monitor.Exit(_lock);
        }

        public void Remove(string name)
        {
            _values.TryRemove(name, out _);
        }
    }
}
