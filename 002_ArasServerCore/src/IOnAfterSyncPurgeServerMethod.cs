/*
 * Contract for after-sync-purge server methods: connection, request document,
 * OnAfterSyncPurgeEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterSyncPurgeServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterSyncPurgeEventArgs eventData
          , XmlDocument outDom);
    }
}
