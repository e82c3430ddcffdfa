/*
 * Contract for after-copy server methods: connection, request, OnAfterCopyEventArgs, then response
 * document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterCopyServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterCopyEventArgs eventData
          , XmlDocument outDom);
    }
}
