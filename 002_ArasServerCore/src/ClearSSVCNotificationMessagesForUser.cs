/*
 * Deletes every SSVC Notification Message whose target is the current user's first alias, running
 * the delete under a temporary Administrators grant. A user with no alias is an error, and any
 * fault from the delete is rethrown as InnovatorServerException.
 */
using System;
using System.Security;
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class ClearSSVCNotificationMessagesForUser : IInternalMethod
    {
        private readonly IDelete _deleteItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IIdentityModule _identity;
        private readonly ISecurityPermissions _secPermissions;

        public ClearSSVCNotificationMessagesForUser(IDelete deleteItem, IErrorLookup errorLookup, IIdentityModule identity, ISecurityPermissions secPermissions)
        {
            _deleteItem = deleteItem;
            _errorLookup = errorLookup;
            _identity = identity;
            _secPermissions = secPermissions;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var userAlias = _identity.GetUserAliases(string.Empty);

            if (string.IsNullOrEmpty(userAlias))
            {
                throw new InnovatorServerException(_errorLookup.Lookup("GetItem_NoItemsFound", "Alias"));
            }

            // Aliases come back comma-separated and only the first is used, e.g. "A1,B2" yields
            // "A1".
            userAlias = userAlias.Split(',')[0];
            // The elevated identity lasts only for this using block.
            using (_secPermissions.GrantIdentity(SysIdentities.Administrators))
            {
                var deleteResultDoc = BaseXml.CreateNewXMLDocument();
                var deleteAmlDoc = BaseXml.CreateNewXMLDocument();

                // Single quotes are doubled for the where literal, and the result is then
                // XML-escaped for the attribute value.
                XmlHelper.LoadXml(deleteAmlDoc, "<Item type=\"SSVC Notification Message\" action=\"delete\" where=\"target='" + SecurityElement.Escape(userAlias.Replace("'", "''")) + "'\" />");
                _deleteItem.DeleteItem(deleteAmlDoc, deleteResultDoc);
                if (Soap.HasAnyFault(deleteResultDoc))
                {
                    throw new InnovatorServerException(deleteResultDoc);
                }
            }
        }
    }
}
