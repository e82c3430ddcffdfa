namespace Aras.Server.Core
{
    /// <summary>
    /// Turns a server exception into the exception reported to the client.
    /// </summary>
    internal interface IExceptionNormalizer
    {
        bool TryGetValidException(InnovatorServerException exception, out Exception normalizedException);
    }
}
