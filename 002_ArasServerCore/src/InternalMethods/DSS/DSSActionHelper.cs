/*
 * Removes each named property from every item in the document whose action is actionName. The
 * matching items are collected once and reused for each name.
 */
using System.Xml;
using System.Collections.Generic;
using Aras.Server.Core;

namespace Aras.Server.Core.InternalMethods.DSS
{
    internal class DssActionHelper
    {
        internal static void RemoveProperties(XmlDocument inDom, string actionName, IEnumerable<string> propertyNames)
        {
            List<XmlElement> items = inDom.GetItemsWithAction(actionName);
            foreach (var name in propertyNames)
            {
                items.RemovePropertyFromItems(name);
            }
        }
    }
}
