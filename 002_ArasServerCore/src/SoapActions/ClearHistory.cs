using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Clears the history
/// </summary>
/// <param name="InDom"><see cref="XmlDocument"/> containing the ClearHistory action soap envelope</param>
/// <param name="OutDom"><see cref="XmlDocument"/> to receive the response</param>
[SoapAction(nameof(ClearHistory))]
internal sealed record ClearHistory(XmlDocument InDom, XmlDocument OutDom) : IAction;
