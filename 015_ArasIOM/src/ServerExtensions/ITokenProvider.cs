using System.Threading;
using System.Threading.Tasks;

namespace Aras.IOM.ServerExtensions
{
    /// <summary>
    /// Gets OAuth access tokens.
    /// </summary>
    public interface ITokenProvider
    {
        Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    }
}
