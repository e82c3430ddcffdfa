/*
 * Returns the User items whose Alias relationship points at any identity in a comma-separated
 * identity_ids list. The list is first expanded through IdentityCollectionProvider. The
 * Relationships blocks used for filtering are then removed from outDom, so each result is just a
 * User with login_name.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;

namespace Aras.Server.Core;

/// <summary>
///   Returns the users that are members of the supplied identity ids, without returning
///   their related rows.
/// </summary>
internal class GetUsersByIdentityIds : IInternalMethod
{
  private readonly ICacheIdentity _cacheIdentity;
  private readonly IGetItem _getItem;
  private readonly IErrorLookup _errorLookup;

  public GetUsersByIdentityIds(
    ICacheIdentity cacheIdentity,
    IGetItem getItem,
    IErrorLookup errorLookup)
  {
    _cacheIdentity = cacheIdentity;
    _getItem = getItem;
    _errorLookup = errorLookup;
  }

  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    var root = Soap.GetNotNullRequestItem(inDom, _errorLookup);
    // identity_ids is a comma-separated string of ids. It is split on commas only, so any spaces
    // around the ids are kept.
    var identities = BaseXml.GetNodeElement(root, "identity_ids");
    if (string.IsNullOrEmpty(identities))
    {
      // A missing or empty identity_ids stops the method before any query is run.
      throw new ArgumentException("identity_ids");
    }

    var identiyCollectionProvider = new IdentityCollectionProvider(_cacheIdentity);

    var identityList = identiyCollectionProvider.GetIdentitiesCollectionFromMembers(identities.Split(','), false);
    var xmlDoc = BaseXml.CreateNewXMLDocument();
    // Users are matched through their Alias relationship, with related_id tested against the
    // expanded identity list and the results ordered by login_name.
    xmlDoc.LoadXml("<Item type='User' action='get' select='login_name' orderBy='login_name'>" +
                   "\t<Relationships>" +
                   "\t\t<Item type='Alias' action='get' select='id'>" +
                   "\t\t\t<related_id condition='in'>" + string.Join(",", identityList) + "</related_id>" +
                   "\t\t</Item>" +
                   "\t</Relationships>" +
                   "</Item>");

    _getItem.GetItem(xmlDoc, outDom);

    if (Soap.HasFault(outDom, true))
    {
      throw new InnovatorServerException(outDom);
    }

    // Each returned User's Relationships element is removed, which leaves only the selected user
    // fields in the response.
    var getUserOutDoc = outDom.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item/Relationships");
    foreach (XmlElement xmlElement in getUserOutDoc)
    {
      xmlElement.ParentNode.RemoveChild(xmlElement);
    }
  }
}
