/*
 * Starts file conversions for one file id or for a comma-separated list of ids. It reads the
 * request item from the input SOAP document and takes the element "id" and the attribute "idlist".
 * While holding the ConversionManager and FileAdministrators identities, it hands each id to one
 * InnovatorConversionManager, along with the same request document.
 */
using Aras.ConversionFramework.Management;
using Aras.Server.Core.Abstractions.Internal;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Server method entry point. The explicit IInternalMethod.Main forwards to the private worker
    /// and ignores outDom and eventData, so nothing is written to the response.
    /// </summary>
    class CreateConversionTask : IInternalMethod
    {
        private readonly IErrorLookup _errorLookup;
        private readonly IServerConnection _serverConnection;
        private readonly Aras.Server.Core.Abstractions.Internal.ISecurityPermissions _secPermissions;

        public CreateConversionTask(IErrorLookup errorLookup, IServerConnection serverConnection, Aras.Server.Core.Abstractions.Internal.ISecurityPermissions secPermissions)
        {
            this._errorLookup = errorLookup;
            this._serverConnection = serverConnection;
            this._secPermissions = secPermissions;
        }

        private void IInternalMethod_Main(XmlDocument inDom)
        {
            // Throws through the error lookup when the request has no item, so the code below can
            // assume requestItem is not null.
            var requestItem = Soap.GetNotNullRequestItem(inDom, this._errorLookup);
            var fileId = BaseXml.GetNodeElement(requestItem, "id");
            var idList = requestItem.GetAttribute("idlist");

            // Both grants live until the end of the using block, so every ProcessRequest call
            // below runs with these identities. Disposal releases them in reverse order.
            using (_secPermissions.GrantIdentity(SysIdentities.ConversionManager))
            using (_secPermissions.GrantIdentity(SysIdentities.FileAdministrators))
            {
                InnovatorConversionManager innovatorConversionManager = new InnovatorConversionManager(_serverConnection);
                if (!string.IsNullOrEmpty(idList))
                {
                    // Split keeps empty entries, so "A,,B" produces three calls, the middle one
                    // with an empty id. "A,B" produces two calls.
                    var listOfFileId = idList.Split(',');

                    // remove the "idlist" attribute from the request
                    requestItem.RemoveAttribute("idlist");

                    // For each idlist create a new request
                    foreach (var id in listOfFileId)
                    {
                        // The shared request document is changed in place, so each call sees the
                        // id attribute of the current entry and ends with the last one.
                        requestItem.SetAttribute("id", id);
                        innovatorConversionManager.ProcessRequest(id, inDom); 
                    }
                }
                else
                {
                    // With no idlist, the id comes from the child element "id", not from an
                    // attribute.
                    innovatorConversionManager.ProcessRequest(fileId, inDom);
                }
            }
        }

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
           IInternalMethod_Main(inDom);
        }
    }

}
