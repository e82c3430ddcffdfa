using Aras.Server.Core;

namespace Aras.Server.FileExchange
{
    /// <summary>
    /// Direction of a file exchange transaction.
    /// </summary>
    internal enum FileExchangeTxnType
    {
        Upload,
        Download
    }

    /// <summary>
    /// SOAP actions used for file exchange transactions.
    /// </summary>
    internal enum SOAPAction
    {
        ProcessFileTransferResult,
        CreateFileExchangeTxn,
        StartFileExchangeTxn
    }

    /// <summary>
    /// This is how far our implementation of the Soap over HTTP
    /// standard in this particular way it is used and considering
    /// the semantics of our file transfer process.
    /// </summary>
    /// <remarks>
    /// We ignore a number of HTTP status codes: meaning that whenever
    /// we receive a status code
    /// we deal with its third level class (2,3,4, or 5) and do not
    /// deal with the individual status codes.
    /// </remarks>
    internal enum ExchangeStatus
    {
        /// <summary>
        /// The transaction has been registered
         /// on the server but has not been started (the file has
         /// not been transferred yet). 
        /// </summary>
        /// <remarks>
        /// We do not directly use this information at this.time.
        /// </remarks>
        NotStarted,
        /// <summary>
        /// The transaction has been started: the file/s have been
        /// transferred by their URL/s to their destination/s as
        /// determined by the HTTP SOAP protocol.
        /// </summary>
        InProgress,
        /// <summary>
        /// The transaction has finished successfully.
        /// </summary>
        Success,
        /// <summary>
        /// There has been a transient error: meaning
        /// that one or more files could not be successfully
        /// transferred to their destinations but the transaction is 
        /// open to retries.
        /// </summary>
        /// <remarks>
        /// HTTP status code 5xx: server errors. The server failed
        /// to fulfil a request.
        /// </remarks>
        ErrorOccurred,
        /// <summary>
        /// There has been an unrecoverable error: one or more files could
        /// not be transferred for reasons that cannot be corrected by
        /// a retry. This could be a secondary reason: if an error occurred
        /// on destination and the retry was not successful we can assume that
        /// the file transfer cannot succeed. 
        /// </summary>
        /// <remarks>
        /// HTTP status codes 4xx: client errors, request is incomplete
        /// or contains bad syntax or could not be fulfilled. 
        /// </remarks>
        Failed
    }
}
