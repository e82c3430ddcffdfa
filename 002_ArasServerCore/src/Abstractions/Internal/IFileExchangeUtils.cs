/*
 * Declares the steps of a file exchange transaction. Creating and starting a transaction work on
 * request and response documents. Updating it, and the status of its files, works on Item objects
 * with an ExchangeStatus value.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using Aras.Server.FileExchange;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// File exchange transactions that track file transfer status through request and response
    /// documents.
    /// </summary>
    internal interface IFileExchangeUtils
    {
        void CreateFileExchangeTxn(XmlDocument inDom, XmlDocument outDom);
        void StartFileExchangeTxn(XmlDocument inDom, XmlDocument outDom);
        /// <summary>
        /// message may be null, and transferAttempts takes -1 when the caller omits it.
        /// </summary>
        void UpdateFileExchangeTxn(Item fileExchangeTxn, Item fileExchangePackage, ExchangeStatus status, bool isNewTransaction, string? message, int transferAttempts = -1);
        /// <summary>
        /// The isId flag and the idError dictionary travel with the file dictionary and the
        /// ExchangeStatus to set the status of each listed file.
        /// </summary>
        void UpdateFileExchangeStatus(Item fileExchangeTxn, Dictionary<string, string> dictFiles, ExchangeStatus status, bool isId, Dictionary<string, string> idError);
        Item GetUserDefaultVaultUrl();
    }
}
