/*
 * Answers the getPermissions item action, also marked for the GetPermissionsForClient SOAP action,
 * by passing both XML documents unchanged to the injected permissions service.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.ApplyItem
{
    [ItemAction("getPermissions")]
    [SoapAction("GetPermissionsForClient")]
    internal sealed class GetPermissionsActionHandler : IActionHandler
    {
        private readonly IPermissions _permissions;

        public GetPermissionsActionHandler(IPermissions permissions)
        {
            _permissions = permissions;
        }

        /// <summary>
        /// Returns nothing, so any reply can only reach the caller through what the service does
        /// with outDom.
        /// </summary>
        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _permissions.GetPermissions(inDom, outDom);
        }
    }
}
