/*
 * Contract for lock-event server methods: connection, request, OnLockEventArgs, then response
 * document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnLockServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnLockEventArgs eventData
          , XmlDocument outDom);
    }
}
