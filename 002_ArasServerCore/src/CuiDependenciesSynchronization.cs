/*
 * Keeps the Morphae relationships of the CuiDependency item type in step with the
 * COMMANDBARSECTIONDEPENDENCY rows when a dependency is added, deleted or edited. The entry point
 * reads the request's action. For add, it links the new related id if the item type lacks that
 * link. For delete, it removes the link only when no other dependency row shares the same related
 * id. For edit, it compares the stored and requested related ids and then adds, replaces or
 * removes links. Every change is sent as an AML edit that ApplyAml builds from one of the
 * templates.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Net;

namespace Aras.Server.Core
{
	internal class CuiDependenciesSynchronization: IInternalMethod
	{
		private readonly IApplyAml _applyAml;
		private readonly ICacheItemType _cacheItemType;
		private readonly IDatabase _database;
		private readonly IGuidModule _guidModule;

		/// <summary>
		/// ApplyAml XML-escapes each argument before it fills a placeholder; {0} is always the
		/// CuiDependency ItemType id in the calls below.
		/// </summary>
		private const string AddMorphae =
@"<AML><Item type='ItemType' id='{0}' action='edit' doGetItem='0'>
			<Relationships>
				<Item type='Morphae' action='add' id='{1}'>
					<related_id>{2}</related_id>
				</Item>
			</Relationships>
		</Item></AML>";

		private const string DeleteMorphae =
@"<AML><Item type='ItemType' id='{0}' action='edit' doGetItem='0'>
			<Relationships>
				<Item type='Morphae' action='delete' where=""related_id='{1}'"" />
			</Relationships>
		</Item></AML>";

		/// <summary>
		/// Removes the link for the old related id ({1}) and adds a link with id {2} for the new
		/// related id ({3}), both in one edit.
		/// </summary>
		private const string EditMorphae =
@"<AML><Item type='ItemType' id='{0}' action='edit' doGetItem='0'>
			<Relationships>
				<Item type='Morphae' action='delete' where=""related_id='{1}'"" />
				<Item type='Morphae' action='add' id='{2}'>
					<related_id>{3}</related_id>
				</Item>
			</Relationships>
		</Item></AML>";

		private const string GetDependencies = @"SELECT [ID] FROM [COMMANDBARSECTIONDEPENDENCY] WHERE [ID] != @id AND [RELATED_ID] ";
		private const string GetRelatedId = @"SELECT [RELATED_ID] FROM [COMMANDBARSECTIONDEPENDENCY] WHERE [ID] = @id";
		private const string GetDependenciesUnknownRelated = @"SELECT [ID] FROM [COMMANDBARSECTIONDEPENDENCY] WHERE [ID] != @id AND [RELATED_ID] in (SELECT [RELATED_ID] FROM [COMMANDBARSECTIONDEPENDENCY] WHERE [ID] = @id)";
		private const string GetDependenciesWithRelated = @"SELECT [ID] FROM [COMMANDBARSECTIONDEPENDENCY] WHERE [ID] != @id AND [RELATED_ID] = @relatedId";

		public CuiDependenciesSynchronization(IApplyAml applyAml, ICacheItemType cacheItemType, IDatabase database, IGuidModule guidModule)
		{
			_applyAml = applyAml;
			_cacheItemType = cacheItemType;
			_database = database;
			_guidModule = guidModule;
		}

		private void Main(XmlDocument inDom)
		{
			var xml = inDom.DocumentElement;
			if (xml == null)
			{
				return;
			}

			var action = xml.GetAttribute("action");
			// The CuiDependency ItemType supplies both the id to edit and its MorphaeRelatedIds,
			// which are checked so that no related id is linked twice.
			var it = _cacheItemType.GetItemType(CriteriaType.Name, "CuiDependency");
			var parameters = new InnovatorDBCommandParameterCollection();			
			switch (action)
			{
				case "add":
					var relatedIdAdd = BaseXml.GetNodeElement(xml, "related_id");
					if (!string.IsNullOrEmpty(relatedIdAdd) && !it.MorphaeRelatedIds.Contains(relatedIdAdd))
					{
						// The Morphae id is computed from the ItemType id and the related id
						// rather than generated freshly.
						var morphaeId = _guidModule.CalculateDeterministicId(new [] { it.Id, relatedIdAdd }, "");
						ApplyAml(AddMorphae, it.Id, morphaeId, relatedIdAdd);
					}
					break;
				case "delete":
					var deletedId = xml.GetAttribute("id");
					parameters.Clear();
					parameters.Add("@id", InnovatorDataType.string_, deletedId);
					// Eof means no other dependency shares this row's related id, so the link can
					// be removed; otherwise the link stays for the remaining rows.
					if (((IInnovatorDataSet)_database.InnDatabase.ExecuteSelectCommand(GetDependenciesUnknownRelated, parameters)).Eof)
					{
						parameters.Clear();
						parameters.Add("@id", InnovatorDataType.string_, deletedId);
						var relatedId = ((IInnovatorDataSet)_database.InnDatabase.ExecuteSelectCommand(GetRelatedId, parameters))["RELATED_ID"].ToString();
						ApplyAml(DeleteMorphae, it.Id, relatedId);
					}

					break;
				case "update":
				case "edit":
					var id = xml.GetAttribute("id");
					parameters.Clear();
					parameters.Add("@id", InnovatorDataType.string_, id);
					var currentRelatedId = ((IInnovatorDataSet)_database.InnDatabase.ExecuteSelectCommand(GetRelatedId, parameters))["RELATED_ID"].ToString();
					var relatedIdUpdate = BaseXml.GetNodeElement(xml, "related_id");
					// Acts only when the request carries related_id and that value differs,
					// ignoring case, from the stored one. An edit without related_id changes no
					// links.
					if (xml.SelectSingleNode("related_id") != null && String.Compare(currentRelatedId, relatedIdUpdate, StringComparison.OrdinalIgnoreCase) != 0)
					{
						parameters.Clear();
						parameters.Add("@id", InnovatorDataType.string_, id);
						parameters.Add("@relatedId", InnovatorDataType.string_, currentRelatedId);
						// Other rows still use the old related id, so its link is kept and a link
						// for the new id is added only if it is missing.
						if(!((IInnovatorDataSet)_database.InnDatabase.ExecuteSelectCommand(GetDependenciesWithRelated, parameters)).Eof)
						{
							if(!it.MorphaeRelatedIds.Contains(relatedIdUpdate))
							{
								var morphaeId = _guidModule.CalculateDeterministicId(new [] { it.Id, relatedIdUpdate }, "");
								ApplyAml(AddMorphae, it.Id, morphaeId, relatedIdUpdate);
							}
						}
						else
						{
							// The old related id is no longer used. If the new id is already
							// linked, only the old link is dropped; otherwise the old link is
							// swapped for a new one in a single edit.
							if(it.MorphaeRelatedIds.Contains(relatedIdUpdate))
							{
								ApplyAml(DeleteMorphae, it.Id, currentRelatedId);
							}
							else
							{
								var morphaeId = _guidModule.CalculateDeterministicId(new [] { it.Id, relatedIdUpdate }, "");
								ApplyAml(EditMorphae, it.Id, currentRelatedId, morphaeId, relatedIdUpdate);
							}
						}
					}

					break;
				default:
					break;
			}
		}

		private void ApplyAml(string template, params string[] args)
		{
			var amlQuery = BaseXml.CreateNewXMLDocument();
			// Arguments are escaped as XML text, so values holding quotes or markup stay values.
			XmlHelper.LoadXml(amlQuery, String.Format(CultureInfo.InvariantCulture, template, args.Select(System.Security.SecurityElement.Escape).ToArray()));
			// The second document receives the response, which is not read here.
			_applyAml.Apply(amlQuery, BaseXml.CreateNewXMLDocument());
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			Main(inDom);
		}
	}
}
