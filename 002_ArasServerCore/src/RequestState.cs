using System;
using System.Collections.Specialized;

namespace Aras.Server.Core
{
    /// <summary>
    /// This class stores any object that can be distinguished using an object key.
    /// Will be used to keep track of request specific information and mainly consumed during execution lifetime and destroyed before response is being sent
    /// </summary>
    internal class RequestState : IContextState
    {
        /// <summary>
        /// ListDictionary does a linear search, which is quick for the few entries a request holds
        /// but slows as entries grow.
        /// </summary>
        private readonly ListDictionary _parameters;

        public RequestState()
        {
            _parameters = new ListDictionary();
        }
        /// <summary>
        /// Throws when the key is already present; use the indexer to overwrite.
        /// </summary>
        public void Add(object key, object value)
        {
            _parameters.Add(key, value);
        }

        /// <summary>
        /// The Contains check keeps removal of an absent key a no-op.
        /// </summary>
        public void Remove(object key)
        {
            if (_parameters.Contains(key))
            {
                _parameters.Remove(key);
            }
        }

        public void Clear()
        {
            _parameters.Clear();
        }

        /// <summary>
        /// Reading a missing key returns null rather than throwing; setting adds or replaces.
        /// </summary>
        public object this[Object key]
        {
            get
            {
                return _parameters[key];
            }
            set
            {
                _parameters[key] = value;
            }
        }

        public int Count
        {
            get { return _parameters.Count; }
        }

        public bool Contains(object key)
        {
            return _parameters.Contains(key);
        }
    }
}
