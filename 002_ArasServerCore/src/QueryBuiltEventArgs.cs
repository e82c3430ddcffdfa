/*
 * Event data describing a query once it has been built: the item type, its query data, the
 * provider of the FROM text, whether permissions are ignored, and the request element. Every value
 * is set by the constructor and is read-only afterwards.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    internal class QueryBuiltEventArgs : EventArgs
    {
        public ItemTypeInfo ItemTypeInfo { get; }

        public QueryDataInfo QueryDataInfo { get; }

        public ITableStatementProvider TableStatementProvider { get; }

        public bool IgnorePermissions { get; }

        public XmlElement InDom { get; }

        public QueryBuiltEventArgs(ItemTypeInfo itemType, QueryDataInfo queryDataInfo, ITableStatementProvider tableStatementProvider, bool ignorePermissions, XmlElement inDom)
        {
            this.ItemTypeInfo = itemType;
            this.QueryDataInfo = queryDataInfo;
            this.TableStatementProvider = tableStatementProvider;
            this.IgnorePermissions = ignorePermissions;
            this.InDom = inDom;
        }
    }
}
