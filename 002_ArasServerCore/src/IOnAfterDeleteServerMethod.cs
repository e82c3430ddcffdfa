/*
 * Contract for after-delete server methods: connection, request document, OnAfterDeleteEventArgs,
 * then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterDeleteServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterDeleteEventArgs eventData
          , XmlDocument outDom);
    }
}
