/*
 * Declares where-used lookups that read a request XmlDocument and fill a response, plus a property
 * query returning an InnovatorDataSet.
 */
using System.Xml;
using System.Collections.Generic;

namespace Aras.Server.Core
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
