/*
 * Public update-item entry point that passes the request and response documents unchanged to the
 * internal IUpdateItem.
 */
using System.Xml;
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core
{
    public class UpdateItemProxy : CCProxy, IUpdateItem
    {
        private readonly Aras.Server.Core.Abstractions.Internal.IUpdateItem _updateItem;

        internal UpdateItemProxy(Aras.Server.Core.Abstractions.Internal.IUpdateItem updateItem)
        {
            _updateItem = updateItem;
        }

        public void UpdateItem(XmlDocument itemDom, XmlDocument responseDom)
        {
            _updateItem.UpdateItem(itemDom, responseDom);
        }
    }
}
