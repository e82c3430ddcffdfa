using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Contains methods to execute different actions with file on remote vault server.
    /// </summary>
    internal interface IVaultActionProcessor
    {
        /// <summary>
        /// Processes the specified action.
        /// </summary>
        /// <param name="inDom">Request XMLDocument.</param>
        /// <param name="outDom">Response XMLDocument.</param>
        /// <param name="action">The action name.</param>
        void Process(XmlDocument inDom, XmlDocument outDom, string action);
    }
}
