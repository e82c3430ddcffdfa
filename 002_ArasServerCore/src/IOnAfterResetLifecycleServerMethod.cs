/*
 * Contract for after-reset-lifecycle server methods: connection, request document,
 * OnAfterResetLifecycleEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterResetLifecycleServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterResetLifecycleEventArgs eventData
          , XmlDocument outDom);
    }
}
