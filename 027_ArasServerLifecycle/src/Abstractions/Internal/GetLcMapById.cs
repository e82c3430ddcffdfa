/*
 * Lets mediator callers ask for a lifecycle map by id; the handler passes the id unchanged to the
 * lifecycle service and returns whatever that gives.
 */
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Lifecycle.Abstractions.Internal;

/// <summary>
/// Gives the lifecycle map with the given id.
/// </summary>
internal sealed record GetLcMapById(string Id) : IAction<LifeCycleMapInfo>;

internal sealed class GetLcMapByIdHandler : IActionHandler<GetLcMapById, LifeCycleMapInfo>
{
    private readonly ILifecycle _lifecycle;

    public GetLcMapByIdHandler(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public LifeCycleMapInfo Invoke(GetLcMapById action)
    {
        return _lifecycle.GetLcMapById(action.Id);
    }
}
