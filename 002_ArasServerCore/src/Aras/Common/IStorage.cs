namespace Aras.Common
{
    internal interface IStorage
    {
        object GetObject(string key);
        void SetObject(string key, object value);
        void RemoveObject(string key);
        string StorageId { get; }
    }
}
