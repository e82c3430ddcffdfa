namespace Aras.Server.Core
{
    /// <summary>
    /// The cache as the public call context exposes it.
    /// </summary>
    public interface ICachePublicAPI
    {
    }
}
