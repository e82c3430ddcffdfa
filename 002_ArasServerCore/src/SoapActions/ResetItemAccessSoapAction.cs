/*
 * Runs the ResetItemAccess SOAP action by forwarding both documents to
 * IPermissions.ResetItemAccess.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(Name)]
    internal sealed class ResetItemAccessSoapAction : ISoapActionHandler
    {
        private const string Name = "ResetItemAccess";
        /// <summary>
        /// The only shown handler built on IPermissions.
        /// </summary>
        private readonly IPermissions _permissions;

        public ResetItemAccessSoapAction(IPermissions permissions)
        {
            _permissions = permissions;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // Exceptions from ResetItemAccess are not caught here.
            _permissions.ResetItemAccess(inDom, outDom);
        }
    }
}
