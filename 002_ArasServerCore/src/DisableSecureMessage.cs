/*
 * Disables a secure message on behalf of the logged-on user. Main first requires that a license be
 * consumed. It then checks that the request item is a SecureMessage with a non-empty id and reads
 * that item again while the SecureMessageReaderWriter identity is granted. It also fetches the
 * caller's own User item and passes both items to the SSVC manager, whose response replaces the
 * content of outDom. Each failed check or faulted lookup ends in an InnovatorServerException whose
 * text comes from the error lookup.
 */
using System;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;
using Aras.Server.SSVC;

namespace Aras.Server.Core
{
    internal class DisableSecureMessage : IInternalMethod
    {
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly ISSVCManager _ssvcManager;
        private readonly ISecurityPermissions _secPermissions;

        public DisableSecureMessage(
            IErrorLookup errorLookup,
            IGetItem getItem,
            ILogonUserInfo logonUserInfo,
            ISSVCManager ssvcManager,
            ISecurityPermissions secPermissions)
        {
            _errorLookup = errorLookup;
            _getItem = getItem;
            _logonUserInfo = logonUserInfo;
            _ssvcManager = ssvcManager;
            _secPermissions = secPermissions;
        }

        /// <summary>
        /// The license check runs before any lookup, and outDom is cleared only after the manager
        /// returns, so an exception at any earlier step leaves outDom untouched.
        /// </summary>
        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            _ssvcManager.EnsureConsumeLicense();

            XmlElement requestItem = GetMessageItem(inDom);
            XmlElement requestedUserItem = GetUserItem();
            XmlDocument responseDocument = _ssvcManager.DisableSecureMessage(requestedUserItem, requestItem);
            outDom.RemoveAll();
            // A deep import is required because the response element belongs to another document
            // and cannot be appended to outDom directly.
            outDom.AppendChild(outDom.ImportNode(responseDocument.DocumentElement, true));
        }

        /// <summary>
        /// Explicit interface entry point; eventData is not used.
        /// </summary>
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom);
        }

        private XmlElement GetMessageItem(XmlDocument requestDocument)
        {
            XmlElement requestItem = Soap.GetNotNullRequestItem(requestDocument, _errorLookup);

            // The type check ignores case, so "securemessage" is accepted as well.
            if (!string.Equals(requestItem.GetAttribute("type"), "SecureMessage", StringComparison.OrdinalIgnoreCase))
            {
                throw new InnovatorServerException(_errorLookup.Lookup("SSVC_TypeShouldBeSecureMessage"));
            }

            if (string.IsNullOrEmpty(XmlItem.GetItemProperty(requestItem, "id")))
            {
                throw new InnovatorServerException(_errorLookup.Lookup("SSVC_ItemShouldHaveId"));
            }

            // The validated request is issued again as a get under elevated rights, and the item
            // returned by that get, not the caller's item, is what reaches the manager.
            XmlDocument responseOfGetSecureMessage = RequestMessageItemAsSecureMessageReaderWriter(requestDocument);

            if (Soap.HasAnyFault(responseOfGetSecureMessage))
            {
                throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_FailedToGetMessage"), Soap.GetFaultString(responseOfGetSecureMessage)));
            }

            return Soap.GetNotNullRequestItem(responseOfGetSecureMessage, _errorLookup);
        }

        private XmlDocument RequestMessageItemAsSecureMessageReaderWriter(XmlDocument requestDocument)
        {
            XmlDocument responseDocument = BaseXml.CreateNewXMLDocument();

            try
            {
                Identity secureMessageReaderWriterIdentity = Identity.GetByName("SecureMessageReaderWriter");
                // The grant is scoped by the using block, so the elevation ends when the block
                // exits, even if GetItem throws.
                using (_secPermissions.GrantIdentity(secureMessageReaderWriterIdentity))
                {
                    _getItem.GetItem(requestDocument, responseDocument);
                }
            }
            catch
            {
                // Every exception from the identity lookup or the get is replaced by a permissions
                // error. The original exception is discarded, and the fault text comes from
                // whatever responseDocument holds at that point.
                throw new InnovatorServerException(
                    string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_NotEnoughPermissionsToDisableSM"), Soap.GetFaultString(responseDocument)));
            }

            return responseDocument;
        }

        private XmlElement GetUserItem()
        {
            XmlDocument requestDocument = BaseXml.CreateNewXMLDocument();
            // The id comes from the logon session, so this method only ever requests the caller's
            // own User item.
            string userItemId = _logonUserInfo.ArasUserId;

            Aras.Net.XmlHelper.LoadXml(requestDocument, "<Item type='User' action='get' select='keyed_name, login_name, first_name, last_name'/>");
            // The id is set as an attribute after loading, so it is never spliced into the XML
            // text.
            requestDocument.DocumentElement.SetAttribute("id", userItemId);

            XmlDocument responseOfGetUserItem = BaseXml.CreateNewXMLDocument();
            _getItem.GetItem(requestDocument, responseOfGetUserItem);

            if (Soap.HasAnyFault(responseOfGetUserItem))
            {
                throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_FailedToGetUserItemById"), userItemId, Soap.GetFaultString(responseOfGetUserItem)));
            }

            // The select clause on the request limits the returned item to four name-related
            // properties.
            return Soap.GetNotNullRequestItem(responseOfGetUserItem, _errorLookup);
        }
    }
}
