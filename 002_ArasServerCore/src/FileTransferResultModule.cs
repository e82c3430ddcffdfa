/*
 * Stores the five services passed to its constructor. Each GetFileTransferResultProcessor call
 * passes those same instances, together with the request's inDom, to a new
 * FileTransferResultProcessor, so no processor object is reused across calls.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.FileExchange;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    /// <summary>
    /// Holds the services a file transfer result needs and gives each request its own
    /// FileTransferResultProcessor.
    /// </summary>
    internal class FileTransferResultModule : IFileTransferResultModule
    {
        /// <summary>
        /// Set once in the constructor and then shared by every processor this module creates.
        /// </summary>
        private readonly IDatabase _database;
        private readonly IFileExchangeUtils _fileExchangeUtils;
        private readonly IServerConnection _iomConnection;
        private readonly ITransactionManager _transactionManager;
        private readonly ILoggerFactory _loggerFactory;

        public FileTransferResultModule(IDatabase database, IFileExchangeUtils fileExchangeUtils, IServerConnection iomConnection, ITransactionManager transactionManager, ILoggerFactory loggerFactory)
        {
            _database = database;
            _fileExchangeUtils = fileExchangeUtils;
            _iomConnection = iomConnection;
            _transactionManager = transactionManager;
            _loggerFactory = loggerFactory;
        }

        public IFileTransferResultProcessor GetFileTransferResultProcessor(XmlNode inDom)
        {
            // inDom is passed on as given, with no check made here.
            return new FileTransferResultProcessor(inDom, _database, _fileExchangeUtils, _iomConnection, _transactionManager, _loggerFactory);
        }
    }
}
