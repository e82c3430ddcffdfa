/*
 * Contract for successful-login server methods: connection, request document,
 * SuccessfulLoginEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnSuccessfulLoginInnovatorServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, SuccessfulLoginEventArgs eventData
          , XmlDocument outDom);
    }
}
