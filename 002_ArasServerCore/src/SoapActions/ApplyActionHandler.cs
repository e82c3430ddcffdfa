using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Carries a SOAP or item action written as an IActionHandler class to the processor, so the
/// dispatcher runs it like the actions written as records. Made by AutofacActionsFactory, never keyed
/// by name.
/// </summary>
internal sealed record ApplyActionHandler(IActionHandler Handler, XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ApplyActionHandlerHandler : IActionHandler<ApplyActionHandler>
{
    public void Invoke(ApplyActionHandler action)
    {
        action.Handler.Apply(action.InDom, action.OutDom);
    }
}
