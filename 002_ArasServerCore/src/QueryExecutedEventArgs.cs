/*
 * Event data describing a query once it has run: the item type, the result set it produced and the
 * request element, all set by the constructor and read-only afterwards.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

namespace Aras.Server.Core
{
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "This type is used as EventArgs.")]
    internal class QueryExecutedEventArgs : EventArgs
    {
        public ItemTypeInfo ItemType { get; }

        public IInnovatorDataSet ResultSet { get; }

        public XmlElement InDom { get; }

        public QueryExecutedEventArgs(ItemTypeInfo itemType, IInnovatorDataSet resultSet, XmlElement inDom)
        {
            this.ItemType = itemType;
            this.ResultSet = resultSet;
            this.InDom = inDom;
        }
    }
}
