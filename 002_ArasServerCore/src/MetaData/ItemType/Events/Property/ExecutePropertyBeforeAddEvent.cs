/*
 * Action record for the before-add event of a Property item.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property;

internal sealed record ExecutePropertyBeforeAddEvent(XmlElement Item, XmlDocument ErrorDom) : IAction;
