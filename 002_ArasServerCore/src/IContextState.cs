namespace Aras.Server.Core
{
    /// <summary>
    /// Values kept for the length of one request.
    /// </summary>
    public interface IContextState
    {
        /// <summary>
        /// Throws when the key is already present; use the indexer to overwrite.
        /// </summary>
        void Add(object key, object value);

        /// <summary>
        /// The Contains check keeps removal of an absent key a no-op.
        /// </summary>
        void Remove(object key);

        /// <summary>
        /// Reading a missing key returns null rather than throwing; setting adds or replaces.
        /// </summary>
        object this[Object key] { get; set; }
        bool Contains(object key);
    }
}
