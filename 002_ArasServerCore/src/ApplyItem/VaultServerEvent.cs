/*
 * Immutable record pairing a request and a response XmlDocument, dispatched as an item action.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.ApplyItem
{
    [ItemAction(nameof(VaultServerEvent))]
    internal sealed record VaultServerEvent(XmlDocument InDom, XmlDocument OutDom)
      : IAction;
}
