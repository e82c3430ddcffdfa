namespace Aras.Common
{
    /// <summary>
    /// A keyed object store shared by the cache and the synchronizers.
    /// </summary>
    internal interface IStorage
    {
        object GetObject(string key);
        void SetObject(string key, object value);
        void RemoveObject(string key);
        string StorageId { get; }
    }
}
