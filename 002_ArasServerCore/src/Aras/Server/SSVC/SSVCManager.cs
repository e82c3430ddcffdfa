/*
 * Implements the SSVC operations behind ISSVCManager: license checks, collecting items through
 * discussion feeds, reading secure messages for those items, listing a user's forums, erasing and
 * flagging secure messages, gathering files through file selectors, resolving selector references
 * and tooltip templates, and rewriting secure-message get requests. Every operation builds AML as
 * XML, sends it through the injected item services (get, apply AML, apply method, add, update,
 * delete) and reads or builds a SOAP envelope whose Body is located with SoapBodyPath.
 * GetItemsForAggregation stores per-item feed and selector data as quote-swapped JSON in an
 * aggregation_data attribute. GetMessagesForItems and GetFilesForViewing deserialize that
 * attribute, so they expect items that came out of aggregation. Some queries run under an identity
 * granted only for the span of a using block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Aras.Net;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.FileRepresentations;
using Aras.Server.Security;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.SSVC
{
    internal class SSVCManager : ISSVCManager
    {
        #region Fields

        /// <summary>
        /// XPath to the SOAP Body, matching the Envelope and Body elements by local name in either
        /// the SOAP 1.1 envelope namespace or no namespace at all. Callers append /Result or
        /// /Result/Item to reach response items, and the same path works for envelopes built here
        /// by MakeBordersImplementation.
        /// </summary>
        private const string SoapBodyPath = "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]";

        /// <summary>
        /// Joined with commas into the select attribute of every SecureMessage get built for
        /// GetMessagesForItems. RemoveErasedSecureMessagesAndDuplicates reads id, thread_id and
        /// disabled_by_id from those results, so its erase handling depends on these names staying
        /// in the list. The created_by_id(login_name) entry asks for the login_name of the item
        /// that created_by_id points to.
        /// </summary>
        private static readonly string[] SecureMessageProps = new[]
        {
            "id",
            "thread_id",
            "disabled_on",
            "disabled_by_id",
            "created_on",
            "created_on_tick",
            "created_by_id(login_name)",
            "comments",
            "classification",
            "item_major_rev",
            "item_version",
            "item_state",
            "item_keyed_name",
            "item_type_id",
            "item_type_name",
            "item_id",
            "item_config_id",
            "modified_on"
        };

        /// <summary>
        /// Injected services, all readonly; no per-request data is kept in fields, so every request
        /// and response document is created inside the method that uses it.
        /// </summary>
        private readonly IDatabase _db;
        private readonly IApplyItem _applyItem;
        private readonly IGetItem _getItem; 
        private readonly IErrorLookup _errorLookup;
        private readonly IUpdateItem _updateItem;
        private readonly IDelete _deleteItem;
        private readonly IAddItem _addItem;
        private readonly ISsvcLicenseManager _ssvcLicenseManager;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly IFileRepresentation _fileRepresentation;
        private readonly IApplyAml _applyAml;
        private readonly IApplyMethod _applyMethod;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        /// <summary>
        /// Built in the constructor with this instance's function handlers, so parsing a reference
        /// that calls .$with_frep runs FileSelectorWithFrepHandler on this same instance and its
        /// _fileRepresentation.
        /// </summary>
        private readonly FileSelectorParser _fileSelectorParser;
        private readonly ISecurityPermissions _secPermissions;

        /// <summary>
        /// One placeholder parsed out of a tooltip template. OriginalCriteria is the exact matched
        /// text that is later replaced, Subject picks the RequiredItem, Property is a property or,
        /// when IsAttribute is set, an attribute name. XPath is the text found in parentheses and
        /// is applied to the value. IsUnavailable makes the placeholder resolve to the
        /// SSVC_Unavailable message.
        /// </summary>
        private class Criteria
        {
            public string OriginalCriteria { get; set; }
            public string Subject { get; set; }
            public string Property { get; set; }
            public bool IsAttribute;
            public string XPath { get; set; }
            public RequiredItem RequiredItem { get; set; }
            public bool IsUnavailable;
        }

        /// <summary>
        /// A named source for tooltip values. Name is a variable key such as File, Item or
        /// ItemType, and Id is its value, or null when the value was the text null. Item is the
        /// fetched node; it is loaded on first use and then shared by every placeholder that
        /// resolves to the same RequiredItem.
        /// </summary>
        private class RequiredItem
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public System.Xml.XmlNode Item;
        }

        #endregion


        public SSVCManager(IDatabase db, IApplyItem applyItem,
            IGetItem getItem, IErrorLookup errorLookup, IDelete deleteItem,
            IAddItem addItem, ISsvcLicenseManager ssvcLicenseManager, ICacheItemType cacheItemType,
            ICacheProperties cacheProperties, IFileRepresentation fileRepresentation,
            IApplyAml applyAml, IApplyMethod applyMethod,
            IUpdateItem updateItem, ISessionI18nProvider sessionI18NProvider,
            ISecurityPermissions secPermissions)
        {
            _db = db;
            _applyItem = applyItem;
            _getItem = getItem;
            _errorLookup = errorLookup;
            _deleteItem = deleteItem;
            _addItem = addItem;
            _ssvcLicenseManager = ssvcLicenseManager;
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _fileRepresentation = fileRepresentation;
            _applyAml = applyAml;
            _applyMethod = applyMethod;
            _updateItem = updateItem;
            _sessionI18NProvider = sessionI18NProvider;
            _secPermissions = secPermissions;

            // Created after the services are stored, because GetFileSelectorFunctionHandlers binds
            // delegates to this instance and FileSelectorWithFrepHandler uses _fileRepresentation.
            _fileSelectorParser = new FileSelectorParser(errorLookup, GetFileSelectorFunctionHandlers());
        }

        #region Verify License

        bool ISSVCManager.IsLicenseOk()
        {
            // Non-throwing check; EnsureConsumeLicense asks the same license manager but throws
            // when the license is not valid.
            return this._ssvcLicenseManager.GetLicenseInfo().IsValid;
        }

        void ISSVCManager.EnsureConsumeLicense()
        {
            var licenseInfo = _ssvcLicenseManager.GetLicenseInfo();
            
            // An invalid license throws a server exception that carries both the looked-up
            // SSVC_FailedToConsumeLicense text and the manager's FailReason; a valid one returns
            // without further work here.
            if (!licenseInfo.IsValid)
            {
                throw new Aras.Server.Core.InnovatorServerException(this._errorLookup.Lookup("SSVC_FailedToConsumeLicense"), licenseInfo.FailReason);
            }
        }
        #endregion
        #region Find Items For Aggregation

        /// <summary>
        /// A negative depth means unlimited. The flags are computed from the raw arguments with
        /// null read as 0, so a null depth is never unlimited here. Example: itemSelDepth -1 sets
        /// the unlimited flag, while null leaves it false and lets each item group supply its own
        /// depth. One FeedTemplateCache is shared by the whole recursive walk, so template lookups
        /// are cached across all levels.
        /// </summary>
        System.Xml.XmlDocument ISSVCManager.GetItemsForAggregation(System.Xml.XmlNodeList items,
            int? fileSelDepth, int? itemSelDepth)
        {
            var cache = new FeedTemplateCache();
            var dict = GetItemsForAggregation_Implementation(items, fileSelDepth, itemSelDepth,
                new Dictionary<string, AggregationData>(), new Dictionary<string, List<string>>(),
                (itemSelDepth ?? 0) < 0, (fileSelDepth ?? 0) < 0, cache);

            // The result is an empty SOAP envelope whose Result element receives one Item per
            // distinct item id collected.
            XmlDocument resultDom = Aras.Server.Core.BaseXml.CreateNewXMLDocument();
            Soap.MakeBordersImplementation(resultDom);
            XmlNode resultNode = resultDom.SelectSingleNode(SoapBodyPath + @"/Result");

            // The dictionary is keyed by item id, so each item appears once even when several
            // feeds or discussion levels returned it. The aggregation_data attribute is set on the
            // collected node itself, and a deep copy is then imported into the result, so the
            // attribute travels with the copy.
            foreach (KeyValuePair<string, AggregationData> kvpAggrDataDict in dict)
            {
                string serializedAggregationData = SerializeDataToJsonString(kvpAggrDataDict.Value, typeof(AggregationData));
                ((XmlElement)kvpAggrDataDict.Value.ItemNode).SetAttribute(@"aggregation_data", serializedAggregationData);
                resultNode.AppendChild(resultDom.ImportNode(kvpAggrDataDict.Value.ItemNode, true));
            }

            return resultDom;
        }

        /// <summary>
        /// Walks feeds recursively. Items are split into groups that share feeds. Discussion feeds
        /// return further items, which are walked again with both depths lowered by one. Other
        /// feeds merge their returned items into aggrDataDict. processedItemsIds records items
        /// already expanded through discussion feeds so that later passes skip them. Example: with
        /// itemSelDepth 2, discussion feeds are followed at depths 2 and 1; at depth 0 they are
        /// skipped while other feeds still run.
        /// </summary>
        private Dictionary<string, AggregationData> GetItemsForAggregation_Implementation(System.Xml.XmlNodeList items, int? fileSelDepthMain, int? itemSelDepthMain,
            Dictionary<string, AggregationData> aggrDataDict, Dictionary<string, List<string>> processedItemsIds, bool isUnlimMain, bool ignoreFileSelDepthMain, FeedTemplateCache feedTemplateCache)
        {
            // Work is done when the item depth is null (each group then supplies its own), zero or
            // positive, or when the walk is unlimited. A limited depth that has counted down below
            // zero stops the recursion here. Under the unlimited flag, depths keep going further
            // negative, and the walk ends only when the feeds return no new items.
            if ((!itemSelDepthMain.HasValue || itemSelDepthMain >= 0) || isUnlimMain)
            {
                // A null argument means the depth comes from each group's own settings;
                // ItemsGroupHelper gets these flags so it can group the items accordingly.
                bool ignoreItemSelDepth = !itemSelDepthMain.HasValue;
                bool ignoreFileSelDepthValue = !fileSelDepthMain.HasValue;
                List<AggregationItemsGroup> itemsGroups = ItemsGroupHelper.GetItemsGroups(_getItem, items, ignoreItemSelDepth, ignoreFileSelDepthValue, feedTemplateCache);

                // Groups that have no feeds are passed over, because there is nothing to execute
                // for them.
                foreach (AggregationItemsGroup itemsGroup in itemsGroups.Where(itemsGroup => itemsGroup.groupFeeds != null))
                {
                    // Per-group copies, so depths taken from one group's settings do not carry
                    // over into the next group of the same pass.
                    int? itemSelDepth = itemSelDepthMain;
                    int? fileSelDepth = fileSelDepthMain;
                    bool isUnlim = isUnlimMain;
                    bool ignoreFileSelDepth = ignoreFileSelDepthMain;

                    if (ignoreItemSelDepth)
                    {
                        // A depth supplied by the group; a negative value turns on unlimited mode
                        // for this group and its recursion only.
                        itemSelDepth = itemsGroup.ItemSelDepth;
                        isUnlim = itemSelDepth < 0;
                    }

                    if (ignoreFileSelDepthValue)
                    {
                        fileSelDepth = itemsGroup.FileSelDepth;
                        // A negative file depth from the group makes BoardFeed.GetFileSelectors
                        // ignore the file depth for this group.
                        ignoreFileSelDepth = fileSelDepth < 0;
                    }

                    // A limited item depth below the file depth is rejected. Example: item depth 1
                    // with file depth 2 throws, while item depth -1 in unlimited mode passes. If
                    // either side is null, the lifted comparison is false and nothing is thrown.
                    if (itemSelDepth < fileSelDepth && !isUnlim)
                    {
                        throw new ArgumentException(_errorLookup.Lookup("SSVC_ItemSelectionDepthShouldBeGreaterOrEqual"));
                    }

                    // Removes items already expanded in earlier passes first, and only then
                    // records the current items against this group's discussion feeds. In the
                    // reverse order every current item would already be recorded and would be
                    // removed from its own group.
                    CleanItemsList(itemsGroup.itemsList, processedItemsIds);

                    processedItemsIds = HandleProcessedItems(processedItemsIds, itemsGroup.itemsList, itemsGroup.groupFeeds);

                    // When every item of the group was already processed, the group's feeds are
                    // not executed at all.
                    if (itemsGroup.itemsList.Count > 0)
                    {
                        foreach (System.Xml.XmlNode feed in itemsGroup.groupFeeds)
                        {
                            // Compared ignoring case: a feed whose feed_type is DISCUSSION leads
                            // to recursion, and any other type contributes items directly.
                            bool isDiscussion = string.Compare(System.Convert.ToString(XmlItem.GetItemProperty(feed, "feed_type")), "DISCUSSION", StringComparison.OrdinalIgnoreCase) == 0;

                            // At item depth 0, discussion feeds are not followed, but
                            // non-discussion feeds of the same group still run below.
                            if(isDiscussion && itemSelDepth == 0)
                            {
                                continue;
                            }

                            // Selectors are computed per feed from the current file depth, and
                            // AddDataToAggregationDataDictionary attaches them to every item this
                            // feed returns.
                            Collection<FileselectorItem> fileSelectors = BoardFeed.GetFileSelectors(fileSelDepth, ignoreFileSelDepth, feed);
                            // Runs the feed against the group's items and returns a SOAP document;
                            // a fault or an empty Result is skipped without error.
                            XmlDocument result = BoardFeed.Execute(this, _getItem, _applyItem, feed, itemsGroup.itemsList, isDiscussion, feedTemplateCache);

                            System.Xml.XmlNodeList itemsForReq = result.SelectNodes(SoapBodyPath + @"/Result/Item");

                            if (!Aras.Server.Core.Soap.HasAnyFault(result) && itemsForReq.Count != 0)
                            {
                                if (isDiscussion)
                                {
                                    // The recursion shares aggrDataDict and processedItemsIds, so
                                    // items found in nested discussions land in the same
                                    // dictionary that the top call returns. Null depths stay null.
                                    // Unlimited depths go further negative, and the passed isUnlim
                                    // flag keeps that valid.
                                    GetItemsForAggregation_Implementation(itemsForReq,
                                        fileSelDepth.HasValue ? fileSelDepth - 1 : null,
                                        itemSelDepth.HasValue ? itemSelDepth - 1 : null, aggrDataDict, processedItemsIds, isUnlim, ignoreFileSelDepth, feedTemplateCache);
                                }
                                else
                                {
                                    AddDataToAggregationDataDictionary(aggrDataDict, itemsForReq, feed, fileSelectors);
                                }
                            }
                        }
                    }
                }
            }

            // The same dictionary instance that came in, filled by this call and by every nested
            // call.
            return aggrDataDict;
        }

        /// <summary>
        /// Merges one feed's results into aggrDataDict by item id. A new id gets a fresh
        /// AggregationData holding this feed and a copy of the selectors. A known id gains the feed
        /// if its FeedId is new, and any selector whose FileSelectorId it lacks. Example: item A
        /// from feed F1 with S1, then from F2 with S1 and S2, ends with feeds F1 and F2 and
        /// selectors S1 and S2.
        /// </summary>
        private static void AddDataToAggregationDataDictionary(Dictionary<string, AggregationData> aggrDataDict, System.Xml.XmlNodeList list, System.Xml.XmlNode feedNode, Collection<FileselectorItem> fileSelectors)
        {
            // FeedType is the type attribute on the feed's id element. GetHistoryEventsForFeed
            // later uses it as the item type when it re-reads the feed.
            FeedListItem feedItem = new FeedListItem
            {
                FeedId = System.Convert.ToString(XmlItem.GetItemProperty(feedNode, "id")),
                FeedType = feedNode.SelectSingleNode("id").Attributes[@"type"].Value,
            };

            foreach (System.Xml.XmlNode itm in list)
            {
                AggregationData aggregationData = new AggregationData();

                // Every node in the list must carry an id attribute; that id is the dictionary
                // key.
                string itemId = itm.Attributes[@"id"].Value;

                if (aggrDataDict.ContainsKey(itemId))
                {
                    if (aggrDataDict[itemId].FeedList.All(feed => String.CompareOrdinal(feed.FeedId, feedItem.FeedId) != 0))
                    {
                        aggrDataDict[itemId].FeedList.Add(feedItem);
                    }

                    foreach (FileselectorItem fsItem in fileSelectors)
                    {
                        if (aggrDataDict[itemId].FileSelectors.All(fs => String.CompareOrdinal(fs.FileSelectorId, fsItem.FileSelectorId) != 0))
                        {
                            aggrDataDict[itemId].FileSelectors.Add(fsItem);
                        }
                    }
                }
                else
                {
                    aggregationData.FeedList.Add(feedItem);
                    // Copied into a new collection, so selectors added later for this item do not
                    // change the feed's shared fileSelectors collection or other items' lists.
                    aggregationData.FileSelectors = new Collection<FileselectorItem>(fileSelectors.ToList());

                    aggrDataDict.Add(itemId, aggregationData);
                }

                // The stored node is replaced by the most recent node seen for this id, and that
                // node is what GetItemsForAggregation serializes and imports.
                aggrDataDict[itemId].ItemNode = itm;
            }
        }

        /// <summary>
        /// For each key of processedItemsIds, finds the itemsList entry whose item id property
        /// equals that key and removes it. When nothing matches, FirstOrDefault yields a default
        /// pair with a null key, and the IsNullOrEmpty filter drops it.
        /// </summary>
        private static void CleanItemsList(Dictionary<string, System.Xml.XmlNode> itemsList, Dictionary<string, List<string>> processedItemsIds)
        {
            //remove from selectedItemsList items wich already had been selected on the previuos recursive processes
            foreach (KeyValuePair<string, System.Xml.XmlNode> processedItem in processedItemsIds.Select(processedItem => itemsList.FirstOrDefault(itm => processedItem.Key == Aras.Server.Core.XmlItem.GetItemProperty(itm.Value, "id"))).Where(processedItem => !string.IsNullOrEmpty(processedItem.Key)))
            {
                itemsList.Remove(processedItem.Key);
            }
        }

        /// <summary>
        /// For every item of the group, records the ids of the group's discussion feeds under that
        /// item's id. Non-discussion feeds leave no record, so an item reached only through them is
        /// not blocked from later passes. The list for an item can receive the same feed id again
        /// on a later pass. The passed dictionary is returned.
        /// </summary>
        private static Dictionary<string, List<string>> HandleProcessedItems(Dictionary<string, List<string>> processedItemsIds,
        Dictionary<string, System.Xml.XmlNode> itemsList, System.Xml.XmlNodeList feeds)
        {
            //adds every discussion from feeds in processedItemsIds dictionary with itemIds as Keys and collection of discussions ids as data
            foreach (System.Xml.XmlNode itm in itemsList.Values)
            {
                foreach (System.Xml.XmlNode feed in feeds)
                {
                    bool isDiscussion = string.Compare(System.Convert.ToString(XmlItem.GetItemProperty(feed, "feed_type")), "DISCUSSION", StringComparison.OrdinalIgnoreCase) == 0;

                    string itemId = System.Convert.ToString(XmlItem.GetItemProperty(itm, "id"));
                    string feedId = System.Convert.ToString(XmlItem.GetItemProperty(feed, "id"));

                    if (isDiscussion)
                    {
                        if (processedItemsIds.ContainsKey(itemId))
                        {
                            processedItemsIds[itemId].Add(feedId);
                        }
                        else
                        {
                            processedItemsIds.Add(itemId, new List<string> { feedId });
                        }
                    }
                }
            }

            return processedItemsIds;
        }

        /// <summary>
        /// Writes data as JSON with DataContractJsonSerializer, then turns every double quote into
        /// a single quote. DeserializeDataStringToObject turns them back before reading, so the two
        /// must be used as a pair on the aggregation_data value.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.Text.Encoding.GetString(System.Byte[],System.Int32,System.Int32)")]
        internal static string SerializeDataToJsonString(object data, Type type)
        {
            DataContractJsonSerializer json = new DataContractJsonSerializer(type);
            using (MemoryStream stream = new MemoryStream())
            {
                json.WriteObject(stream, data);

                // Conversions.ToInteger turns the long stream length into an int for the buffer
                // size and the read count.
                int length = Conversions.ToInteger(stream.Length);
                // The buffer is one byte longer than the stream. That extra byte stays zero, and
                // the filter below drops it along with any other zero byte before decoding.
                byte[] result = new byte[length + 1];
                stream.Position = 0;
                stream.Read(result, 0, length);
                byte[] cleanedResult = result.Where(b => b != 0).ToArray();
                // Decoded as UTF-8, which matches the encoding the serializer wrote by default.
                string responseStr = Encoding.UTF8.GetString(cleanedResult).Replace(@"""", @"'");
                stream.Flush();
                return responseStr;
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.Text.Encoding.GetBytes(System.String)")]
        internal static object DeserializeDataStringToObject(string data, Type type)
        {
            DataContractJsonSerializer json = new DataContractJsonSerializer(type);
            // Undoes the quote swap of SerializeDataToJsonString and parses the result into an
            // object of the given type; callers cast it to AggregationData.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(data.Replace(@"'", @"""")))) return json.ReadObject(stream);
        }
        #endregion
        #region Get Messages

        /// <summary>
        /// Returns secure messages for aggregated items. The items are first reduced to those the
        /// current identity can get. Each remaining item's aggregation_data then supplies its
        /// feeds, and their history events shape the where clause. The message queries run under
        /// the SecureMessageReaderWriter identity. An empty item list returns an empty SOAP
        /// envelope without any query.
        /// </summary>
        System.Xml.XmlDocument ISSVCManager.GetMessagesForItems(System.Xml.XmlNodeList items, System.Xml.XmlElement filter, string orderBy, bool allGenerations)
        {
            if (items.Count == 0)
            {
                var emptyDom = BaseXml.CreateNewXMLDocument();
                Soap.MakeBordersImplementation(emptyDom);
                return emptyDom;
            }

            // Passing a filter does two things: it triggers format validation, and it turns on
            // removal of erased messages. Without a filter, erased messages come back unchanged.
            bool removeErased = filter != null;

            if (removeErased)
                ValidateFilter(filter);

            // The permission check runs before the identity grant below, so it reflects the
            // caller's own identity.
            items = CheckPermissionsForItems(items);

            List<ItemForMessages> itemsForMessagesList = GetItemsForMessagesList(items);

            var secureMessages = new List<System.Xml.XmlNode>();

            // The grant lasts until the using block ends, so only the SecureMessage queries inside
            // run with it.
            Identity SmReaderIdn = Identity.GetByName("SecureMessageReaderWriter");
            using (this._secPermissions.GrantIdentity(SmReaderIdn))
            {
                // allGenerations drops the version limit and returns messages of every generation
                // sharing the item's config id. Otherwise only messages whose item_version is at
                // most the item's generation are returned.
                if (allGenerations)
                {
                    foreach (ItemForMessages item in itemsForMessagesList)
                    {
                        System.Xml.XmlNodeList secureMessagesForGenerations = GetMessagesForAllGenerations(item, filter, orderBy);

                        if (secureMessagesForGenerations != null)
                            secureMessages.AddRange(secureMessagesForGenerations.Cast<XmlElement>());
                    }
                }
                else
                {
                    foreach (ItemForMessages item in itemsForMessagesList)
                    {
                        System.Xml.XmlNodeList secureMessagesForVersion = GetMessagesForVersion(item, filter, orderBy);
                        if (secureMessagesForVersion != null)
                            secureMessages.AddRange(secureMessagesForVersion.Cast<XmlElement>());
                    }
                }
            }
            // Messages are concatenated item by item, so a message linked to several items appears
            // several times until it is deduplicated here.
            return RemoveErasedSecureMessagesAndDuplicates(secureMessages, removeErased);
        }

        /// <summary>
        /// Keeps the first message per id, in input order. With removeErased set, an erased reply
        /// (disabled_by_id set, id unlike thread_id) is dropped. An erased thread root is held back
        /// and emitted just before the first surviving message of its thread. Example: erased root
        /// R, erased reply X, live reply Y outputs R then Y, while an erased root with no live
        /// reply is dropped. A root that arrives after its replies is never emitted.
        /// </summary>
        private static System.Xml.XmlDocument RemoveErasedSecureMessagesAndDuplicates(IEnumerable<System.Xml.XmlNode> secureMessages, bool removeErased = false)
        {
            var resultDom = BaseXml.CreateNewXMLDocument();
            Soap.MakeBordersImplementation(resultDom);
            XmlNode resultNode = resultDom.SelectSingleNode(SoapBodyPath + @"/Result");

            //remove duplicates
            IEnumerable<System.Xml.XmlNode> uniqueDocsById = secureMessages.GroupBy(secureMessage => Aras.Server.Core.XmlItem.GetItemProperty(secureMessage, "id"))
                .Select(group => group.First());

            var erasedSecureMessages = new Dictionary<string, System.Xml.XmlElement>();
            foreach (XmlElement item in uniqueDocsById)
            {
                if (removeErased)
                {
                    // A message counts as erased when disabled_by_id is present and not null.
                    var erased = !Aras.Server.Core.XmlItem.IsItemPropertyNull(item, "disabled_by_id");
                    var threadId = Aras.Server.Core.XmlItem.GetItemProperty(item, "thread_id");
                    if (erased)
                    {
                        var id = item.GetAttribute("id");
                        if (!string.Equals(id, threadId, System.StringComparison.Ordinal))
                            continue;
                        // A root with a duplicate id cannot reach this point twice, because
                        // duplicates were removed above, so the Add cannot collide.
                        erasedSecureMessages.Add(id, item);
                        continue;
                    }

                    // The first non-erased message of a thread releases its held root, and
                    // removing the root from the dictionary keeps it from being imported twice.
                    if (erasedSecureMessages.ContainsKey(threadId))
                    {
                        Aras.Server.Core.BaseXml.ImportNode(erasedSecureMessages[threadId], resultDom, resultNode);
                        erasedSecureMessages.Remove(threadId);
                    }
                }

                Aras.Server.Core.BaseXml.ImportNode(item, resultDom, resultNode);
            }

            return resultDom;
        }

        /// <summary>
        /// Re-reads the items by type and id list through apply AML. An input item is kept only if
        /// its id comes back on an Item without discover_only equal to 1. The loop runs from the
        /// last input item to the first, so the kept items come out in reverse order. It throws
        /// when no input item has both a type and an id.
        /// </summary>
        private System.Xml.XmlNodeList CheckPermissionsForItems(System.Xml.XmlNodeList itemsNodeList)
        {
            var itemsSortedByType = SortItemsByItemType(itemsNodeList);

            if (itemsSortedByType.Count < 1)
                throw new Aras.Server.Core.PropertyValueFormatException(_errorLookup.Lookup("SSVC_NoItemForWichMessagesShouldBeRetrieved"));

            var itemsResult = GetItemsByTypeAndIds(itemsSortedByType);

            var finalNodeListDom = BaseXml.CreateNewXMLDocument();

            // Items that are only discoverable are excluded, so messages are read only for items
            // that were returned in full.
            var resultItems = itemsResult.SelectNodes(SoapBodyPath + @"/Result/Item[not(@discover_only) or @discover_only != 1]")
                              ?.Cast<XmlElement>();

            finalNodeListDom.AppendChild(finalNodeListDom.CreateElement(@"ItemsForMessages"));

            if (resultItems.Any())
            {
                for (int i = itemsNodeList.Count - 1; i >= 0; i--)
                {
                    var id = itemsNodeList[i].Attributes["id"].Value;

                    // Matches by id alone, so an input item is kept if any returned item of any
                    // type has the same id.
                    if (resultItems.Any(resultItem => string.CompareOrdinal(resultItem.GetAttribute("id"), id) == 0))
                    {
                        var inResultDomItem = finalNodeListDom.ImportNode(itemsNodeList[i], true);
                        finalNodeListDom.DocumentElement.AppendChild(inResultDomItem);
                    }
                }
            }

            // The returned list belongs to a new document rooted at ItemsForMessages, so later
            // code works on copies and not on the caller's nodes.
            itemsNodeList = finalNodeListDom.SelectNodes(@"/ItemsForMessages/Item");
            return itemsNodeList;
        }

        /// <summary>
        /// Builds one AML document with one get per item type. Example: {Part: [a, b]} becomes
        /// &lt;Item type='Part' idlist='a,b' action='get'/&gt;, with the type and the list
        /// XML-escaped. Any exception from applying it is rethrown as a server exception whose
        /// SSVC_CouldntCheckPermissionsForItems text is formatted with the original message.
        /// </summary>
        private XmlDocument GetItemsByTypeAndIds(Dictionary<string, ArrayList> items)
        {
            var resultDom = BaseXml.CreateNewXMLDocument();
            
            var amlRequest = "<AML>\r\n";
            foreach (KeyValuePair<string, ArrayList> item in items)
                amlRequest = String.Format(CultureInfo.InvariantCulture, "{0}<Item type='{1}' idlist='{2}' action='get'/>\r\n",
                                           amlRequest, SecurityElement.Escape(item.Key), SecurityElement.Escape(String.Join(",", item.Value.ToArray())));

            amlRequest += "</AML>";

            XmlHelper.LoadXml(resultDom, amlRequest);
            
            var resultReqDom = BaseXml.CreateNewXMLDocument();
            try
            {
              _applyAml.Apply(resultDom, resultReqDom);
            }
            catch (Exception ex)
            {
                throw new Core.InnovatorServerException(string.Format(CultureInfo.InvariantCulture, this._errorLookup.Lookup("SSVC_CouldntCheckPermissionsForItems"), ex.Message));
            }
            return resultReqDom;
        }

        /// <summary>
        /// Groups id attributes by their type attribute. Elements missing either attribute are
        /// skipped, and duplicate ids stay in the list.
        /// </summary>
        private static Dictionary<string, ArrayList> SortItemsByItemType(System.Xml.XmlNodeList nodes)
        {
            var itemsSortedByType = new Dictionary<string, ArrayList>();
            

            foreach (XmlElement item in nodes)
            {
                var itemType = item.GetAttribute(@"type");
                var itemId = item.GetAttribute(@"id");

                if (!string.IsNullOrEmpty(itemType) && !string.IsNullOrEmpty(itemId))
                {
                    if (itemsSortedByType.ContainsKey(itemType))
                        itemsSortedByType[itemType].Add(itemId);
                    else
                        itemsSortedByType.Add(itemType, new ArrayList{ itemId });
                }
            }

            return itemsSortedByType;
        }

        /// <summary>
        /// Accepts only a get on SecureMessage, with type and action compared ignoring case. A
        /// where attribute is refused because GetMessagesForVersion and
        /// GetMessagesForAllGenerations overwrite where with their own classification clause.
        /// </summary>
        private void ValidateFilter(XmlElement filterItem)
        {
            var type = filterItem.GetAttribute(@"type");
            if (string.IsNullOrEmpty(type) || !string.Equals(@"SecureMessage", type, StringComparison.OrdinalIgnoreCase))
                throw new Core.PropertyValueFormatException(this._errorLookup.Lookup("SSVC_FilterInvalidFormatTypeNotSM"));
            
            var action = filterItem.GetAttribute(@"action");
            if (string.IsNullOrEmpty(action) || !string.Equals(@"get", action, StringComparison.OrdinalIgnoreCase))
                throw new Core.PropertyValueFormatException(this._errorLookup.Lookup("SSVC_FilterInvalidFormatActionNotGet"));
            
            var whereAttribute = filterItem.GetAttribute(@"where");
            if (!string.IsNullOrEmpty(whereAttribute))
                throw new Core.PropertyValueFormatException(this._errorLookup.Lookup("SSVC_FilterInvalidFormatFilterCannotHaveWhere"));
        }

        /// <summary>
        /// Creates the child in target's own document and returns it, so the caller can add
        /// attributes such as condition.
        /// </summary>
        private static XmlElement AddChildElement(XmlElement target, string nodeName, string nodeValue)
        {
            XmlElement childNode = target.OwnerDocument.CreateElement(nodeName);
            childNode.InnerText = nodeValue;
            target.AppendChild(childNode);

            return childNode;
        }

        /// <summary>
        /// Gets SecureMessage items for the item's config id and type name whose item_version is at
        /// most the item's generation. With a filter, the filter element itself becomes the request
        /// and gets where, select and these criteria added. Without one, a request is built that
        /// uses orderBy. It returns null on a fault, or when GetItem throws with the zero fault.
        /// Any other thrown fault becomes an ArgumentException carrying the fault text.
        /// </summary>
        private System.Xml.XmlNodeList GetMessagesForVersion(ItemForMessages item, System.Xml.XmlElement filter, string orderBy)
        {
            string whereAmlAttribute = GetWhereAttribute(item);

            var request = BaseXml.CreateNewXMLDocument();
            var tempDom = BaseXml.CreateNewXMLDocument();

            //create aml so we can send it as a request to AR
            //duplicate filter right in case there is a filter
            if (filter != null)
            {
                // Copies the filter into the request document. Any orderBy on the filter is kept,
                // and the orderBy argument is not used on this path.
                BaseXml.ImportNode(filter, request, request);

                var referenceItem = request.SelectSingleNode(@"/Item") as XmlElement;

                // Overwrites any where attribute, which ValidateFilter has already refused, with
                // the classification clause built for this item's feeds.
                referenceItem.SetAttribute(@"where", whereAmlAttribute);
                referenceItem.SetAttribute(@"select", string.Join(",", SecureMessageProps));

                AddChildElement(referenceItem, @"item_config_id", item.ConfigId);
                AddChildElement(referenceItem, @"item_type_name", item.TypeName);

                var versionNode = AddChildElement(referenceItem, @"item_version", item.Generation);
                // The le condition makes this a less-or-equal match, so messages written against
                // earlier generations of the item are included as well.
                versionNode.SetAttribute(@"condition", @"le");
            }
            else
            {
                // Every inserted value is XML-escaped before it goes into the request text.
                XmlHelper.LoadXml(request, String.Format(CultureInfo.InvariantCulture, @"<Item type=""SecureMessage"" action=""get"" orderBy=""{0}"" where=""{1}""><item_config_id>{2}</item_config_id><item_type_name>{3}</item_type_name><item_version condition=""le"">{4}</item_version></Item>", SecurityElement.Escape(orderBy), SecurityElement.Escape(whereAmlAttribute), SecurityElement.Escape(item.ConfigId), SecurityElement.Escape(item.TypeName), SecurityElement.Escape(item.Generation)));
                var secureMessage = request.SelectSingleNode(@"/Item") as XmlElement;
                secureMessage.SetAttribute(@"select", String.Join(@",", SecureMessageProps));
            }

            try
            {
                _getItem.GetItem(request, tempDom);

                // A fault in the response, including an empty result, falls through to the final
                // null rather than throwing.
                if (!Soap.HasAnyFault(tempDom))
                    return tempDom.SelectNodes(SoapBodyPath + @"/Result/Item");
            }
            catch
            {
                // A thrown call that left the zero fault is treated as no messages, so the caller
                // skips this item.
                if (Soap.HasZeroFault(tempDom))
                    return null;

                throw new ArgumentException(Soap.GetFaultString(tempDom));
            }

            return null;
        }

        /// <summary>
        /// Same request as GetMessagesForVersion without the item_version criterion, so messages
        /// from every generation sharing the config id are returned. Faults are handled the same
        /// way: null on a response fault or the zero fault, an ArgumentException otherwise.
        /// </summary>
        private System.Xml.XmlNodeList GetMessagesForAllGenerations(ItemForMessages item, System.Xml.XmlElement filter, string orderBy)
        {
            string whereAmlAttribute = GetWhereAttribute(item);

            var request = BaseXml.CreateNewXMLDocument();
            var tempDom = BaseXml.CreateNewXMLDocument();

            //create aml so we can send it as a request to AR
            //duplicate filter right in case there is a filter

            if (filter != null)
            {
                BaseXml.ImportNode(filter, request, request);

                var referenceItem = request.SelectSingleNode(@"/Item") as XmlElement;

                referenceItem.SetAttribute(@"where", whereAmlAttribute);
                referenceItem.SetAttribute(@"select", string.Join(",", SecureMessageProps));

                // On the filter path the criteria are set with SetItemProperty, while
                // GetMessagesForVersion appends new child elements instead.
                XmlItem.SetItemProperty(referenceItem, @"item_config_id", item.ConfigId);
                XmlItem.SetItemProperty(referenceItem, @"item_type_name", item.TypeName);
            }
            else
            {
                XmlHelper.LoadXml(request, String.Format(CultureInfo.InvariantCulture, @"<Item type=""SecureMessage"" action=""get"" orderBy=""{0}"" where=""{1}""><item_config_id>{2}</item_config_id><item_type_name>{3}</item_type_name></Item>", SecurityElement.Escape(orderBy), SecurityElement.Escape(whereAmlAttribute), SecurityElement.Escape(item.ConfigId), SecurityElement.Escape(item.TypeName)));

                var secureMessage = request.SelectSingleNode(@"/Item") as XmlElement;

                secureMessage.SetAttribute(@"select", string.Join(",", SecureMessageProps));
            }

            try
            {
                _getItem.GetItem(request, tempDom);
                if(!Soap.HasAnyFault(tempDom))
                    return tempDom.SelectNodes(SoapBodyPath + @"/Result/Item");
            }
            catch
            {
                if(Soap.HasZeroFault(tempDom))
                    return null;
                throw new ArgumentException(Soap.GetFaultString(tempDom));
            }

            return null;
        }

        /// <summary>
        /// Builds the SQL where clause for SecureMessage. Markup, Manual, Video, Audio and null
        /// classifications always pass. History messages pass when any feed's events contain *, or
        /// when their History row's ACTION is among the feeds' events. They are excluded when the
        /// feeds list no events. Table names come from the database object rather than being
        /// written out.
        /// </summary>
        private string GetWhereAttribute(ItemForMessages item)
        {
            var allHistoriesInQuery = false;
            var historyList = new List<string>();

            foreach (FeedListItem feed in item.AggregationData.FeedList)
            {
                string[] historyActionsFromFeed = GetHistoryEventsForFeed(feed);

                if (historyActionsFromFeed != null)
                {
                    // A * entry means every history action is wanted, so the scan over the
                    // remaining feeds stops here.
                    if (historyActionsFromFeed.Contains(@"*"))
                    {
                        allHistoriesInQuery = true;
                        break;
                    }

                    foreach (string action in historyActionsFromFeed)
                    {
                        // Actions are deduplicated across feeds before they are turned into SQL
                        // literals.
                        if (!historyList.Contains(action))
                            historyList.Add(action);
                    }
                }
            }

            if (allHistoriesInQuery)
            {
                var queryPartsWithEmpty = string.Format(CultureInfo.InvariantCulture, "({0}.CLASSIFICATION in ('Markup', 'Manual', 'Video', 'Audio') or {0}.CLASSIFICATION is null) or ({0}.CLASSIFICATION = 'History' AND {0}.ID in (SELECT ID FROM {1}))",
                                       this._db.InnDatabase.GetTableName("SecureMessage"), this._db.InnDatabase.GetTableName("History"));
               return queryPartsWithEmpty;
            }

            if (historyList.Count != 0)
            {
                // GetStringForRequest quotes each action and doubles embedded quotes. Example:
                // Promote and Can't become 'Promote', 'Can''t'.
                var actionsForReq = GetStringForRequest(historyList);

                var queryPartsWithEmpty = string.Format(CultureInfo.InvariantCulture,"({0}.CLASSIFICATION in ('Markup', 'Manual', 'Video', 'Audio') or {0}.CLASSIFICATION is null) or ({0}.CLASSIFICATION = 'History' AND {0}.ID in (SELECT ID FROM {1} as h where h.[ACTION] in ({2})))",
                         this._db.InnDatabase.GetTableName("SecureMessage"), this._db.InnDatabase.GetTableName("History"), actionsForReq);
                return queryPartsWithEmpty;
            }
            // Used when no feed lists history events. The second group removes History-classified
            // messages from the result.
            return string.Format(CultureInfo.InvariantCulture, "({0}.CLASSIFICATION in ('Markup', 'Manual', 'Video', 'Audio') or {0}.CLASSIFICATION is null) AND ({0}.CLASSIFICATION <> 'History' or {0}.CLASSIFICATION is null)",
                         this._db.InnDatabase.GetTableName("SecureMessage"));
        }

        /// <summary>
        /// Rewrites each entry of the passed list in place as a single-quoted literal with embedded
        /// quotes doubled, then joins the entries with a comma and a space. Example: a and b'c give
        /// 'a', 'b''c'. An empty list gives an empty string. Because the caller's list is changed,
        /// any later use of it sees the quoted values.
        /// </summary>
        private static string GetStringForRequest(List<string> list)
        {
            if (list.Count <= 0)
                return string.Empty;

            for (var i = 0; i < list.Count; i++)
                list[i] = string.Format(CultureInfo.InvariantCulture, @"'{0}'", list[i].Replace("'", "''"));

            return string.Join(", ", list);
        }

        /// <summary>
        /// Re-reads the feed by FeedType and FeedId with a Board feed_type criterion, selecting
        /// only history_events, and splits that value on |. Example: Promote|Update gives Promote
        /// and Update. A fault or an empty value returns null, and the caller skips the feed.
        /// </summary>
        private string[] GetHistoryEventsForFeed(FeedListItem feed)
        {
            var request = BaseXml.CreateNewXMLDocument();
            XmlHelper.LoadXml(request, String.Format(CultureInfo.InvariantCulture, @"<Item action='get' type='{0}' id='{1}' select='history_events'><feed_type>Board</feed_type></Item>", SecurityElement.Escape(feed.FeedType), SecurityElement.Escape(feed.FeedId)));

            var responce = BaseXml.CreateNewXMLDocument();
            _getItem.GetItem(request, responce);

            if (!Soap.HasAnyFault(responce))
            {
                var historyEvents = Aras.Server.Core.XmlItem.GetItemProperty(Soap.GetNotNullResponseItem(responce, _errorLookup), @"history_events");

                if (!string.IsNullOrEmpty(historyEvents))
                    return historyEvents.Split('|');
            }

            return null;
        }

        /// <summary>
        /// Turns each input item that has a non-empty aggregation_data with at least one feed into
        /// an ItemForMessages holding type name, config id and generation. Any exception while
        /// handling one item skips that item silently, so the result can be shorter than the input.
        /// </summary>
        private List<ItemForMessages> GetItemsForMessagesList(System.Xml.XmlNodeList items)
        {
            var itemsForMessagesList = new List<ItemForMessages>();

            foreach (XmlElement node in items)
            {
                try
                {
                    var serializedAggregationData = node.GetAttribute(@"aggregation_data");

                    if (string.IsNullOrEmpty(serializedAggregationData))
                        continue;

                    var aggregationData = DeserializeDataStringToObject(serializedAggregationData, typeof(AggregationData)) as AggregationData;

                    if (aggregationData.FeedList.Count == 0)
                        continue;

                    string type;
                    string typeName = XmlItem.GetItemProperty(node, @"itemtype");

                    // An itemtype property holds an item type id and takes priority; it is
                    // resolved to a name through the item type cache. Otherwise the type attribute
                    // is used as it stands.
                    if (!string.IsNullOrEmpty(typeName))
                        type = _cacheItemType.GetItemType(CriteriaType.Id, typeName).Name;
                    else
                        type = node.GetAttribute("type");

                    var nodeId = XmlItem.GetItemProperty(node, @"id");
                    string configId = XmlItem.GetItemProperty(node, @"config_id");
                    string generation = XmlItem.GetItemProperty(node, @"generation");

                    // If either value is missing, both are read again from a fresh get of the
                    // item, so the pair always comes from one source.
                    if (string.IsNullOrEmpty(configId) || string.IsNullOrEmpty(generation))
                    {
                        XmlElement itemNode = GetFullItemData(type, nodeId);
                        configId = XmlItem.GetItemProperty(itemNode, @"config_id");
                        generation = XmlItem.GetItemProperty(itemNode, @"generation");
                    }

                    var item = new ItemForMessages(type, configId, generation, aggregationData);

                    itemsForMessagesList.Add(item);
                }
                catch (Exception)
                { }
            }

            return itemsForMessagesList;
        }

        #endregion
        /// <summary>
        /// Gets only config_id, generation, id and type for one item; GetNotNullResponseItem deals
        /// with a response that has no item.
        /// </summary>
        private XmlElement GetFullItemData(string type, string id)
        {
            var request = BaseXml.CreateNewXMLDocument();
            XmlHelper.LoadXml(request, String.Format(CultureInfo.InvariantCulture, @"<Item action='get' type='{0}' id='{1}' select='config_id,generation,id,type'></Item>", SecurityElement.Escape(type), SecurityElement.Escape(id)));
            var result = BaseXml.CreateNewXMLDocument();
            _getItem.GetItem(request, result);
            return Soap.GetNotNullResponseItem(result, _errorLookup);
        }

        #region Get Forums

        /// <summary>
        /// Collects active forums for a user from three queries. The first asks for MyBookmarks
        /// forums owned by any of the user's identities. The second asks for Regular forums with
        /// ForumSharedWith and ForumMustViewBy requests on those identities. The third asks for
        /// Regular forums with ForumSharedWith on the identities and ForumWantViewBy on the user's
        /// alias identity. Results are merged and deduplicated by id, keeping the first. No forums
        /// at all throws GetItem_NoItemsFound.
        /// </summary>
        System.Xml.XmlDocument ISSVCManager.GetForumsForUser(string userId)
        {
            var userIdentities = GetUserIdentities(userId);
            var itemNodesList= new List<System.Xml.XmlNode>();

            //проверка бокмарков
            string amlRequestByUserProperty = "<Item type=\"Forum\" action=\"get\" levels=\"1\"><forum_type>MyBookmarks</forum_type>" +
                "<owned_by_id condition=\"in\">" + GetStringForRequest(userIdentities) + "</owned_by_id>" +
                "<state>Active</state></Item>";
            // A faulting query, including one that finds nothing, adds no nodes and does not stop
            // the remaining queries.
            itemNodesList.AddRange(GetItemNodesByRequest(amlRequestByUserProperty));

            // GetUserIdentities returns an empty list on a fault, which skips the two relationship
            // queries.
            if (userIdentities.Count >= 1)
            {
                // userIdentities was rewritten in place by GetStringForRequest above. Example:
                // identities A and B are now 'A' and 'B', so this join gives 'A','B'.
                var stringForIdentitiesTest = string.Join(",", userIdentities);

                //Поиск по SharedWith, MustViewBy, WantViewBy
                var amlWithRelationshipsToUserIdentities = "<Item type=\"Forum\" action=\"get\" levels=\"1\">" +
                                                               "<forum_type>Regular</forum_type>" +
                                                               "<state>Active</state>" +
                                                               "<Relationships>" +
                                                                   "<Item type=\"ForumSharedWith\" action=\"get\">" +
                                                                       "<shared_with_id condition=\"in\">" + stringForIdentitiesTest + "</shared_with_id>" +
                                                                   "</Item>" +
                                                                   "<Item type=\"ForumMustViewBy\" action=\"get\">" +
                                                                       "<must_view_id condition=\"in\">" + stringForIdentitiesTest + "</must_view_id>" +
                                                                   "</Item>" +
                                                                   "<Item type=\"ForumWantViewBy\" action=\"get\" />" +
                                                                   "<Item type=\"ForumItem\" action=\"get\" />" +
                                                                   "<Item type=\"ForumSearch\" action=\"get\" />" +
                                                                   "<Item type=\"ForumMessageGroup\" action=\"get\" />" +
                                                               "</Relationships>" +
                                                            "</Item>";
                itemNodesList.AddRange(GetItemNodesByRequest(amlWithRelationshipsToUserIdentities));

                //проверка на want view by и конкретному пользователю
                var amlForWantViewByUserProperty = "<Item type=\"Forum\" action=\"get\" levels=\"1\">" +
                                                        "<forum_type>Regular</forum_type>" +
                                                        "<state>Active</state>" +
                                                        "<Relationships>" +
                                                            "<Item type=\"ForumSharedWith\" action=\"get\">" +
                                                                "<shared_with_id condition=\"in\">" + stringForIdentitiesTest + "</shared_with_id>" +
                                                            "</Item>" +
                                                            "<Item type=\"ForumMustViewBy\" action=\"get\" />" +
                                                            "<Item type=\"ForumWantViewBy\" action=\"get\">" +
                                                                "<want_view_id condition=\"eq\">" + GetUserIsAliasIdentityId(userId) + "</want_view_id>" +
                                                            "</Item>" +
                                                            "<Item type=\"ForumItem\" action=\"get\" />" +
                                                            "<Item type=\"ForumSearch\" action=\"get\" />" +
                                                            "<Item type=\"ForumMessageGroup\" action=\"get\" />" +
                                                        "</Relationships>" +
                                                     "</Item>";
                itemNodesList.AddRange(GetItemNodesByRequest(amlForWantViewByUserProperty));
            }

            if (itemNodesList.Count == 0)
            {
                // Thrown only when all queries together returned nothing; the message is formatted
                // with the user id.
                throw new Core.InnovatorServerException(Core.FaultCodes.GetItem_NoItemsFound, string.Format(CultureInfo.InvariantCulture, this._errorLookup.Lookup("SSVC_FailedGetForumsNoForumsFound"), userId));
            }

            // The same forum can come back from more than one query; grouping by the id attribute
            // keeps the first copy.
            itemNodesList = itemNodesList.GroupBy(forumNode => forumNode.Attributes.GetNamedItem(@"id").Value)
                                        .Select(group => group.First()).ToList();
            var resultDom = BaseXml.CreateNewXMLDocument();
            Soap.MakeBordersImplementation(resultDom);
            XmlNode resultNode = resultDom.SelectSingleNode(SoapBodyPath + @"/Result");
            foreach (System.Xml.XmlNode node in itemNodesList)
            {
                BaseXml.ImportNode((XmlElement)node, resultDom, resultNode);
            }
            return resultDom;
        }

        /// <summary>
        /// Runs the server method VC_GetAllUserIdentities on the user and splits the Result text on
        /// |. A fault yields an empty list. An empty Result text yields a list with one empty
        /// entry.
        /// </summary>
        private List<string> GetUserIdentities(string userId)
        {
            var request = BaseXml.CreateNewXMLDocument();
            XmlHelper.LoadXml(request, string.Format(CultureInfo.InvariantCulture, "<Item type='User' id='{0}' action='VC_GetAllUserIdentities'/>", userId));
            var response = BaseXml.CreateNewXMLDocument();
            _applyMethod.Apply(request, response);

            if(!Soap.HasAnyFault(response))
                return response.SelectSingleNode(SoapBodyPath + @"/Result").InnerText.Split('|').ToList();

            return new List<string>();
        }

        /// <summary>
        /// Runs VC_GetUserIsAliasIdentity and returns the id attribute of the returned item. A
        /// fault is rethrown as a server exception built from the response.
        /// </summary>
        private string GetUserIsAliasIdentityId(string userId)
        {
            var request = BaseXml.CreateNewXMLDocument();
            XmlHelper.LoadXml(request, "<Item type=\"User\" action=\"VC_GetUserIsAliasIdentity\" id=\"" + userId + "\" />");
            var response = BaseXml.CreateNewXMLDocument();
            _applyMethod.Apply(request, response);

            if (Soap.HasAnyFault(response))
                throw new Core.InnovatorServerException(response);

            return Soap.GetNotNullResponseItem(response, _errorLookup).Attributes["id"].Value;
        }

        /// <summary>
        /// Runs one get and returns its Result Item nodes, which still belong to the temporary
        /// response document. Any fault, including no items found, returns an empty list.
        /// </summary>
        private IEnumerable<System.Xml.XmlNode> GetItemNodesByRequest(string request)
        {
            var itemNodesList = new List<System.Xml.XmlNode>();

            var reqDom = BaseXml.CreateNewXMLDocument();
            XmlHelper.LoadXml(reqDom, request);
            var tempDom = BaseXml.CreateNewXMLDocument();
            _getItem.GetItem(reqDom, tempDom);
            
            if (!Soap.HasAnyFault(tempDom))
            {
                foreach (System.Xml.XmlNode node in tempDom.SelectNodes(SoapBodyPath + @"/Result/Item"))
                {
                    itemNodesList.Add(node);
                }
            }

            return itemNodesList;
        }

        #endregion
        #region Secure Message Commands

        /// <summary>
        /// Erases a secure message by updating disabled_by_id to the user's id attribute and
        /// disabled_on to the current time, converted to the session time zone. A message that
        /// already has disabled_by_id throws, reporting that id. The raw update response is
        /// returned.
        /// </summary>
        System.Xml.XmlDocument ISSVCManager.DisableSecureMessage(System.Xml.XmlElement userItem, System.Xml.XmlElement messageItem)
        {
            var disabledById = Aras.Server.Core.XmlItem.GetItemProperty(messageItem, "disabled_by_id");
            var id = Aras.Server.Core.XmlItem.GetItemProperty(messageItem, "id");

            if (!string.IsNullOrEmpty(disabledById))       
                throw new Core.InnovatorServerException(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_SMAlreadyErased"), disabledById));

            // DateTime.UtcNow is converted into a local string for the session's time zone before
            // it is stored.
            string utcString = I18NUtils.DateTimeConverter.ToLocalString((this._sessionI18NProvider.GetSessionI18nContext().GetTimeZone()), DateTime.UtcNow);

            var userId = userItem.GetAttribute(@"id");
            // string.ToString with a culture returns the same string, so disabledOn equals
            // utcString.
            var disabledOn = utcString.ToString(CultureInfo.InvariantCulture);
            var newDataRequest = BaseXml.CreateNewXMLDocument();

            var response = BaseXml.CreateNewXMLDocument();
            XmlHelper.LoadXml(newDataRequest,
                              String.Format(CultureInfo.InvariantCulture, @"<Item type='{0}' id='{1}' action='update'><disabled_by_id>{2}</disabled_by_id><disabled_on>{3}</disabled_on></Item>", "SecureMessage", id, userId, disabledOn));
            _updateItem.UpdateItem(newDataRequest, response);

            return response;
        }

        /// <summary>
        /// Adds the user's SecureMessageFlaggedBy relationship when flag is true, or removes it
        /// when false, under the SecureMessageReaderWriter identity. The change is mirrored in
        /// messageItem's Relationships. Existing flags are read from messageItem, not from the
        /// database. Flagging twice throws SSVC_UserAlreadyVoted, and unflagging without a flag
        /// throws SSVC_UserDidntVote. The returned envelope holds a copy of the updated message.
        /// </summary>
        System.Xml.XmlDocument ISSVCManager.UpdateFlaggedByIds(System.Xml.XmlElement userItem, System.Xml.XmlElement messageItem, bool flag)
        {

            var id = Aras.Server.Core.XmlItem.GetItemProperty(messageItem, "id");
            var flaggedByItems = messageItem.SelectNodes(@"Relationships/Item[@type='SecureMessageFlaggedBy']");
            var userId = Aras.Server.Core.XmlItem.GetItemProperty(userItem, "id");
            // The message's item type is looked up by name; its Id becomes source_type of the new
            // relationship.
            var itemType = _cacheItemType.GetItemType(CriteriaType.Name, messageItem.GetAttribute("type"));

            var responce = BaseXml.CreateNewXMLDocument();

            // Holds the flagged_by_id values currently attached to messageItem, used to decide
            // whether this user has already flagged it.
            var flaggedByIdsCount = new List<string>();

            if (flaggedByItems.Count > 0)
            {
                foreach (System.Xml.XmlNode item in flaggedByItems)
                {
                    flaggedByIdsCount.Add(Aras.Server.Core.XmlItem.GetItemProperty(item, "flagged_by_id"));
                }
            }

            var identity = Identity.GetByName("SecureMessageReaderWriter");
            using (this._secPermissions.GrantIdentity(identity))
            {
                var request = BaseXml.CreateNewXMLDocument();

                if (flag)
                {
                    if (!flaggedByIdsCount.Contains(userId))
                    {
                        flaggedByIdsCount.Add(userId);
                        XmlHelper.LoadXml(request,
                              String.Format(CultureInfo.InvariantCulture, @"<Item type='{0}' action='add'><source_type>{1}</source_type><source_id>{2}</source_id><flagged_by_id>{3}</flagged_by_id></Item>", "SecureMessageFlaggedBy", itemType.Id, id, userId));
                        _addItem.AddItem(request, responce);

                        // The new relationship item from the add response is attached to
                        // messageItem, so the returned message shows the flag without being read
                        // again.
                        XmlItem.AddRelationship(Soap.GetNotNullResponseItem(responce, _errorLookup), messageItem);
                    }
                    else
                    {
                        throw new Core.InnovatorServerException(string.Format(CultureInfo.InvariantCulture,_errorLookup.Lookup("SSVC_UserAlreadyVoted")));
                    }
                }
                else
                {
                    if (flaggedByIdsCount.Contains(userId))
                    {
                        flaggedByIdsCount.Remove(userId);

                        System.Xml.XmlNode relationshipItemToDelete = null;

                        foreach (System.Xml.XmlNode relItem in flaggedByItems)
                        {
                            // Compared as binary strings (CompareString with textCompare false),
                            // so the id must match exactly.
                            if (Operators.CompareString(Aras.Server.Core.XmlItem.GetItemProperty(relItem, "flagged_by_id"), userId, false) == 0)
                            {
                                relationshipItemToDelete = relItem;
                                break;
                            }
                        }

                        // The relationship node is removed from messageItem first and then deleted
                        // in the database by its id attribute.
                        XmlItem.RemoveRelationship(relationshipItemToDelete, messageItem);

                        this._deleteItem.DeleteItem("SecureMessageFlaggedBy", new[] { relationshipItemToDelete.Attributes[@"id"].Value });
                    }
                    else
                    {
                        throw new Core.InnovatorServerException(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_UserDidntVote")));
                    }
                }
            }

            // Clears whatever the add response left in the document, then rebuilds it as an
            // envelope and imports a copy of messageItem into the node returned by
            // MakeBordersImplementation.
            responce.RemoveAll();
            var responceWithBorders = Soap.MakeBordersImplementation(responce);
            BaseXml.ImportNode(messageItem, responce, responceWithBorders);

            return responce;
        }
        #endregion

        #region Manual mode
        /// <summary>
        /// Collects viewable files for aggregated items. Each item's aggregation_data names
        /// FileSelector and FileSelectorTemplate ids, which are fetched in one AML call. Each
        /// selector's reference is resolved for every item that lists it. The returned files are
        /// filtered by the selector's file types and tagged with selector, tooltip and
        /// markup-holder attributes. A file reached through items of different config ids throws
        /// SSVC_FileSelectedMoreThanOnce.
        /// </summary>
        System.Xml.XmlDocument ISSVCManager.GetFilesForViewing(System.Xml.XmlNodeList items)
        {
            var tempDom = BaseXml.CreateNewXMLDocument();
            var resultsDom = BaseXml.CreateNewXMLDocument();
            var request = BaseXml.CreateNewXMLDocument();

            Soap.MakeBordersImplementation(tempDom);
            Soap.MakeBordersImplementation(resultsDom);

            var fileSelectorsIds = new List<string>();
            var fileSelectorTemplatesIds = new List<string>();
            var markupHoldersDict = new Dictionary<string, MarkupHolder>();

            var itemsDict = new Dictionary<string, List<XmlNode>>();

            var amlRequest = string.Empty;

            foreach (System.Xml.XmlNode node in items)
            {
                // Every input item must carry aggregation_data; the item node is attached to the
                // deserialized data so ProcessItemsWithFS can record it.
                var feedDataItem = (AggregationData)DeserializeDataStringToObject(node.Attributes[@"aggregation_data"].Value, typeof(AggregationData));
                feedDataItem.ItemNode = node;

                // Both selector kinds share itemsDict, keyed by selector id, so a returned
                // selector is matched to its items by id whatever its kind.
                ProcessItemsWithFS(feedDataItem, "FileSelector", itemsDict, fileSelectorsIds);
                ProcessItemsWithFS(feedDataItem, "FileSelectorTemplate", itemsDict, fileSelectorTemplatesIds);
            }

            // Each entry is already a comma-joined group from one item, so joining again gives one
            // flat list of ids, possibly with repeats across items.
            if (fileSelectorsIds.Any())
            {
                amlRequest += string.Format(CultureInfo.InvariantCulture, @"<Item type='{0}' action='get'><id condition='in'>{1}</id></Item>",
                                                    "FileSelector", string.Join(",", fileSelectorsIds));
            }
            if (fileSelectorTemplatesIds.Any())
            {
                amlRequest += string.Format(CultureInfo.InvariantCulture, @"<Item type='{0}' action='get'><id condition='in'>{1}</id></Item>",
                                                    "FileSelectorTemplate", string.Join(",", fileSelectorTemplatesIds));
            }

            // No selectors on any item means no request is sent and the empty envelope is
            // returned.
            if (!string.IsNullOrEmpty(amlRequest))
            {
                XmlHelper.LoadXml(request, @"<AML>" + amlRequest + @"</AML>");
                _applyAml.Apply(request, tempDom);

                XmlNodeList filesSelectorsNodes = tempDom.SelectNodes(SoapBodyPath + @"/Result/Item");
                foreach (System.Xml.XmlNode itemForReq in filesSelectorsNodes)
                {
                    // filesSelectorId comes from the typeId attribute of the returned selector
                    // item and is written to each file as file_selector_type_id.
                    var filesSelectorId = itemForReq.Attributes["typeId"].Value;
                    var filesSelectorForDiscussionId = itemForReq.Attributes["id"].Value;

                    // itemsDict maps a selector id to the items that listed it, so each selector
                    // is applied to exactly those items.
                    foreach (System.Xml.XmlNode item in itemsDict[filesSelectorForDiscussionId])
                    {
                        if (item != null)
                        {
                            var itemId = Convert.ToString(XmlItem.GetItemProperty(item, "id"));
                            var itemItemType = Convert.ToString(XmlItem.GetItemProperty(item, "itemtype"));

                            // An itemtype property on the item is resolved through the cache to a
                            // type name; otherwise the type attribute is used.
                            string itemOldType = string.IsNullOrEmpty(itemItemType) ? item.Attributes["type"].Value : _cacheItemType.GetItemType(CriteriaType.Id, itemItemType).Name;

                            var reference = Convert.ToString(XmlItem.GetItemProperty(itemForReq, "reference"));
                            var filters = Convert.ToString(XmlItem.GetItemProperty(itemForReq, "filter"));

                            // Parsing splits the reference into LegacySyntax, passed on as the
                            // reference, and FunctionResult, which GetItemsByReference appends
                            // inside the item request it builds.
                            var fileSelector = _fileSelectorParser.Parse(reference);

                            // forFeedOnly false asks for file fields and the FileType View With
                            // data, instead of the short select used when aggregating.
                            var itemsForReq = ((ISSVCManager)this).GetItemsByReference(fileSelector.LegacySyntax, fileSelector.FunctionResult, itemOldType, new List<string>{ itemId }, false);

                            // The selector's filter is a |-separated list of file types; an empty
                            // filter lets every file through.
                            var fileTypesToProcess = string.IsNullOrEmpty(filters) ? new string[] { } : filters.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (itemsForReq != null)
                            {
                                foreach (System.Xml.XmlElement itm in itemsForReq)
                                {
                                    var fileType = XmlItem.GetItemProperty(itm, "file_type");

                                    // A file with no file_type also passes, even when the filter
                                    // lists types.
                                    if (string.IsNullOrEmpty(fileType) || fileTypesToProcess.Length == 0 || fileTypesToProcess.Contains(fileType))
                                    {
                                        var markupHolder = new MarkupHolder();
                                        var fileId = itm.GetAttribute(@"id");

                                        // The tooltip template belongs to the selector; File, Item
                                        // and ItemType variables are filled in for each file.
                                        var tooltipTemplateItem = XmlItem.GetItemProperty(itemForReq, "tooltip_template");
                                        if (!string.IsNullOrEmpty(tooltipTemplateItem))
                                        {

                                            var variablesForTooltip = new Dictionary<string, string>()
                                                                            {
                                                                                { "File", fileId },
                                                                                { "Item", itemId },
                                                                                { "ItemType", item.Attributes["typeId"].Value }
                                                                            };
                                            tooltipTemplateItem = GetTooltipFromTooltipTemplate(tooltipTemplateItem, variablesForTooltip, itemOldType);
                                            XmlItem.SetItemProperty(itm, "tooltip", tooltipTemplateItem);
                                        }

                                        itm.SetAttribute(@"file_selector_type_id", filesSelectorId);
                                        itm.SetAttribute(@"file_selector_id", filesSelectorForDiscussionId);

                                        if (!string.IsNullOrEmpty(fileSelector.FunctionResult))
                                        {
                                            // Set only when the reference called a function,
                                            // recording 1 or 0 for whether the file came back with
                                            // fr_Representation relationships.
                                            var hasFrep = itm.SelectSingleNode("Relationships/Item[@type='fr_Representation']") != null ? @"1" : @"0";
                                            itm.SetAttribute(@"file_selector_has_frep", hasFrep);
                                        }

                                        markupHolder.MarkupHolderId = itemId;
                                        markupHolder.Reference = reference;
                                        markupHolder.MarkupHolderKeyedName = XmlItem.GetItemProperty(item, "keyed_name");
                                        markupHolder.MarkupHolderConfigId = XmlItem.GetItemProperty(item, "config_id");
                                        markupHolder.MarkupHolderVersion = XmlItem.GetItemProperty(item, "generation");
                                        markupHolder.FileNode = itm;
                                        markupHolder.MarkupHolderItemTypeName = itemOldType;

                                        // One file can be reached from several items. Different
                                        // config ids are an error, while within one config id the
                                        // newer generation wins. Example: generations 2 and then
                                        // 10 keep 10, because both parse as int and compare
                                        // numerically, whereas a string compare would put 2 after
                                        // 10. A version that does not parse falls back to a binary
                                        // string compare.
                                        if (markupHoldersDict.ContainsKey(fileId))
                                        {
                                            if(!string.Equals(markupHoldersDict[fileId].MarkupHolderConfigId, markupHolder.MarkupHolderConfigId, System.StringComparison.Ordinal))
                                                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                                                    _errorLookup.Lookup("SSVC_FileSelectedMoreThanOnce"),
                                                        XmlItem.GetItemProperty(itm, "keyed_name"), markupHoldersDict[fileId].MarkupHolderKeyedName, markupHoldersDict[fileId].Reference,
                                                        markupHolder.MarkupHolderKeyedName, markupHolder.Reference));
                                            int existingGeneration;
                                            int newGeneration;
                                            bool isNewerGeneration = int.TryParse(markupHoldersDict[fileId].MarkupHolderVersion, out existingGeneration) && int.TryParse(markupHolder.MarkupHolderVersion, out newGeneration)
                                                ? existingGeneration < newGeneration
                                                : Operators.CompareString(markupHoldersDict[fileId].MarkupHolderVersion, markupHolder.MarkupHolderVersion, false) < 0;
                                            if (isNewerGeneration)
                                                markupHoldersDict[fileId] = markupHolder;
                                        }   
                                        else
                                            markupHoldersDict.Add(fileId, markupHolder);
                                    }
                                }
                            }
                        }
                    }
                }

                // Only the winning holder per file id is written back, so each file appears once
                // in the result, carrying its markup_holder attributes.
                foreach (KeyValuePair<string, MarkupHolder> kvpMarkupHoldersDict in markupHoldersDict)
                {
                    var file = (XmlElement)kvpMarkupHoldersDict.Value.FileNode;
                    file.SetAttribute(@"markup_holder_id", kvpMarkupHoldersDict.Value.MarkupHolderId);
                    file.SetAttribute(@"markup_holder_config_id", kvpMarkupHoldersDict.Value.MarkupHolderConfigId);
                    file.SetAttribute(@"markup_holder_keyed_name", kvpMarkupHoldersDict.Value.MarkupHolderKeyedName);
                    file.SetAttribute(@"markup_holder_itemtype_name", kvpMarkupHoldersDict.Value.MarkupHolderItemTypeName);

                    // A deep copy of the file node is imported, so the attributes set just above
                    // are part of the result.
                    resultsDom.DocumentElement.SelectSingleNode(SoapBodyPath + "/Result").AppendChild(resultsDom.ImportNode(kvpMarkupHoldersDict.Value.FileNode, true));
                }
            }
            
            return resultsDom;
        }

        /// <summary>
        /// For one aggregated item, registers the item under each distinct selector id of the given
        /// type (compared case-sensitively) and appends those ids, comma-joined, as one entry of
        /// fileSelectorsIds. Example: selectors S1, S1 and S2 of the type add the item to S1 and to
        /// S2 and append S1,S2. An item with none of the type adds nothing.
        /// </summary>
        private static void ProcessItemsWithFS(AggregationData aggrDataItem, string fsType, Dictionary<string, List<XmlNode>> itemsDict, List<string> fileSelectorsIds)
        {
            var listOfIdsOfFileSelectors = new List<string>();

            listOfIdsOfFileSelectors.AddRange(
                aggrDataItem.FileSelectors
                    .Where(fs => Operators.CompareString(fs.FileSelectorType, fsType, false) == 0)
                    .Select(fs => fs.FileSelectorId)
                    .Distinct());

            
            foreach (string fsId in listOfIdsOfFileSelectors)
            {
                if (itemsDict.ContainsKey(fsId))
                {
                    itemsDict[fsId].Add(aggrDataItem.ItemNode);
                }
                else
                {
                    List<XmlNode> nodes = new List<XmlNode>();
                    nodes.Add(aggrDataItem.ItemNode);
                    itemsDict.Add(fsId, nodes);
                }
            }


            if (listOfIdsOfFileSelectors.Any())
            {
                fileSelectorsIds.Add(string.Join(",", listOfIdsOfFileSelectors));
            }
        }
        #endregion  //Manual mode

        /// <summary>
        /// True when a DiscussionDefinition exists for the config id and type name. Otherwise the
        /// answer is whether the item type has a DiscussionTemplate, read from feedTemplateCache
        /// when one is given and stored there after the first database query. An empty configId
        /// goes straight to the template check.
        /// </summary>
        bool ISSVCManager.IsSSVCEnabled(string typeName, string itemTypeId, string configId, FeedTemplateCache feedTemplateCache)
        {
            if (string.IsNullOrEmpty(configId) || !DoesItemHaveDiscussionDefinition(typeName, configId))
            {
                if (feedTemplateCache != null)
                {
                    var hasDiscussionTemplate = feedTemplateCache.DoesItemTypeHaveDiscussionTemplate(typeName, itemTypeId);
                    // A null from the cache means the type was not looked up yet; the result is
                    // then queried once and cached for later calls.
                    if (!hasDiscussionTemplate.HasValue)
                    {
                        hasDiscussionTemplate = DoesItemTypeHaveDiscussionTemplate(typeName);
                        feedTemplateCache.AddItemTypeWhichHaveDiscussionTemplate(typeName, hasDiscussionTemplate.Value);
                    }
                    return hasDiscussionTemplate.Value;
                }

                return DoesItemTypeHaveDiscussionTemplate(typeName);
            }
            
            return true;
        }

        /// <summary>
        /// Parameterized SELECT on the DiscussionDefinition table by item config id and item type
        /// name; any row counts as true.
        /// </summary>
        private bool  DoesItemHaveDiscussionDefinition(string type, string configId)
        {
            var parameters = new Core.InnovatorDBCommandParameterCollection
                              {
                                  {@"@type", Core.InnovatorDataType.string_, type},
                                  {@"@configId", Core.InnovatorDataType.item_, configId}
                              };

            var rsDiscussionDefinitions = this._db.InnDatabase.ExecuteSelectCommand(
                            @"SELECT id
                            FROM innovator.DiscussionDefinition
                            WHERE item_config_id = @configId AND item_type_name = @type", parameters);

            return rsDiscussionDefinitions.HasRows;
        }

        /// <summary>
        /// Joins DiscussionTemplate to Itemtype through source_id and matches the type by its name;
        /// any row counts as true.
        /// </summary>
        private bool DoesItemTypeHaveDiscussionTemplate(string type)
        {
            var parameters = new Core.InnovatorDBCommandParameterCollection();
            parameters.Add(@"@type", Core.InnovatorDataType.string_, type);

            var discussionTemplateRs = this._db.InnDatabase.ExecuteSelectCommand(
                        @"SELECT dt.id
                        FROM innovator.DiscussionTemplate dt INNER JOIN innovator.Itemtype it ON dt.source_id = it.id
                        WHERE it.name = @type", parameters);

            return discussionTemplateRs.HasRows;
        }
        #region FileSelectorFunctions

        /// <summary>
        /// Handler for .$with_frep in file selector references. Parameters named xp- followed by
        /// letters, digits or underscores become representation property values. A parameter named
        /// type, matched ignoring case, becomes the representation type name. Any other parameter
        /// is ignored. It returns the representation request wrapped in a Relationships element,
        /// which ends up inside the item request.
        /// </summary>
        internal string FileSelectorWithFrepHandler(IEnumerable<FileSelectorParser.FunctionParam> paramsList)
        {
            //default values
            var representationOptions = new FileRepresentationRequestOptions();
            // Set explicitly so the representation options start from the non-criteria form before
            // properties are added.
            representationOptions.IsCriteriaRepresentation = false;

            foreach (var paramXpIterator in paramsList.Where(x => !x.Name.Equals(@"type", StringComparison.OrdinalIgnoreCase)))
            {
                if (Regex.IsMatch(paramXpIterator.Name, @"^xp\-[a-z0-9_]+$", RegexOptions.IgnoreCase))
                {
                    var paramName = paramXpIterator.Name;
                    var value = paramXpIterator.Value;
                    representationOptions.RepresentationProperties.Add(paramName, value);
                }
            }

            // SingleOrDefault throws if more than one type parameter is given.
            var typeFilter = paramsList.SingleOrDefault(x => x.Name.Equals(@"type", StringComparison.OrdinalIgnoreCase));
            if (typeFilter != null)
            {
                representationOptions.RepresentationTypeProperties.Add("name", typeFilter.Value);
            }

            var frepResult = _fileRepresentation.GetFileRepresentationRequest(representationOptions);
            return "<Relationships>" + frepResult.dom.OuterXml + "</Relationships>";
        }

        internal Dictionary<string, FileSelectorParser.FunctionHandler> GetFileSelectorFunctionHandlers()
        {
            // Function names are matched ignoring case, so .$WITH_FREP is handled the same way.
            return new Dictionary<string, FileSelectorParser.FunctionHandler>(StringComparer.OrdinalIgnoreCase)
            {
                { ".$with_frep", this.FileSelectorWithFrepHandler }
            };
        }
        #endregion

        /// <summary>
        /// Replaces each ${name} whose name is a key of variables with its value and leaves unknown
        /// names unchanged. Example: &lt;Item type='${type}' idlist='${id}'/&gt; with id a,b and
        /// type Part becomes type='Part' idlist='a,b'. String.Replace substitutes every occurrence
        /// of the same placeholder at once.
        /// </summary>
        internal static string PrepareVariablesInReference(string reference, Dictionary<string, string> variables)
        {
            var referenceWithVariables = reference;

            for (Match m = Regex.Match(reference, @"\$\{[^\}]*?\}"); m.Success; m = m.NextMatch())
            {
                var templateInReference = m.Value;
                var templateLength = templateInReference.Length;
                // Strips the leading ${ and the trailing }, so ${id} gives id.
                var templateName = templateInReference.Substring(2, templateLength - 3);

                string varValue;
                if (variables.TryGetValue(templateName, out varValue))
                {
                    referenceWithVariables = referenceWithVariables.Replace(templateInReference, varValue);
                }
            }

            return referenceWithVariables;
        }

        #region Get Items By Reference

        /// <summary>
        /// Kinds of file selector reference, chosen by DefineReferenceType and handled by the
        /// switch in GetItemsByReference.
        /// </summary>
        internal enum ReferenceType
        {
            ThisReference = 0,
            PropertyReferene = 1,
            RelationshipsReference = 2,
            AmlReference = 3
        }

        /// <summary>
        /// Resolves a reference for the given item ids into result items. this fetches the items
        /// themselves. A property name fetches the items, then the items its property points to. A
        /// chain such as A/B(prop) walks relationship types and then reads prop. An AML reference
        /// is sent after ${id} and ${type} substitution. Items carrying an itemtype property get
        /// typeId set and type replaced by that type's name. Any exception becomes an
        /// ArgumentException.
        /// </summary>
        System.Xml.XmlNodeList ISSVCManager.GetItemsByReference(string reference, string functionResult, string itemTypeName, List<string> idList, bool forFeedOnly)
        {
            var resultsDom = BaseXml.CreateNewXMLDocument();
            Soap.MakeBordersImplementation(resultsDom);

            var tempDom = BaseXml.CreateNewXMLDocument();
            // Slots: {0} type, {1} idlist, {2} select, {3} nested elements. functionResult is
            // appended inside every item built from this template, including the referenced-item
            // requests made by PerformPropertyRequest.
            var amlRequest = @"<Item type='{0}' {1} {2} action='get' >{3}" + functionResult + @"</Item>";

            var typeOfRequest = DefineReferenceType(reference);

            string select = @"classification, config_id, generation, keyed_name";
            try
            {
                switch (typeOfRequest)
                {
                    case ReferenceType.ThisReference:
                        //если информация нужна для отображения в фиде, то добавляется атрибут select для item
                        //если информация нужна для отображения в окне файл селектора, то select не проставляется с целью получения информации по всем свойствам
                        select = forFeedOnly ? string.Format("select='{0}'", select) : string.Empty;
                        amlRequest = string.Format(CultureInfo.InvariantCulture, amlRequest, itemTypeName, string.Format("idlist='{0}'", string.Join(",", idList)), select, string.Empty);

                        break;
                    case ReferenceType.PropertyReferene:
                        //если информация нужна для отображения в фиде, то добавляется атрибут select для item
                        //если информация нужна для отображения в окне файл селектора, то select не проставляется с целью получения информации по всем свойствам
                        select = forFeedOnly ? string.Format("select='{0}, {1}'", select, reference.ToLowerInvariant()) : string.Empty;
                        var propertyRequest = string.Format(CultureInfo.InvariantCulture, amlRequest, itemTypeName, string.Format("idlist='{0}'", string.Join(",", idList)), select, string.Empty);

                        // Returns the request for the referenced items, or an empty string when
                        // none were found, which then leads to a null result.
                        amlRequest = PerformPropertyRequest(tempDom, resultsDom, SoapBodyPath + @"/Result/Item", propertyRequest, amlRequest, reference.ToLowerInvariant(), forFeedOnly);

                        break;
                    case ReferenceType.RelationshipsReference:
                        var request = string.Empty;

                        // Example: A/B(related_id) gives propPath related_id and the chain A, B.
                        // The loop nests each request into the next one's source_id, giving B
                        // where source_id is in (A where source_id is in the ids).
                        var propPath = Regex.Match(reference, @"\(.*\)").Value;
                        reference = reference.Replace(propPath, string.Empty);
                        propPath = Regex.Replace(propPath, @"[\(\)]", string.Empty).ToLowerInvariant();

                        var itemsTypesChain = reference.Split('/');

                        //level relationships
                        for (int i = 0; i < itemsTypesChain.Length; i++)
                        {
                            if(string.IsNullOrEmpty(request))
                                request = string.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get'><source_id condition='in'>{1}</source_id></Item>", itemsTypesChain[i],
                                    string.Join(",", idList));
                            else
                                request = string.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get'><source_id condition='in'>{1}</source_id></Item>", itemsTypesChain[i], request);
                        }

                        //если необходимо find только related_id элементов, то без запроса свойства элементу это можно сделать с ленивой загрузкой
                        if (string.Compare(propPath, "related_id", StringComparison.OrdinalIgnoreCase) == 0 & forFeedOnly)
                        {
                            return PerformRelatedIdRequest(tempDom, resultsDom, SoapBodyPath + @"/Result/Item/" + propPath + @"/Item", request);
                        }

                        amlRequest = PerformPropertyRequest(tempDom, resultsDom, SoapBodyPath + @"/Result/Item", request, amlRequest, propPath, forFeedOnly);

                        break;
                    case ReferenceType.AmlReference:
                        //значения для запросов по Aml передаются через переменные (напр. ${id}, ${type})
                        var variables = new Dictionary<string, string>
                        {
                            { "id", string.Join(",", idList) },
                            { "type", itemTypeName }
                        };

                        // The AML reference itself becomes the request once ${id} is replaced by
                        // the comma-joined ids and ${type} by itemTypeName.
                        amlRequest = PrepareVariablesInReference(reference, variables);

                        break;
                }

                // An empty request here, as from a property lookup that found no ids, skips the
                // call and returns null.
                if(!string.IsNullOrEmpty(amlRequest))
                {
                    XmlHelper.LoadXml(tempDom, @"<AML>" + amlRequest + @"</AML>");
                    _applyAml.Apply(tempDom, resultsDom);
                    XmlNodeList resultNodes = resultsDom.SelectNodes(SoapBodyPath + @"/Result/Item");

                    if (resultNodes != null)
                    {
                        foreach (XmlNode node in resultNodes)
                        {
                            var xmlElement = node as XmlElement;
                            if (xmlElement != null)
                            {
                                // The itemtype property holds an item type id; it is kept in
                                // typeId, and type is replaced with that type's name.
                                var typeId = XmlItem.GetItemProperty(node, "itemtype");
                                if (!string.IsNullOrEmpty(typeId))
                                {
                                    xmlElement.SetAttribute("typeId", typeId);
                                    var itemTypeRecord = _cacheItemType.GetItemType(CriteriaType.Id, typeId);
                                    string oldVersionType = itemTypeRecord.Name;
                                    xmlElement.SetAttribute("type", oldVersionType);
                                }
                            }
                        }

                        return resultNodes;
                    }
                }
                return null;
            }
            catch
            {
                // Every failure, including faults thrown by the helpers, surfaces as one message:
                // SSVC_NotAllItemsAggregated when aggregating, SSVC_NotAllFilesCollected
                // otherwise.
                throw new ArgumentException(_errorLookup.Lookup(forFeedOnly ? "SSVC_NotAllItemsAggregated" : "SSVC_NotAllFilesCollected"));
            }
            
        }

        /// <summary>
        /// Loads itemForReq into the first document, runs it into the second and returns the nodes
        /// at xPath. The zero fault returns null; any other fault throws a FaultException with code
        /// 20.
        /// </summary>
        private System.Xml.XmlNodeList PerformRelatedIdRequest(System.Xml.XmlDocument request, System.Xml.XmlDocument tempDom, string xPath, string itemForReq)
        {
            XmlHelper.LoadXml(request, itemForReq);

            _getItem.GetItem(request, tempDom);

            if (!Soap.HasZeroFault(tempDom))
            {
                if (Soap.HasAnyFault(tempDom))
                    throw new FaultException(new FaultReason(Soap.GetFaultString(tempDom)), new FaultCode("20"), "Action");

                return tempDom.SelectNodes(xPath);
            }
            else
                return null;
        }

        /// <summary>
        /// Runs itemForReq and gathers, from each result item at xPath, the id held in prop: its
        /// text, or the id of a nested Item. It formats mainItemTemplate into one get by idlist of
        /// those ids. type comes from the last property that had a value, and that single type is
        /// used for every collected id. The zero fault or no ids yields an empty string; other
        /// faults throw.
        /// </summary>
        private string PerformPropertyRequest(System.Xml.XmlDocument request, System.Xml.XmlDocument tempDom,
            string xPath, string itemForReq, string mainItemTemplate, string prop, bool forFeedOnly = true)
        {
            XmlHelper.LoadXml(request, itemForReq);

            _getItem.GetItem(request, tempDom);

            var itemRequest = string.Empty;
            var innerElementsRequest = string.Empty;
            var addProps = string.Empty;
            var type = string.Empty;
            var idlist = new List<string>();

            if (!Soap.HasZeroFault(tempDom))
            {
                if (Soap.HasAnyFault(tempDom))
                    throw new Exception(Soap.GetFaultString(tempDom));

                foreach (System.Xml.XmlNode node in tempDom.SelectNodes(xPath))
                {
                    var propertyNode = (XmlElement)node.SelectSingleNode(prop);
                    // IsEmpty is true for an element written as <prop/>; such empty properties are
                    // skipped.
                    if (propertyNode != null && !propertyNode.IsEmpty)
                    {
                        type = propertyNode.Attributes[@"type"].Value;
                        var propertyNodeId = propertyNode.InnerText;

                        var item = propertyNode.SelectSingleNode(@"Item");
                        if (item != null)
                        {
                            type = item.Attributes[@"type"].Value;
                            propertyNodeId = item.Attributes[@"id"].Value;
                        }
                        
                        idlist.Add(propertyNodeId);
                    }
                }
                if (!string.IsNullOrEmpty(type))
                {
                    if (forFeedOnly)
                    {
                        // In feed mode the select lists every item-typed property of the
                        // referenced type plus classification, generation, keyed_name and
                        // itemtype. If the type has no item-typed property, no select is set and
                        // all properties come back.
                        var properties = ItemTypeInfoModelExtensions.GetProperties(_cacheItemType.GetItemType(CriteriaType.Name, type), _cacheProperties);
                        for (int i = 0; i < properties.Count; i++)
                        {
                            if (properties[i].DataType == InnovatorDataType.item_)
                            {
                                if (string.IsNullOrEmpty(addProps))
                                    addProps = properties[i].Name;
                                else
                                    addProps = addProps + ", " + properties[i].Name;
                            }
                        }

                        if (!string.IsNullOrEmpty(addProps))
                        {
                            addProps = @"select='" + addProps + @", classification, generation, keyed_name, itemtype'";
                        }
                    }
                    else
                    {
                        // For the file selector window: basic file fields plus a nested FileType
                        // request whose View With relationships are limited by a where on
                        // application SSVC, selecting the related viewer_url.
                        addProps = @"select='id,filename,file_type,keyed_name'";

                        innerElementsRequest = "" +
                        "\t\t<file_type>" +
                        "\t\t\t<Item type=\"FileType\" action=\"get\" select=\"id\">" +
                        "\t\t\t\t<Relationships>" +
                        "\t\t\t\t\t<Item type=\"View With\" action=\"get\" select=\"related_id(viewer_url)\" where=\"application='SSVC'\" />" +
                        "\t\t\t\t</Relationships>" +
                        "\t\t\t</Item>" +
                        "\t\t</file_type>";
                    }

                    // Fills the template with the referenced type, the gathered ids and these
                    // select and nested parts; functionResult in the template is carried along.
                    itemRequest += string.Format(CultureInfo.InvariantCulture, mainItemTemplate, type,
                        string.Format("idlist='{0}'", string.Join(",", idlist)), addProps, innerElementsRequest);
                }
            }
            return itemRequest;
        }

        /// <summary>
        /// Tests are applied in order. Exactly this, in any letter case, gives ThisReference. Text
        /// starting with &lt;Item after optional whitespace gives AmlReference. Any parenthesized
        /// part gives RelationshipsReference. Anything else is a property name. An AML reference
        /// containing parentheses stays AML because its test comes first.
        /// </summary>
        internal static ReferenceType DefineReferenceType(string reference)
        {
            Regex thisText = new Regex(@"^(?i)this(?-i)$");
            if (thisText.IsMatch(reference))
                return ReferenceType.ThisReference;

            Regex amlText = new Regex(@"^\s*<Item");
            if (amlText.IsMatch(reference))
                return ReferenceType.AmlReference;

            Regex methodText = new Regex(@"\(.*\)");
            if (methodText.IsMatch(reference))
                return ReferenceType.RelationshipsReference;

            return ReferenceType.PropertyReferene;
        }
        #endregion

        /// <summary>
        /// Rewrites an incoming SecureMessage get in place before it runs. A select that names
        /// comments also gets disabled_by_id. Existing relationship requests other than
        /// SecureMessageFlaggedBy and SecureMessageVisibilityFilter are removed. Markup, Audio and
        /// Video requests are added according to the classification criterion. The two kept types
        /// are added when they are missing.
        /// </summary>
        void ISSVCManager.SecureMessageOnBeforeGet(System.Xml.XmlDocument inDom)
        {
            var requiredItemTypes = new Dictionary<string, bool>
            {
                {"SecureMessageFlaggedBy",      true},
                {"SecureMessageVisibilityFilter",  true}
            };

            var originalItemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string originalSelectAttributeValue = originalItemNode.GetAttribute(@"select");
            // Contains works on substrings, so any select text containing comments triggers this,
            // and it runs only while disabled_by_id is not yet present.
            if (!string.IsNullOrEmpty(originalSelectAttributeValue)
                && originalSelectAttributeValue.Contains("comments")
                && !originalSelectAttributeValue.Contains("disabled_by_id"))
            {
                originalItemNode.SetAttribute(@"select", originalSelectAttributeValue + ", disabled_by_id");
            }

            // The path is relative to the document, so an existing Relationships element is found
            // only when Item is the document element.
            XmlElement relationshipsNode = (XmlElement)inDom.SelectSingleNode("Item/Relationships");
            bool wasRelationshipsNodeInDom = false;

            if (relationshipsNode == null)
            {
                relationshipsNode = inDom.CreateElement("Relationships");
            }
            else
            {
                wasRelationshipsNodeInDom = true;
                foreach (XmlNode child in relationshipsNode.SelectNodes("Item"))
                {
                    string relationshipType = ((XmlElement)child).GetAttribute(@"type");
                    if (!requiredItemTypes.ContainsKey(relationshipType))
                    {
                        relationshipsNode.RemoveChild(child);
                    }
                    else
                    {
                        // A type already present is marked so it is not added a second time below.
                        requiredItemTypes[relationshipType] = false;//already in dom
                    }
                }
            }
            // With no classification criterion, Markup, Audio and Video requests are all added. A
            // value must match exactly, in case too, to add just its own request.
            string classification = XmlItem.GetItemProperty(inDom, "classification");
            CreateAndAppendNode(inDom, new Dictionary<string, string>
                                        {
                                            {"type", "SecureMessageMarkup"},
                                            {"action", @"get"}
                                        }, string.IsNullOrEmpty(classification) || String.Equals(classification, "Markup", StringComparison.Ordinal), relationshipsNode);

            CreateAndAppendNode(inDom, new Dictionary<string, string>
                                        {
                                            {"type", "SecureMessageAudio"},
                                            {"action", @"get"},
                                            {"select", "source_id,media_file"}
                                        }, string.IsNullOrEmpty(classification) || String.Equals(classification, "Audio", StringComparison.Ordinal), relationshipsNode);

            CreateAndAppendNode(inDom, new Dictionary<string, string>
                                        {
                                            {"type", "SecureMessageVideo"},
                                            {"action", @"get"},
                                            {"select", "source_id,media_file"}
                                        }, string.IsNullOrEmpty(classification) || String.Equals(classification, "Video", StringComparison.Ordinal), relationshipsNode);

            CreateAndAppendNode(inDom, new Dictionary<string, string>
                                        {
                                            {"type", "SecureMessageFlaggedBy"}, 
                                            {"action", @"get"},
                                            {"select", "flagged_by_id"}
                                        }, requiredItemTypes["SecureMessageFlaggedBy"], relationshipsNode);

            // related_expand 0 keeps related_id from being expanded into a full item, so only
            // is_creator and the related id come back.
            CreateAndAppendNode(inDom, new Dictionary<string, string> 
                                        {
                                            {"type", "SecureMessageVisibilityFilter"}, 
                                            {"action", @"get"}, 
                                            {"select", "is_creator,related_id"},
                                            {"related_expand", "0" }
                                        }, requiredItemTypes["SecureMessageVisibilityFilter"], relationshipsNode);

            // A newly created Relationships element is not yet attached, so it is added to the
            // document element; an existing one was edited where it is.
            if(!wasRelationshipsNodeInDom)
                inDom.DocumentElement.AppendChild(inDom.ImportNode(relationshipsNode, true));
        }

        /// <summary>
        /// Adds an Item with the given attributes to destNode only when isRequired is true.
        /// </summary>
        private static void CreateAndAppendNode(System.Xml.XmlDocument inDom, Dictionary<string, string> attributes,
            bool isRequired, XmlElement destNode)
        {
            if (isRequired)
            {
                XmlElement node = CreateNewNode(inDom, @"Item", attributes);

                //append markup/audio/video
                destNode.AppendChild(node);
            }
        }

        /// <summary>
        /// Creates an element in inDom and copies every attribute from the dictionary onto it.
        /// </summary>
        private static XmlElement CreateNewNode(System.Xml.XmlDocument inDom, string name, Dictionary<string, string> attributes)
        {
            XmlElement newNode = inDom.CreateElement(name);
            foreach (var attributeIterator in attributes)
            {
                newNode.SetAttribute(attributeIterator.Key, attributeIterator.Value);
            }

            return newNode;
        }

        //поиск динамических шаблонов ($...{} and so on)
        //выборка конкретных полей в шаблоне (${foldable_item:id/code('File')})
        //шаблон предполагает выборку значения только из одного экземпляра.
        //несколько подобных шаблонов могут выбирать значения из разных релейшенсов в рамках одного типа
        //в шаблоне может присутствовать только одна выборка из каждого типа
        //Применение ко всем полям этой выборки одинаково
        public string GetTooltipFromTooltipTemplate(string tooltipTemplate, Dictionary<string, string> requiredItemsIds,
            string itemTypeName)
        {
            // Fills ${Subject:property}, ${Subject:@attribute} and ${Subject:property(path)}
            // placeholders with values read from the items named in requiredItemsIds. Reads run
            // under the Super User identity for the span of the using block. Text without any
            // placeholder is returned unchanged.
            var ss = Identity.GetByName("Super User");
            using (this._secPermissions.GrantIdentity(ss))
            {
                // Matches ${, a subject of word characters or spaces, a colon, an optional @, a
                // property name, an optional parenthesized path, and then }. Examples:
                // ${File:filename} and ${Item:description(//b)}.
                Regex regExTemplate = new Regex(@"\${[\w\s]+:@?[\w_]+(\(.*?\))?}");
                if (regExTemplate.IsMatch(tooltipTemplate))
                {
                    var listOfCriterias = new List<Criteria>();
                    // The text null, in any letter case, becomes a null Id, which makes every
                    // placeholder for that subject unavailable.
                    var requiredItems = requiredItemsIds.Select(item => new RequiredItem
                        {
                            Name = item.Key,
                            Id = String.Compare(item.Value, "null", StringComparison.OrdinalIgnoreCase) == 0 ? null : item.Value
                        }).ToList();

                    foreach (var match in regExTemplate.Matches(tooltipTemplate))
                    {
                        var item = new Criteria {OriginalCriteria = match.ToString()};

                        // Removing braces and dollar signs and splitting on the colon turns
                        // ${File:@id} into File and @id.
                        var criteria = Regex.Replace(item.OriginalCriteria, @"[{}$]", string.Empty).Split(':');
                        item.Subject = criteria[0];

                        //get property or atribute name
                        if (criteria[1].Contains("@"))
                        {
                            criteria[1] = criteria[1].Replace("@", string.Empty);
                            item.IsAttribute = true;
                        }

                        //get path before property
                        Regex pathBeforeProperty = new Regex(@"\(.*\)");
                        var relationshipPath = string.Empty;
                        var propertyName = criteria[1];
                        if (pathBeforeProperty.IsMatch(criteria[1]))
                        {
                            // The parenthesized part is cut out of the property name and kept,
                            // without its parentheses, as the XPath. Example: description(//b)
                            // gives property description and XPath //b.
                            relationshipPath = pathBeforeProperty.Match(criteria[1]).Value;
                            propertyName = propertyName.Replace(relationshipPath, string.Empty);
                            relationshipPath = relationshipPath.Substring(1, relationshipPath.Length - 2);
                        }

                        item.XPath = relationshipPath;
                        item.Property = propertyName;

                        var requiredItemForCriteria = requiredItems.FirstOrDefault(
                            itm => String.Compare(itm.Name, item.Subject, StringComparison.OrdinalIgnoreCase) == 0);
                        // A subject that is not a variable name but equals itemTypeName falls back
                        // to the Item variable. Example: ${Part:name} for a Part item reads from
                        // the Item variable's item.
                        if (requiredItemForCriteria == null)
                        {
                            if (String.Compare(itemTypeName, item.Subject, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                requiredItemForCriteria =
                                    requiredItems.FirstOrDefault(
                                        itm => String.Compare(itm.Name, "Item", StringComparison.OrdinalIgnoreCase) == 0);
                            }
                        }

                        // Fetched once per RequiredItem; later placeholders naming the same
                        // subject reuse the loaded node.
                        if (requiredItemForCriteria != null && requiredItemForCriteria.Item == null)
                            requiredItemForCriteria.Item = GetItemHelper(itemTypeName, requiredItemForCriteria.Name, requiredItemForCriteria.Id);

                        // Unavailable when no variable matched, the fetch returned nothing, or the
                        // id is null or empty.
                        item.IsUnavailable = requiredItemForCriteria?.Item == null ||
                                             string.IsNullOrEmpty(requiredItemForCriteria.Id);

                        item.RequiredItem = requiredItemForCriteria;
                        listOfCriterias.Add(item);
                    }

                    foreach (Criteria item in listOfCriterias)
                    {
                        string value;
                        if (item.IsUnavailable)
                        {
                            value = _errorLookup.Lookup("SSVC_Unavailable");
                        }
                        else
                        {
                            // @ placeholders read an attribute of the item element; all others
                            // read a property value.
                            value = item.IsAttribute
                                ? ((XmlElement) item.RequiredItem.Item).GetAttribute(item.Property)
                                : XmlItem.GetItemProperty(item.RequiredItem.Item, item.Property);

                            if (string.Compare(item.Property, "filename", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // Example: report.pdf becomes report.
                                value = Path.GetFileNameWithoutExtension(value); //Cut off extension from filename
                            }

                            if (!string.IsNullOrEmpty(item.XPath))
                            {
                                var requiredItemInDom = Aras.Server.Core.BaseXml.CreateNewXMLDocument();
                                // The value is parsed as XML under a root element and the XPath is
                                // evaluated against that document. Example: <b>Hi</b> there with
                                // //b yields Hi, and no match yields an empty string.
                                XmlHelper.LoadXml(requiredItemInDom, string.Format(CultureInfo.InvariantCulture,"<root>{0}</root>",value));
                                var rootNode = requiredItemInDom.SelectSingleNode(item.XPath);
                                value = rootNode != null ? rootNode.InnerText : string.Empty;
                            }
                        }

                        // Replace swaps every occurrence of the same placeholder text with the
                        // value in one step.
                        tooltipTemplate = tooltipTemplate.Replace(item.OriginalCriteria, value);
                    }

                }

                return tooltipTemplate;
            }
        }

        /// <summary>
        /// Picks the item type for a variable: the name Item maps to itemTypeName, and any other
        /// name, such as File or ItemType, is used as the type itself. Returns the fetched Result
        /// item. A missing type or id, a fault, or a server exception from GetItem gives null, and
        /// the caller then shows SSVC_Unavailable.
        /// </summary>
        private System.Xml.XmlNode GetItemHelper(string itemTypeName, string requiredItemName, string id)
        {
            var itemTypeNameCheck = String.Compare(requiredItemName, @"Item", StringComparison.OrdinalIgnoreCase) == 0 ? itemTypeName : requiredItemName;
            if (!string.IsNullOrEmpty(itemTypeNameCheck) && !string.IsNullOrEmpty(id))
            {
                var reqDom = BaseXml.CreateNewXMLDocument();
                var tempDom = BaseXml.CreateNewXMLDocument();
                var amlRequest = string.Format(CultureInfo.InvariantCulture,
                    "<Item type='{0}' id='{1}' action='get' />", itemTypeNameCheck, id);

                XmlHelper.LoadXml(reqDom, amlRequest);

                try
                {
                    _getItem.GetItem(reqDom, tempDom);

                    if (!Soap.HasAnyFault(tempDom))
                        return tempDom.SelectSingleNode(SoapBodyPath + @"/Result/Item");
                }
                catch(Aras.Server.Core.InnovatorServerException)
                {
                    return null;
                }
            }

            return null;
        }
    }
}
