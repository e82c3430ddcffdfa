namespace Aras.Server.Core
{
    public interface ICachePublicAPI
    {
    }
}
