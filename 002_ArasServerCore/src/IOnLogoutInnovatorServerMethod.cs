/*
 * Contract for logout server methods: connection, request, LogoutEventArgs, then response
 * document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnLogoutInnovatorServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, LogoutEventArgs eventData
          , XmlDocument outDom);
    }
}
