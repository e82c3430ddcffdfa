using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// IItemMethods is the interface wraps the method implementation of Item class
    /// </summary>
    public interface IItemMethods
    {
        /// <summary>
        /// GetAffectedItems is the method to get affected items of a request
        /// </summary>
        /// <param name="inDom">the input parameter, the input document which is the request of item is included.</param>
        /// <param name="outDom">the output parameter, the result of affected items is stored into this param</param>
        void GetAffectedItems(XmlDocument inDom, XmlDocument outDom);
    }
}
