/*
 * Contract for before-sync-update server methods: connection, request document,
 * OnBeforeSyncUpdateEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnBeforeSyncUpdateServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnBeforeSyncUpdateEventArgs eventData
          , XmlDocument outDom);
    }
}
