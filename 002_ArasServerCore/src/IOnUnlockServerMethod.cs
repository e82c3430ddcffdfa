/*
 * Contract for unlock-event server methods: connection, request, OnUnlockEventArgs, then response
 * document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnUnlockServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnUnlockEventArgs eventData
          , XmlDocument outDom);
    }
}
