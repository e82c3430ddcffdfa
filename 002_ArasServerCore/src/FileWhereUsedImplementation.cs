/*
 * Builds the "where used" answer for a File: the containers that hold the file, read through the
 * FileContainerLocator table. The container ids are loaded as FileContainerItems with a permission
 * check. The result is written directly into the SOAP Result element as a File Item, with a
 * relatedItems child that lists each container the user may read.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
namespace Aras.Server.Core
{
	[SuppressMessage("AMLQueryCheckers", "AML10040")]
	[SuppressMessage("AMLQueryCheckers", "AML10040:AMLSqlChecker", Justification ="Use only constant innovator queries for where used for file")]
	internal class FileWhereUsedImplementation : IWhereUsedImplementation
	{
		private readonly ICacheItemType _cacheItemType;
		private readonly Core.Abstractions.Internal.IErrorLookup _errorLookup;
		private readonly Core.Abstractions.Internal.IGetItem _getItem;

		public FileWhereUsedImplementation(ICacheItemType cacheItemType,
			Core.Abstractions.Internal.IErrorLookup errorLookup,
			Core.Abstractions.Internal.IGetItem getItem)
		{
			_cacheItemType = cacheItemType;
			_errorLookup = errorLookup;
			_getItem = getItem;
		}

		public void GetWhereUsed(XmlDocument itemDom, XmlDocument responseDom, IDatabase database)
		{
			XmlElement item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
			string id = XmlItem.GetNotEmptyId(item, _errorLookup);

			ItemTypeInfo fileItemType = _cacheItemType.GetItemType(CriteriaType.Name, "File");

			var cmdParams = new InnovatorDBCommandParameterCollection();
			//NOTE: only read permissions for container items considered
			string sql = "SELECT DISTINCT fcl.container_id, f.keyed_name " +
						 "FROM " + database.InnDatabase.GetTableName("FileContainerLocator") + " AS fcl " +
						 "INNER JOIN " + database.InnDatabase.GetTableName("File") + " AS f ON fcl.file_id = f.id " +
						 "WHERE file_id = @file_id";
			cmdParams.Add("@file_id", InnovatorDataType.item_, id);
			IInnovatorDataSet ids = database.InnDatabase.ExecuteSelectCommand(sql, cmdParams);

			// No locator row, whether the file is missing or is held by no container, results in
			// an item-not-found error.
			if (ids.Eof)
			{
				throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails("File", CriteriaType.Id, id));
			}

			// The keyed_name comes from the first row; every row repeats it because all rows join
			// the same file.
			string fileName = ids.GetValue<string>(1);
			var containerIds = new List<string>();

			while (!ids.Eof)
			{
				string containerId = ids.GetValue<string>(0);
				containerIds.Add(containerId);
				ids.MoveNext();
			}

			var whereUsedPropertyNames = new List<string>(StructureBrowser.RequiredPropertiesToSelect);
			// The item type column is added because each container row's concrete type is looked
			// up by the id it holds.
			whereUsedPropertyNames.Add("itemtype");

			var fileContainerItemType = _cacheItemType.GetItemType(CriteriaType.Name, "FileContainerItems");
			IInnovatorDataSet activatedItemNode =
				_getItem.GetItemInfoFromDatabaseWithPermissionsCheck(fileContainerItemType, whereUsedPropertyNames,
					new ItemCriteria(_errorLookup, "id", containerIds));

			Soap.MakeBordersImplementation(responseDom);

			XmlNode result =
				responseDom.SelectSingleNode(
					"/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
					"/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");

			item = responseDom.CreateElement("Item");
			item.SetAttribute("type", "File");
			item.SetAttribute("id", id);
			item.SetAttribute("icon", fileItemType.OpenIcon);
			item.SetAttribute("loaded", "1");
			item.SetAttribute("keyed_name",
				string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} - {1} - {2}.{3}", fileItemType.Name, fileName, "A", "1"));

			// result now points at the new File Item, so relatedItems is nested inside it rather
			// than beside it.
			result = result.AppendChild(item);

			// When no container passes the permission check, no relatedItems element is written.
			if (!activatedItemNode.Eof)
			{
				item = responseDom.CreateElement("relatedItems");
				result = result.AppendChild(item);

				while (!activatedItemNode.Eof)
				{
					ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Id, activatedItemNode.GetValue<string>("itemtype"));

					item = responseDom.CreateElement("Item");
					item.SetAttribute("type", itemType.Name);
					item.SetAttribute("id", activatedItemNode.GetValue<string>("id"));
					item.SetAttribute("icon", itemType.OpenIcon);
					// The keyed name has the form "Type - name - rev.generation"; for example,
					// "Part", "P-1", "B" and "3" give "Part - P-1 - B.3".
					item.SetAttribute("keyed_name",
						string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} - {1} - {2}.{3}", itemType.Name,
							activatedItemNode.GetValue<string>("keyed_name"), activatedItemNode[("major_rev")],
							activatedItemNode[("generation")]));

					result.AppendChild(item);
					activatedItemNode.MoveNext();
				}
			}
		}
	}
}
