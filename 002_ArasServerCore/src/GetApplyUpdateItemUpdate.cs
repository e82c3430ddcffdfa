using Aras.Mediator;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Mediator action carrying the Update node of an ApplyUpdate request, from which an
    /// ApplyUpdateItemUpdate is built.
    /// </summary>
    internal sealed record GetApplyUpdateItemUpdate(XmlNode UpdateNode) : IAction<ApplyUpdateItemUpdate>
    {
    }
}
