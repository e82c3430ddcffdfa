/*
 * Sets or clears a flag on a secure message for the logged-on user and returns the SSVC manager's
 * result as the whole response. After the license check, it loads the message named in the
 * request, loads the user's keyed_name, and parses the flag attribute. Each of these steps throws
 * a localized InnovatorServerException on bad input or a fault. The three results go to the
 * manager in one call, and its root element replaces outDom.
 */
#nullable enable

using System;
using System.Globalization;
using System.Xml;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC;

namespace Aras.Server.Core
{
  internal class UpdateFlaggedByIds : IInternalMethod
  {
    private readonly IErrorLookup _errorLookup;
    private readonly IGetItem _getItem;
    private readonly ILogonUserInfo _logonUserInfo;
    private readonly ISSVCManager _ssvcManager;

    public UpdateFlaggedByIds(
      IErrorLookup errorLookup,
      IGetItem getItem,
      ILogonUserInfo logonUserInfo,
      ISSVCManager ssvcManager)
    {
      _errorLookup = errorLookup;
      _getItem = getItem;
      _logonUserInfo = logonUserInfo;

      _ssvcManager = ssvcManager;
    }

    private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
    {
      _ssvcManager.EnsureConsumeLicense();

      var messageItemElem = GetMessageItem(inDom);
      var userItemElem = GetUserItem();
      // The flag is parsed only after both item reads, so an invalid flag is reported after those
      // queries have run.
      bool isFlagged = GetFlag(inDom);

      var result = _ssvcManager.UpdateFlaggedByIds(userItemElem, messageItemElem, isFlagged);
      outDom.RemoveAll();
      // The manager's root is deep-copied into outDom after clearing it; the null-forgiving
      // operator assumes the result always has a root.
      outDom.AppendChild(outDom.ImportNode(result.DocumentElement!, true));
    }

    void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object? eventData)
    {
      IInternalMethod_Main(inDom, outDom);
    }

    private bool GetFlag(XmlDocument inDom)
    {
      var requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      string flagString = requestItem.GetAttribute("flag");
      // Only the exact strings "1" and "+1" mean true. "0", a missing attribute (GetAttribute
      // returns an empty string) or any other text falls through to the throw.
      if (string.Equals(flagString, "1", StringComparison.Ordinal)
          || string.Equals(flagString, "+1", StringComparison.Ordinal))
      {
        return true;
      }

      if (string.Equals(flagString, "-1", StringComparison.Ordinal))
      {
        return false;
      }

      throw new InnovatorServerException(_errorLookup.Lookup("SSVC_InvalidFlagValue"));
    }

    private XmlElement GetMessageItem(XmlDocument requestDocument)
    {
      var requestItem = Soap.GetNotNullRequestItem(requestDocument, _errorLookup);
      var domResult = BaseXml.CreateNewXMLDocument();

      string itemTypeAttributeValue = requestItem.GetAttribute("type");
      // The type must be SecureMessage or StoredSecureMessage in any letter case; the id check
      // follows so no query runs for a malformed request.
      if (!string.Equals(itemTypeAttributeValue, "SecureMessage", StringComparison.OrdinalIgnoreCase)
          && !string.Equals(
            itemTypeAttributeValue, "StoredSecureMessage", StringComparison.OrdinalIgnoreCase))
      {
        throw new InnovatorServerException(_errorLookup.Lookup("SSVC_InvalidTypeAttributeValue"));
      }

      if (string.IsNullOrEmpty(XmlItem.GetItemProperty(requestItem, "id")))
      {
        throw new InnovatorServerException(_errorLookup.Lookup("SSVC_ItemShouldHaveId"));
      }

      // The request document itself is executed as the get, so the message is read with the
      // request's own attributes.
      _getItem.GetItem(requestDocument, domResult);

      if (Soap.HasAnyFault(domResult))
      {
        throw new InnovatorServerException(string.Format(
          CultureInfo.InvariantCulture,
          _errorLookup.Lookup("SSVC_FailedToGetMessage"),
          Soap.GetFaultString(domResult)));
      }

      // The fetched message item, not the request item, is returned.
      return Soap.GetNotNullRequestItem(domResult, _errorLookup);
    }

    private XmlElement GetUserItem()
    {
      var domRequest = BaseXml.CreateNewXMLDocument();
      // The id comes from the logon info, never from the request, so a caller cannot flag on
      // behalf of another user.
      string id = _logonUserInfo.ArasUserId;

      XmlHelper.LoadXml(domRequest, @"<Item type='User' action='get' select='keyed_name'/>");
      domRequest.DocumentElement!.SetAttribute("id", id);

      var domResult = BaseXml.CreateNewXMLDocument();
      _getItem.GetItem(domRequest, domResult);

      // The fault message includes the user id and the server's fault string.
      if (Soap.HasAnyFault(domResult))
      {
        throw new InnovatorServerException(string.Format(
          CultureInfo.InvariantCulture,
          _errorLookup.Lookup("SSVC_FailedToGetUserItemById"),
          id,
          Soap.GetFaultString(domResult)));
      }

      return Soap.GetNotNullRequestItem(domResult, _errorLookup);
    }
  }
}
