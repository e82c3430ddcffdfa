/*
 * Single operation reading itemDom and writing its result into responseDom.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IGetItemRepeatConfigModule
    {
        void GetItemRepeatConfig(XmlDocument itemDom, XmlDocument responseDom);
    }
}
