/*
 * Contract for after-sync-add server methods: connection, request document,
 * OnAfterSyncAddEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterSyncAddServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterSyncAddEventArgs eventData
          , XmlDocument outDom);
    }
}
