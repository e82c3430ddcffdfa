/*
 * Action request asking the action processor for an ApplyUpdateItem built from one XML node.
 */
using Aras.Mediator;
using System.Xml;

namespace Aras.Server.Core
{
    internal sealed record GetApplyUpdateItemFromXmlNode(XmlNode XmlNode) : IAction<ApplyUpdateItem>
    {
    }
}
