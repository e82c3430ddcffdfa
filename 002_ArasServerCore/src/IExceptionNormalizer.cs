namespace Aras.Server.Core
{
    internal interface IExceptionNormalizer
    {
        bool TryGetValidException(InnovatorServerException exception, out Exception normalizedException);
    }
}
