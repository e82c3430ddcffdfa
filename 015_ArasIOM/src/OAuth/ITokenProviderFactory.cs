using Aras.IOM.ServerExtensions;

namespace Aras.IOM.OAuth
{
    /// <summary>
    /// Makes token providers that get access tokens on behalf of a user.
    /// </summary>
    public interface ITokenProviderFactory
    {
        ITokenProvider CreateImpersonateTokenProvider(string tokenEndpoint, string userName, string database);
    }
}
