/*
 * Builds one ItemSqlViolationSuppressor and hands that same instance to every later caller. The
 * first GetSuppressor call creates it under a lock, from a provider that merges suppression
 * managers from embedded resources and from files under the server's App_Data path. Later calls
 * return the cached instance without taking the lock.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.ItemAnalysis.Suppressions;
using Aras.Server.ItemAnalysis.Suppressions.Core;

namespace Aras.Server.Core.ItemAnalysis;

internal class CachedSuppressorProvider : ISuppressorProvider
{
    private static readonly object SyncObj = new();
    /// <summary>
    /// Static, so the suppressor built through whichever instance calls first is shared by all
    /// instances; the environments of later instances are never consulted.
    /// </summary>
    private static ItemSqlViolationSuppressor? _suppressor;

    private readonly IServerEnvironment _serverEnvironment;

    public CachedSuppressorProvider(IServerEnvironment serverEnvironment)
    {
        _serverEnvironment = serverEnvironment;
    }

    public ItemSqlViolationSuppressor GetSuppressor()
    {
        if (_suppressor is null)
        {
            lock(SyncObj)
            {
                // The second null check inside the lock stops two threads that both saw null from
                // each building a suppressor.
                if (_suppressor is null)
                {
                    _suppressor = ItemSqlViolationSuppressor.CreateSuppressor(CreateProvider());
                }
            }
        }

        return _suppressor;
    }

    private SuppressionContentManagerProvider CreateProvider()
    {
        var appDataFilePath = _serverEnvironment.ServerMapPath("App_Data");
        return new ComposeContentManagerProvider([
            new EmbeddedResourceContentManagerProvider(),
            new FileBaseContentContentManagerProvider(appDataFilePath),
        ]);
    }

    private class ComposeContentManagerProvider : SuppressionContentManagerProvider
    {
        private readonly IReadOnlyCollection<SuppressionContentManagerProvider> _providers;

        public ComposeContentManagerProvider(IReadOnlyCollection<SuppressionContentManagerProvider> providers)
        {
            _providers = providers;
        }

        public override IEnumerable<ISuppressionContentManager> GetSuppressionManagers()
        {
            // Managers are yielded lazily in provider order, embedded resources first and then
            // App_Data files.
            return _providers.SelectMany(p => p.GetSuppressionManagers());
        }
    }
}
