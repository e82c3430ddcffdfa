/*
 * Declares one call that takes an item query XmlDocument and a response XmlDocument.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IGetItemRepeatConfigModule
    {
        void GetItemRepeatConfig(XmlDocument itemDom, XmlDocument responseDom);
    }
}
