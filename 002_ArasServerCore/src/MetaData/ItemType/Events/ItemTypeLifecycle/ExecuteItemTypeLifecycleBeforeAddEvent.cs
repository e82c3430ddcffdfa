/*
 * Defines the ItemType lifecycle before-add action and its handler. The handler dispatches two
 * actions through the action processor, in this order: the default before-add event with the error
 * document, then the class_path normalization of the item.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.MetaData.ItemType.Events.Default;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemTypeLifecycle;

internal sealed record ExecuteItemTypeLifecycleBeforeAddEvent(
    XmlElement Item,
    XmlDocument ErrorDom)
    : IAction;


internal sealed class ExecuteItemTypeLifecycleBeforeAddEventHandler
    : IActionHandler<ExecuteItemTypeLifecycleBeforeAddEvent>
{
    private readonly IActionProcessor _actionProcessor;

    public ExecuteItemTypeLifecycleBeforeAddEventHandler(IActionProcessor _actionProcessor)
    {
        this._actionProcessor = _actionProcessor;
    }

    public void Invoke(ExecuteItemTypeLifecycleBeforeAddEvent action)
    {
        (var item, var errorDom) = action;

        _actionProcessor.Process(new ExecuteDefaultBeforeAddEvent(errorDom));
        _actionProcessor.Process(new SetEmptyClassPathPropertyToNull(item));
    }
}
