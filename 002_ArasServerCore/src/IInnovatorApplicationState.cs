namespace Aras.Server.Core
{
    /// <summary>
    /// Values shared by all requests of the application. Callers that read and then write a value
    /// hold Lock until Unlock.
    /// </summary>
    public interface IInnovatorApplicationState
    {
        object this[string key] { get; set; }

        void Lock();

        void Unlock();
    }
}
