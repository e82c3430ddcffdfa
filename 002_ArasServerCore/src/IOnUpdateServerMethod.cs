/*
 * Contract for update-event server methods: connection, request, OnUpdateEventArgs, then response
 * document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnUpdateServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnUpdateEventArgs eventData
          , XmlDocument outDom);
    }
}
