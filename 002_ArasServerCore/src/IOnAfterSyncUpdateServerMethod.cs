/*
 * Contract for after-sync-update server methods: connection, request document,
 * OnAfterSyncUpdateEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterSyncUpdateServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterSyncUpdateEventArgs eventData
          , XmlDocument outDom);
    }
}
