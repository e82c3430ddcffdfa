/*
 * Contract for promote-event server methods: connection, request, OnPromoteEventArgs, then
 * response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnPromoteServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnPromoteEventArgs eventData
          , XmlDocument outDom);
    }
}
