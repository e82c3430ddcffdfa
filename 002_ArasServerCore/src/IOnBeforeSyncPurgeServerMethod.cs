/*
 * Contract for before-sync-purge server methods: connection, request document,
 * OnBeforeSyncPurgeEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnBeforeSyncPurgeServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnBeforeSyncPurgeEventArgs eventData
          , XmlDocument outDom);
    }
}
