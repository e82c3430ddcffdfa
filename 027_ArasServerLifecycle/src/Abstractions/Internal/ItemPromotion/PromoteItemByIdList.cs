using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Lifecycle.Abstractions.Internal.ItemPromotion;

/// <summary>
/// Promotes the listed items of the named item type to the named state, with no comments. Each
/// item must have a transition to that state that the current user may take.
/// </summary>
internal sealed record PromoteItemByIdList(string ItemTypeName, string[] IdList, string ToState) : IAction;

internal sealed class PromoteItemByIdListHandler : IActionHandler<PromoteItemByIdList>
{
    private readonly ILifecycle _lifecycle;

    public PromoteItemByIdListHandler(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public void Invoke(PromoteItemByIdList action)
    {
        _lifecycle.PromoteItem(action.ItemTypeName, action.IdList, action.ToState, string.Empty);
    }
}
