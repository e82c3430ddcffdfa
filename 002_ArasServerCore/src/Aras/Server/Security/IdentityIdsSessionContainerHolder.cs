/*
 * Keeps the current user's identity lists in the session and rebuilds a container from them on
 * demand. Hold stores the container's full and alias lists under two session keys and drops the
 * cached container. The next Container read recreates it through the factory from those lists.
 * Until both lists are present in the session, Container returns null and caches nothing.
 */
using Aras.Server.Core;
using Aras.Server.Core.Application.IdentityList;

namespace Aras.Server.Security;

internal class IdentityIdsSessionContainerHolder : IIdentityIdsContainerHolder
{
    private const string SessionKeyForIdentityList = "CurrentIdentityList";
    private const string SessionKeyForAliasList = "CurrentAliasList";

    private readonly IInnovatorSession _session;
    private readonly IIdentitiesContainerFactory _containerFactory;

    /// <summary>
    /// Cached per holder instance; null until a read finds both session lists, and reset by Hold.
    /// </summary>
    private IIdentityIdsContainer _container;

    public IdentityIdsSessionContainerHolder(IInnovatorSession session, IIdentitiesContainerFactory containerFactory)
    {
        _session = session;
        _containerFactory = containerFactory;
    }

    public IIdentityIdsContainer Container
    {
        get
        {
            if (_container == null)
            {
                var identityList = (IEnumerable<string>)_session[SessionKeyForIdentityList];
                var aliasList = (IEnumerable<string>)_session[SessionKeyForAliasList];
                if (identityList == null || aliasList == null)
                {
                    return null;
                }

                // The alias list goes first and the full list second, matching the factory's
                // Create(alias, all) order.
                _container = _containerFactory.Create(aliasList, identityList);
            }

            return _container;
        }
    }

    public void Hold(IIdentityIdsContainer container)
    {
        _session[SessionKeyForIdentityList] = container.AllIdentitiesList;
        _session[SessionKeyForAliasList] = container.AliasIdentitiesList;
        _container = null;
    }
}
