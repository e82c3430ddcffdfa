/*
 * Handles a delete event by casting the event data to OnDeleteEventArgs and running its base item
 * delete into the output document with false.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal class CmfPropertyOnDelete : IInternalMethod
    {
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var eventArgs = (OnDeleteEventArgs)eventData;
            eventArgs.BaseDeleteItem(outDom, false);
        }
    }
}
