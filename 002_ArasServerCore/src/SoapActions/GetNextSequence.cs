using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Bound to "GetNextSequence"; the next value of the sequence the request names goes into OutDom.
/// </summary>
[SoapAction("GetNextSequence")]
internal sealed record GetNextSequence(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetNextSequenceHandler(ISequence sequence) : IActionHandler<GetNextSequence>
{
    public void Invoke(GetNextSequence action) => sequence.GetNextSequence(action.InDom, action.OutDom);
}
