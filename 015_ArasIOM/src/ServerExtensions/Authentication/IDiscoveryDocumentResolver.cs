using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Aras.IOM.OAuth;

namespace Aras.IOM.ServerExtensions.Authentication
{
    /// <summary>
    /// Finds the discovery document of the first OAuth server that gives one.
    /// </summary>
    public interface IDiscoveryDocumentResolver
    {
        Task<DiscoveryDocument> ResolveDiscoveryDocumentAsync(IEnumerable<Uri> oauthServerUrls, CancellationToken cancellationToken = default);
    }
}
