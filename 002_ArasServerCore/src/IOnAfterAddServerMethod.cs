/*
 * Contract for after-add server methods: connection, request document, OnAfterAddEventArgs, then
 * response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterAddServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterAddEventArgs eventData
                       , XmlDocument outDom);
    }
}
