/*
 * Declares where-used lookups: a current and a legacy query each fill a response document from a
 * request, and a helper fetches item-typed properties by data source.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IWhereUsed
    {
        void GetItemWhereUsed(XmlDocument itemDom, XmlDocument responseDom);

        InnovatorDataSet GetPropertiesByDataSource(
            string addItemTypeProps,
            IList<string> allTypeIds);

        void GetItemWhereUsedLegacy(XmlDocument inDom, XmlDocument outDom);
    }
}
