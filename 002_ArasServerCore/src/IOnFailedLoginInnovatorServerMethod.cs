/*
 * Contract for failed-login server methods: connection, request document, FailedLoginEventArgs,
 * then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnFailedLoginInnovatorServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, FailedLoginEventArgs eventData
          , XmlDocument outDom);
    }
}
