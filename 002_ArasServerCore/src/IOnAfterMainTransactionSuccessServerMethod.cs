/*
 * Contract for after-main-transaction-success server methods: connection, request document,
 * OnAfterMainTransactionSuccessEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterMainTransactionSuccessServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterMainTransactionSuccessEventArgs eventData
          , XmlDocument outDom);
    }
}
