/*
 * Builds the identities that can be offered as visibility choices for a discussion on an item and
 * appends them to the Result element of outDom. The Result item gets disabled=1 when the item
 * type's template without a class path does not support visibility. Otherwise it gets World plus
 * the Default, Creator, Owner and Manager identities as relationships, each except World tagged
 * with a visibility_role. Identity data comes from the identity cache. The default comes from the
 * VCMV_GetDefaultMVIdentity method and is offered only if the logged-on user belongs to it. outDom
 * must already contain a Result element.
 */
using System;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class GetPredefinedIdentityList : IInternalMethod
    {
        private readonly ICacheIdentity _cacheIdentity;
        private readonly IErrorLookup _errorLookup;
        private readonly IIdentityModule _identity;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IServerConnection _serverConnection;

        public GetPredefinedIdentityList(ICacheIdentity cacheIdentity, IErrorLookup errorLookup, IIdentityModule identity,
            ILogonUserInfo logonUserInfo, IServerConnection serverConnection)
        {
            _cacheIdentity = cacheIdentity;
            _errorLookup = errorLookup;
            _identity = identity;
            _logonUserInfo = logonUserInfo;
            _serverConnection = serverConnection;
        }

        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            // Takes the first Result element anywhere in the document; the new item is appended
            // there.
            var resultNode = outDom.SelectSingleNode("//Result");
            var reqItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            var resultElement = (XmlElement) resultNode;
            var itemResult = new Item(_serverConnection, "Result");

            var isVisibilitySupported = VisibilitySupported(reqItem);
            // disabled is the inverse of support, so callers get "0" when identities follow and
            // "1" when none are listed.
            itemResult.setProperty("disabled", isVisibilitySupported ? "0" : "1");

            if (isVisibilitySupported)
            {
                // World is passed with a null role, so it carries no visibility_role property.
                var worldIdentity = GetIdentity(SysIdentities.World, null);
                itemResult.addRelationship(worldIdentity);

                var defaultIdentity = GetDefaultIdentity(inDom);
                if (defaultIdentity != null)
                {
                    itemResult.addRelationship(defaultIdentity);
                }

                // Creator is always added, unlike Owner and Manager, which depend on the request
                // carrying their ids.
                var creatorIdentity = GetCreatorIdentity(reqItem);
                itemResult.addRelationship(creatorIdentity);

                var ownerIdentity = GetOwnerIdentity(reqItem);
                if (ownerIdentity != null)
                {
                    itemResult.addRelationship(ownerIdentity);
                }

                var managerIdentity = GetManagerIdentity(reqItem);
                if (managerIdentity != null)
                {
                    itemResult.addRelationship(managerIdentity);
                }
            }

            // Extracts the Item element from the built Result item's own document so that it can
            // be imported into outDom.
            var notNullRequestItem = Soap.GetNotNullRequestItem(itemResult.dom, _errorLookup);
            var importNode = outDom.ImportNode(notNullRequestItem, true);
            resultElement.AppendChild(importNode);
        }

        private bool VisibilitySupported(XmlElement requestItem)
        {
            var itemTypeId = XmlItem.GetItemProperty(requestItem, "itemtype");

            var templateDiscussion = new Item(_serverConnection, "DiscussionTemplate", "get");
            templateDiscussion.setProperty("source_id", itemTypeId);
            templateDiscussion.setAttribute("select", "visibility_supported");
            // Only the template without a class path is checked, so classification-specific
            // templates do not affect support. Any value other than exactly "1", including no
            // value, counts as unsupported.
            templateDiscussion.setAttribute("where", "discussiontemplate.class_path is null");

            var template = templateDiscussion.apply();

            return template.getProperty("visibility_supported") == "1";
        }

        private Item GetManagerIdentity(XmlElement requestItem)
        {
            var managedById = XmlItem.GetItemProperty(requestItem, "managed_by_id");
            if (!string.IsNullOrEmpty(managedById))
            {
                return GetIdentity(managedById, "Manager");
            }

            return null;
        }

        private Item GetOwnerIdentity(XmlElement requestItem)
        {
            var ownedById = XmlItem.GetItemProperty(requestItem, "owned_by_id");
            if (!string.IsNullOrEmpty(ownedById))
            {
                return GetIdentity(ownedById, "Owner");
            }

            return null;
        }

        private Item GetIdentity(string identityId, string roleName)
        {
            // Looks the identity up in the cache by id and copies its id, name, keyed_name and
            // is_alias onto a fresh Identity item. isNew is removed so the item is not marked as
            // new.
            var identityInfo = _cacheIdentity.GetIdentityInfo(CriteriaType.Id, identityId, true);
            var identityItem = new Item(_serverConnection, "Identity", string.Empty);
            identityItem.setAttribute("id", identityInfo.Id);
            identityItem.setProperty("id", identityInfo.Id);
            identityItem.setProperty("name", identityInfo.Name);
            identityItem.setProperty("keyed_name", identityInfo.KeyedName);
            identityItem.setProperty("is_alias", identityInfo.IsAlias ? "1" : "0");
            identityItem.removeAttribute("isNew");

            if (!string.IsNullOrEmpty(roleName))
            {
                identityItem.setProperty("visibility_role", roleName);
            }

            return identityItem;
        }

        private Item GetCreatorIdentity(XmlElement requestItem)
        {
            var createdById = XmlItem.GetItemProperty(requestItem, "created_by_id");
            // created_by_id holds a user id, so it is converted to that user's identity id first.
            var creatorIdentityId = _identity.GetIdentityIdByUserId(createdById);

            var creatorIdentity = GetIdentity(creatorIdentityId, "Creator");

            return creatorIdentity;
        }

        private Item GetDefaultIdentity(XmlDocument inDom)
        {
            var reqItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            // Passes the request's config_id, its classification and its itemtype (as
            // item_type_id) to the method.
            var getDefaultIdentity = new Item(_serverConnection, "Method", "VCMV_GetDefaultMVIdentity");
            getDefaultIdentity.setProperty("config_id", XmlItem.GetItemProperty(reqItem, "config_id"));
            getDefaultIdentity.setProperty("classification", XmlItem.GetItemProperty(reqItem, "classification"));
            getDefaultIdentity.setProperty("item_type_id", XmlItem.GetItemProperty(reqItem, "itemtype"));
            getDefaultIdentity = getDefaultIdentity.apply();

            if (getDefaultIdentity.getItemCount() > 0)
            {
                var defaultIdentityItem = getDefaultIdentity.getItemByIndex(0);
                // The default is offered only when the logged-on user falls within it. Otherwise
                // null is returned and no Default entry is added.
                if (UserIsMemberOfIdentity(defaultIdentityItem))
                {
                    defaultIdentityItem.setProperty("visibility_role", "Default");
                    return defaultIdentityItem;
                }
            }

            return null;
        }

        private bool UserIsMemberOfIdentity(Item defaultIdentityInstance)
        {
            var identityId = defaultIdentityInstance.getID();
            // World never counts as a default, since it is already added on its own.
            if (identityId == SysIdentities.World)
            {
                return false;
            }

            var identities = new[] { identityId };
            var identityCollection = new Security.IdentityCollectionProvider(_cacheIdentity);
            // The user's own identity id must be among the default identity's descendant ids.
            // Example: a default group G that contains the current user's alias identity U returns
            // true.
            var descendantIdentityIds = identityCollection.GetDescendantIdentityIdsImplementation(identities);
            var userId = _logonUserInfo.ArasUserId;
            var userIdentityId = _identity.GetIdentityIdByUserId(userId);

            // A user without an identity id is treated as not a member.
            if (!string.IsNullOrEmpty(userIdentityId) && descendantIdentityIds.Contains(userIdentityId))
            {
                return true;
            }

            return false;
        }

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom);
        }
    }
}
