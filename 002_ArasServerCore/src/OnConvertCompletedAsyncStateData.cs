/*
 * Pairs a conversion completion handler with an HTTP server connection. Both are set once at
 * construction and can only be read by other classes.
 */
using Aras.IOM;

namespace Aras.Server.Core
{
    internal class OnConvertCompletedAsyncStateData
    {
        internal OnConvertCompletedAsyncStateData(InvokeStandardConverter.OnConvertCompleteHandler handler, HttpServerConnection connection)
        {
            Handler = handler;
            Connection = connection;
        }

        internal InvokeStandardConverter.OnConvertCompleteHandler Handler { get; private set; }
        internal HttpServerConnection Connection { get; private set; }
    }
}
