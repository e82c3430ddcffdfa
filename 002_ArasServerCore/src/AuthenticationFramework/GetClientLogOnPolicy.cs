using System;
using System.Xml;

namespace Aras.Server.Core.AuthenticationFramework
{
    internal class GetClientLogOnPolicy : IInternalMethod
    {
        /// <summary>
        /// Always throws, so any caller still wired to this method fails at once.
        /// </summary>
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // IMPORTANT: logon hooks are no longer supported. All logon hooks should be replaced with plugins for OAuth server.
            throw new NotSupportedException(
                "GetClientLogOnPolicy method is no longer supported because logon hooks were replaced with plugins for OAuth server.");
        }
    }
}
