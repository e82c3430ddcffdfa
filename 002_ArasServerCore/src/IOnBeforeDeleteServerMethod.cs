/*
 * Contract for before-delete server methods: connection, request document,
 * OnBeforeDeleteEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnBeforeDeleteServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnBeforeDeleteEventArgs eventData
          , XmlDocument outDom);
    }
}
