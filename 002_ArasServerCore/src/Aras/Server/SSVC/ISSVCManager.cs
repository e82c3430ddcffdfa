/*
 * Declares a manager for secure messaging. Its operations fetch items, messages, forums and files
 * as XML documents, change a message's disabled or flagged state for a user, and check whether a
 * type is enabled. It also covers licensing, through a consume call and a check that returns a
 * bool.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.SSVC
{
    interface ISSVCManager
    {
        /// <summary>
        /// Both selection depths are nullable, so a caller can leave either one unset.
        /// </summary>
        XmlDocument GetItemsForAggregation(XmlNodeList items, int? fileSelDepth, int? itemSelDepth);
        XmlDocument GetMessagesForItems(XmlNodeList items, XmlElement filter, string orderBy, bool allGenerations = false);
        XmlDocument GetForumsForUser(string userId);
        XmlDocument DisableSecureMessage(XmlElement userItem, XmlElement messageItem);
        XmlDocument UpdateFlaggedByIds(XmlElement userItem, XmlElement messageItem, bool flag);
        XmlDocument GetFilesForViewing(XmlNodeList items);
        bool IsSSVCEnabled(string typeName, string itemTypeId, string configId, FeedTemplateCache feedTemplateCache);
        void SecureMessageOnBeforeGet(XmlDocument inDom);
        string GetTooltipFromTooltipTemplate(string tooltipTemplate, Dictionary<string, string> requiredItemsIds, string itemTypeName);
        void EnsureConsumeLicense();
        bool IsLicenseOk();
        /// <summary>
        /// When a caller omits forFeedOnly it is true, while allGenerations on GetMessagesForItems
        /// defaults to false.
        /// </summary>
        XmlNodeList GetItemsByReference(string reference, string functionResult, string itemTypeName, List<string> idList, bool forFeedOnly = true);
    }
}
