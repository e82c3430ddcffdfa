using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aras.IOM.ServerExtensions.Authentication
{
    /// <summary>
    /// The addresses of the OAuth servers to try, in order.
    /// </summary>
    public interface IOAuthServerUrlsProvider
    {
        Task<IEnumerable<Uri>> GetOAuthServerUrlsAsync(CancellationToken cancellationToken = default);
    }
}
