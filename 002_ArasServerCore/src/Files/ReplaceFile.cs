/*
 * Runs as an internal server method that switches every item property holding one File id to
 * another File id. It validates the request item, loads the old file's locators, and for each
 * referencing item rewrites the file columns directly in SQL, between change-tracker BeforeAction
 * and AfterAction calls. It then re-reads the affected items with one AML get per item type and
 * runs the FCIOnAfterUpdate method once per type on that result. A file whose single locator
 * points at the global or orphaned container is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Files
{
    internal class ReplaceFile : IInternalMethod
    {
        private readonly IApplyAml _applyAml;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheMethod _cacheMethod;
        private readonly IChangeTracker _changeTracker;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IFileContainerLocator _fileContainerLocator;
        private readonly IMethodEvaluator _methodEvaluator;

        public ReplaceFile(
            IApplyAml applyAml,
            ICacheItemType cacheItemType,
            ICacheMethod cacheMethod,
            IChangeTracker changeTracker,
            IDatabase database,
            IErrorLookup errorLookup,
            IFileContainerLocator fileContainerLocator,
            IMethodEvaluator methodEvaluator)
        {
            _applyAml = applyAml;
            _cacheItemType = cacheItemType;
            _cacheMethod = cacheMethod;
            _changeTracker = changeTracker;
            _database = database;
            _errorLookup = errorLookup;
            _fileContainerLocator = fileContainerLocator;
            _methodEvaluator = methodEvaluator;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // The request must hold an Item of type File with both id (the file being replaced)
            // and newId; a wrong type or a missing value throws before anything is changed.
            var item = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            if (!string.Equals(item.GetAttribute("type"), "File", StringComparison.Ordinal))
            {
                throw new InnovatorServerException("Item 'type' attribute can have only 'File' value.");
            }

            string oldFileId = item.GetAttribute("id");
            if (string.IsNullOrEmpty(oldFileId))
            {
                throw new ArgumentException("Attribute 'id' is missing in the request.");
            }

            string fileId = item.GetAttribute("newId");
            if (string.IsNullOrEmpty(fileId))
            {
                throw new ArgumentException("Attribute 'newId' is missing in the request.");
            }

            var allLocatorsConnectedToFile = _fileContainerLocator.GetByFileId(new string[] { oldFileId });
            // The skip needs exactly one locator; a file with further locators to real items is
            // processed, and a file with no locators produces an AML request with no items and no
            // method runs.
            if (allLocatorsConnectedToFile.Count == 1 && 
                allLocatorsConnectedToFile.First().ContainerId is (FileContainerLocator.GlobalFilesContainerId or FileContainerLocator.OrphanedFilesContainerId))
            {
                // Skip the file which is in global files container because it is controlled by File Administrator.
                return;
            }

            // Grouping by container id gives one update per referencing item, covering all of its
            // properties that hold the old file.
            var allLocatorsGroupedByContainer = allLocatorsConnectedToFile.GroupBy(locator => locator.ContainerId);
            // Maps each item type id to the ids of its affected items, for the re-read request and
            // the after-update calls below.
            var containerTypeConteinersDictionary = new Dictionary<string, List<string>>();
            foreach (var containerLocators in allLocatorsGroupedByContainer)
            {
                ItemTypeInfo itemTypeInfo = null;
                var containerPropsOfItem = new List<string>();
                foreach (var locator in containerLocators)
                {
                    // The item type is resolved from the first locator of each group only, and
                    // that step also records the item id once under its type.
                    if (itemTypeInfo == null)
                    {
                        itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, locator.ContainerTypeId);
                        if (!containerTypeConteinersDictionary.ContainsKey(locator.ContainerTypeId))
                        {
                            containerTypeConteinersDictionary.Add(locator.ContainerTypeId, new List<string> { locator.ContainerId });
                        }
                        else
                        {
                            containerTypeConteinersDictionary[locator.ContainerTypeId].Add(locator.ContainerId);
                        }
                    }

                    containerPropsOfItem.Add(locator.ContainerPropertyName);
                }

                // BeforeAction and AfterAction bracket the SQL update for the same type and item
                // id, and the returned state is passed through to AfterAction.
                IActionState actionState = _changeTracker.BeforeAction("Update", ChangeType.Modify, itemTypeInfo, new[] { containerLocators.Key });
                UpdateFileContainer(itemTypeInfo, containerLocators.Key, containerPropsOfItem, fileId);
                _changeTracker.AfterAction("Update", ChangeType.Modify, itemTypeInfo, new[] { containerLocators.Key }, null, actionState);
                // UpdateFileContainer rewrote the list entries into SET clauses, so the list no
                // longer holds property names.
                containerPropsOfItem.Clear();
            }

            // Builds one get per item type; for example, type T with items I1 and I2 gives <Item
            // typeId='T' idlist='I1,I2' action='get' /> inside <AML>.
            string amlRequest = containerTypeConteinersDictionary.Aggregate("<AML>", (request, container) => string.Format(CultureInfo.InvariantCulture, "{0}\n\t<Item typeId='{1}' idlist='{2}' action='get' />", request, container.Key, string.Join(",", container.Value)));
            amlRequest += "\n</AML>";
            var itemsToAfterUpdate = BaseXml.CreateNewXMLDocument();
            itemsToAfterUpdate.LoadXml(amlRequest);
            var afterUpdateQueryResult = BaseXml.CreateNewXMLDocument();
            // The items are read after the SQL updates, so the result holds the new file ids.
            _applyAml.Apply(itemsToAfterUpdate, afterUpdateQueryResult);

            // The method is looked up once and then executed for each item type.
            string methodId = _cacheMethod.GetMethodIdByName("FCIOnAfterUpdate");
            CacheMethodInfo method = _cacheMethod.GetMethodInfo(methodId);
            foreach (var containerTypeIdDictionary in containerTypeConteinersDictionary)
            {
                // Each call receives the whole query result for all types, while the event
                // arguments carry that type's id and a map from each item id to itself; permission
                // checks are skipped.
                var afterUpdateEventArgs = new OnAfterUpdateEventArgs(containerTypeIdDictionary.Key, null, containerTypeIdDictionary.Value.ToDictionary(p => p, p => p));
                _methodEvaluator.ExecuteMethod(method, afterUpdateQueryResult, outDom, EventSpecificData.NoData, afterUpdateEventArgs, CheckPermissionsMode.NoCheck);
            }
        }

        private void UpdateFileContainer(ItemTypeInfo itemType, string id, List<string> properties, string fileId)
        {
            var database = _database.InnDatabase;
            // Each property name is quoted and rewritten in place into a SET clause sharing the
            // single @file_id parameter; for example, names a and b give a = @file_id, b =
            // @file_id with quoting.
            for (int i = 0; i < properties.Count; ++i)
            {
                properties[i] = string.Format(CultureInfo.InvariantCulture, "{0} = @file_id", database.QuoteName(properties[i]));
            }

            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@file_id", InnovatorDataType.item_, fileId },
                { "@id", InnovatorDataType.item_, id }
            };
            // The UPDATE writes to the item's table by id directly, which is why the change
            // tracker and FCIOnAfterUpdate are invoked explicitly around it and after it.
            database.ExecuteSQL(string.Format(CultureInfo.InvariantCulture, "UPDATE {0} \nSET {1} \nWHERE [ID] = @id", itemType.TableName(_database.InnDatabase), string.Join(",\n", properties)), parameters);
        }
    }
}
