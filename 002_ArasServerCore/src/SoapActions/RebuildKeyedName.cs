/*
 * Wraps the RebuildKeyedName request and response XML in an action whose handler passes both
 * documents on to the keyed-name service.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("RebuildKeyedName")]
internal sealed record RebuildKeyedName(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class RebuildKeyedNameHandler(IKeyedName keyedName) : IActionHandler<RebuildKeyedName>
{
    public void Invoke(RebuildKeyedName action)
    {
        // What gets rebuilt is read from InDom inside the keyed-name service.
        keyedName.RebuildKeyedName(action.InDom, action.OutDom);
    }
}
