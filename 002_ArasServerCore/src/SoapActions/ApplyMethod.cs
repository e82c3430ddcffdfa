using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Bound to "ApplyMethod"; runs the server method the request names.
/// </summary>
[SoapAction("ApplyMethod")]
internal sealed record ApplyMethod(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ApplyMethodHandler(IApplyMethod applyMethod) : IActionHandler<ApplyMethod>
{
    public void Invoke(ApplyMethod action) => applyMethod.ApplyMethodInternal(action.InDom, action.OutDom);
}
