/*
 * Contract for add-event server methods: connection, request document, OnAddEventArgs, then
 * response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAddServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAddEventArgs eventData
          , XmlDocument outDom);
    }
}
