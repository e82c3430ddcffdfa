using System.Threading;
using System.Threading.Tasks;

namespace Aras.IOM.OAuth
{
    /// <summary>
    /// Gives the discovery document of the OAuth server in use.
    /// </summary>
    public interface IDiscoveryDocumentProvider
    {
        Task<DiscoveryDocument> GetDiscoveryDocumentAsync(CancellationToken cancellationToken = default);
    }
}
