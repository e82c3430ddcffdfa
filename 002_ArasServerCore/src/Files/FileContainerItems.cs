using System;
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;

namespace Aras.Server.Core.Files
{
    internal class FileContainerItems : IFileContainerItems
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheMethod _cacheMethod;
        private readonly IDatabase _database;
        private readonly IEditItemModule _editItem;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly IFileContainerItemsDataLayer _dataLayer;
        private readonly IFileManager _fileManager;
        private readonly ISecurityPermissions _secPermissions;
        private readonly IGuidModule _guidModule;

        public FileContainerItems(ICacheItemType cacheItemType, ICacheMethod cacheMethod, IDatabase database, IEditItemModule editItem, IMethodEvaluator methodEvaluator, IFileContainerItemsDataLayer dataLayer, IFileManager fileManager, ISecurityPermissions secPermissions, IGuidModule guidModule)
        {
            _cacheItemType = cacheItemType;
            _cacheMethod = cacheMethod;
            _database = database;
            _editItem = editItem;
            _methodEvaluator = methodEvaluator;
            _dataLayer = dataLayer;
            _fileManager = fileManager;
            _secPermissions = secPermissions;
            _guidModule = guidModule;
        }

        public void RemoveItemTypeFromFileContainerItemsIfNeeded(string itemTypeId)
        {
            IInnovatorDatabase databse = _database.InnDatabase;
            string sql =
                @" SELECT id " +
                @" FROM " + databse.GetTableName("Property") +
                @" WHERE data_source = @data_source AND source_id = @source_id " +
                @" AND data_type = @data_type";
            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@data_source", InnovatorDataType.item_, CommonFileMethods.SpecialItemTypes["File"]);
            parameters.Add("@source_id", InnovatorDataType.item_, itemTypeId);
            parameters.Add("@data_type", InnovatorDataType.string_, "item");
            // If any other item-typed property still points at File from this type, the type keeps
            // its Morphae entry.
            if (!databse.ExecuteSelectCommand(sql, parameters).Eof)
            {
                // We don't want to remove the relationship if there's another file property referencing this type.
                return;
            }

            // The removal is done by a server method that receives an on-before-delete event for
            // this single type, with permission checks turned off.
            string methodId = _cacheMethod.GetMethodIdByName("RemoveITFromFileContainerItems");
            CacheMethodInfo info = _cacheMethod.GetMethodInfo(methodId);
            _methodEvaluator.ExecuteMethod(info, null, BaseXml.CreateNewXMLDocument(), EventSpecificData.None,
                new OnBeforeDeleteEventArgs(itemTypeId, new List<string> { itemTypeId }), Aras.IOME.CheckPermissionsMode.NoCheck);
        }

        public void AddItemTypeToFileContainerItemsIfNeeded(string itemTypeId)
        {
            // The cached item type is used here, so a missing ID gives a null and then a
            // NullReferenceException.
            if (_cacheItemType.GetItemType(CriteriaType.Id, itemTypeId).ImplementationType == ImplementationType.Polymorphic)
            {
                // We don't need to add polymorphic item types because when a file is applied to the container all concrete implementations
                // Will automatically be added. Otherwise, adding relationships between the FileContainerItems type and multiple item types
                // That are sub-classes of one another (eg Part->Document, FileContainerItems->Document) can result in an infinite loop.
                return;
            }

            string[] existingFileContainerItemsMorphaContainingItemType = _dataLayer.GetFileContainerItemsMorphaeIds(new[] { itemTypeId });

            if (existingFileContainerItemsMorphaContainingItemType.Length > 0)
            {
                // We already have a FileContainerItems Morpha containing itemTypeId.
                return;
            }

            string fileContainerItemsId = CommonFileMethods.SpecialItemTypes["FileContainerItems"];
            // The Morphae ID is derived from the pair of container and type IDs, so adding the
            // same type again yields the same ID.
            string morphaId = _guidModule.CalculateDeterministicId(new[] { fileContainerItemsId, itemTypeId });

            string aml =
                @"<Item type=""ItemType"" id=""" + fileContainerItemsId + @""" action=""edit"" doGetItem=""0"">
					<Relationships>
						<Item type=""Morphae"" action=""add"" id=""" + morphaId + @"""> 
							<source_id>" + fileContainerItemsId + @"</source_id>
							<related_id>" + itemTypeId + @"</related_id>
						</Item>
					</Relationships>
				</Item>";
            // The edit runs under the Super User identity, and any fault in the response is raised
            // as an exception.
            ApplyAmlAsSuperUser(_editItem, aml);
        }

        public string[] GetFileContainerItemsMorphaeIds(string[] relatedItemTypeIds)
        {
            return _dataLayer.GetFileContainerItemsMorphaeIds(relatedItemTypeIds);
        }

        /// <summary>
        /// This method removes item types from the FileContainerItems relationship. Never call this method to
        /// remove only a single itemType at a time, but aggregate the itemTypeIds to remove and call once.
        /// </summary>
        /// <param name="itemTypeIds">The item types ids to remove.</param>
        public void RemoveItemTypeFromFileContainerItems(string[] itemTypeIds)
        {
            // When no Morphae entry exists, no files are deleted and no edit is made.
            string[] morphaIdsToRemove = GetFileContainerItemsMorphaeIds(itemTypeIds);

            if (morphaIdsToRemove.Length == 0)
            {
                return;
            }

            // Files are deleted before the Morphae rows are removed. If the edit then fails, the
            // files stay deleted.
            DeleteAllFilesFromItemTypes(itemTypeIds);

            // Delete Relationship from ItemType. This will not actually change the Database schema, but it will automatically
            // remove the item from the containers it applies to, and generate a new JSA: PopItemFromJSAOnDeleteFileContainerItems
            // which deletes lingering file containers around the server.
            string aml = @"<Item type='ItemType' action='edit' id='" + CommonFileMethods.SpecialItemTypes["FileContainerItems"] + @"' doGetItem='0'>
							<Relationships>
								<Item type='Morphae' action='delete' idlist='" + string.Join(",", morphaIdsToRemove) + @"' />
							</Relationships>
						</Item>";
            ApplyAmlAsSuperUser(_editItem, aml);
        }

        private void DeleteAllFilesFromItemTypes(IEnumerable<string> itemTypeIdsToDelete)
        {
            foreach (string itemTypeIdToDelete in itemTypeIdsToDelete)
            {
                string[] typeInstanceIds = _dataLayer.GetInstancesOfItemType(itemTypeIdToDelete);

                if (typeInstanceIds.Length != 0)
                {
                    _fileManager.DeleteFilesFromItem(typeInstanceIds);
                }
            }
        }

        private void ApplyAmlAsSuperUser(IEditItemModule editItem, string aml)
        {
            XmlDocument inputDoc = BaseXml.CreateNewXMLDocument(aml);
            XmlDocument outputDoc = BaseXml.CreateNewXMLDocument();
            // The identity is granted only for the duration of the using block and is released
            // even when the fault check throws.
            Identity superUser = Identity.GetByName("Super User");

            using (IDisposable disposable = _secPermissions.GrantIdentity(superUser))
            {
                editItem.EditItem(inputDoc, outputDoc);

                if (Soap.HasAnyFault(outputDoc))
                {
                    throw new InnovatorServerException(outputDoc);
                }
            }
        }
    }
}
