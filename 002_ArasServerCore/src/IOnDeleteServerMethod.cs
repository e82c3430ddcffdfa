/*
 * Contract for delete-event server methods: connection, request, OnDeleteEventArgs, then response
 * document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnDeleteServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnDeleteEventArgs eventData
          , XmlDocument outDom);
    }
}
