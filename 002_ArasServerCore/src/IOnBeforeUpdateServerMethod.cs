/*
 * Contract for before-update server methods: connection, request document,
 * OnBeforeUpdateEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnBeforeUpdateServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnBeforeUpdateEventArgs eventData
          , XmlDocument outDom);
    }
}
