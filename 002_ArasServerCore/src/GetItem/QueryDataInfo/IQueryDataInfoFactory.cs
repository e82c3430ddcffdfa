/*
 * Builds a QueryDataInfo from an item type and its selected columns. One overload also takes a
 * parent query data info, the other does not.
 */
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.GetItem.QueryDataInfo
{
    internal interface IQueryDataInfoFactory
    {
        Core.QueryDataInfo Create(
            ItemTypeInfo itemType,
            IList<SelectedColumnInfo> allColumnsInfo,
            IQueryDataInfo parentQueryDataInfo);

        Core.QueryDataInfo Create(
            ItemTypeInfo itemType,
            IList<SelectedColumnInfo> allColumnsInfo);
    }
}
