/*
 * Adapts the public IAddItem contract to an internal IAddItem service that is supplied through the
 * internal constructor.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    public class AddItemProxy : CCProxy, Aras.Server.Core.Abstractions.IAddItem
    {
        private readonly Aras.Server.Core.Abstractions.Internal.IAddItem _addItem;

        internal AddItemProxy(Aras.Server.Core.Abstractions.Internal.IAddItem addItem)
        {
            _addItem = addItem;
        }

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public void AddItem(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            // The documents are passed on by value, so the caller's ref variables keep their
            // references and only see changes made inside those documents.
            _addItem.AddItem(itemDom, responseDom);
        }
    }
}
