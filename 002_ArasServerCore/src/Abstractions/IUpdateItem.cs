using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Updates an item (CallContext.UpdateItem).
    /// </summary>
    public interface IUpdateItem
    {
        void UpdateItem(XmlDocument itemDom, XmlDocument responseDom);
    }
}
