using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Internal method without arguments to update Property (update document property type)
    /// </summary>
    internal class CmfPropertyOnUpdate : IInternalMethod
    {
        /// <summary>
        /// Delegates to the base update with false as the second argument; nothing from inDom is
        /// read here.
        /// </summary>
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            ((OnUpdateEventArgs)eventData).BaseUpdateItem(outDom, false);
        }
        
    }
}
