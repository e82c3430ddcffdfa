using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core.MethodInvocation
{
    /// <summary>
    /// Bundles the arguments for a compiled execution delegate so every event kind shares the
    /// Action&lt;MethodExecutionContext&gt; signature. MethodInstance must implement the interface
    /// chosen for the event kind and EventData must be its event data type, or the delegate throws
    /// InvalidCastException.
    /// </summary>
    internal class MethodExecutionContext
    {
        /// <summary>
        /// Entry point that is used to call method
        /// </summary>
        internal IServerConnection ServerConnection { get; }

        /// <summary>
        /// Method instance that is going to be executed
        /// </summary>
        internal object MethodInstance { get; }

        /// <summary>
        /// InAnnotation that is going to be used as an input
        /// </summary>
        internal object EventData { get; }

        /// <summary>
        /// aras message that is passed to the method
        /// </summary>
        internal XmlDocument InDom { get; }

        /// <summary>
        /// OutAnnotation that is going to be used as an output
        /// </summary>
        internal XmlDocument OutDom { get; }

        internal MethodExecutionContext(IServerConnection serverConnection, object methodInstance, object eventData, XmlDocument inDom, XmlDocument outDom)
        {
            ServerConnection = serverConnection;
            MethodInstance = methodInstance;
            EventData = eventData;
            InDom = inDom;
            OutDom = outDom;
        }
    }
}
