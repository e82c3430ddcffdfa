/*
 * Contract for after-update server methods: connection, request document, OnAfterUpdateEventArgs,
 * then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterUpdateServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterUpdateEventArgs eventData
          , XmlDocument outDom);
    }
}
