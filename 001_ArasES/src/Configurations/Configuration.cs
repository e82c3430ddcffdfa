/*
 * Builds a search-index configuration once, at construction, from an Aras Innovator server: which
 * root types are searched, which item types are indexed, and which of their properties are
 * searchable, facets or shown in the UI. The constructor first reads the session language and the
 * non-English language codes, then runs the loading steps. loadIndexedTypeConfigurations issues
 * AML get requests for the File item type and for ES_IndexedConfiguration records. It turns each
 * result into an IndexedType through getIndexedTypeConfiguration. That method passes regular
 * properties, explicit xProperties and xProperties reached through classification trees to
 * fillIndexedPropertiesInfo, which resolves labels and adds each kept property both to the type
 * and to the shared Properties list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.ES.Common;
using Aras.ES.Common.Helpers;
using Aras.IOM;

namespace Aras.ES.Configurations
{
	using Utils = Aras.ES.Common.Utils;
	internal class Configuration
	{
		/// <summary>
		/// Root type names in first-seen order without duplicates; a configuration whose root_type
		/// has no name attribute contributes an empty string.
		/// </summary>
		public List<string> RootTypes { get; set; }

		/// <summary>
		/// The File type comes first when it was found, then the configured types; a type whose
		/// Name is already present is skipped, so the first configuration of a type wins.
		/// </summary>
		public List<IndexedType> IndexedTypes { get; private set; }

		/// <summary>
		/// Flat list over all types plus the aes_root_types and aes_doc_type system facets; the
		/// same Name can appear several times, once per type or label.
		/// </summary>
		public List<IndexedProperty> Properties { get; set; }

		/// <summary>
		/// Names of facet properties that share their name with another entry of a different label,
		/// compared ordinally and case-sensitively; it is computed once, so later changes to
		/// Properties are not reflected.
		/// </summary>
		public List<string> PropertiesWithDifferentLabels { get; private set; }

		/// <summary>
		/// Preferred language of every label lookup, with "en" as the fallback.
		/// </summary>
		public string LanguageCode { get; set; }

		/// <summary>
		/// Every Language code except "en"; each ml_string property gets one extra property per
		/// code.
		/// </summary>
		public List<string> LanguageCodes { get; }

		#region PropertyXPath
		private const string PROPERTY_XPATH = "Relationships/Item[@type='Property']";
		private const string XPROPERTY_XPATH = "Relationships/Item[@type='ItemType_xPropertyDefinition']/related_id/Item[@type='xPropertyDefinition']";
		/// <summary>
		/// {0} is the property name; used to find the File counterpart of a property when borrowing
		/// its label.
		/// </summary>
		private const string PROPERTY_NAME_XPATH = "Relationships/Item[@type='Property' and name='{0}']";
		private const string XPROPERTY_NAME_XPATH = "Relationships/Item[@type='ItemType_xPropertyDefinition']/related_id/Item[@type='xPropertyDefinition' and name='{0}']";
		/// <summary>
		/// {0} is the result root and {1} the tree ids joined by "' or id='", so trees T1 and T2
		/// yield (id='T1' or id='T2').
		/// </summary>
		private const string ImplicitXPropertyXPath = "{0}[@type='xClassificationTree' and (id='{1}')]/Relationships/Item[@type='xClass']/Relationships/Item[@type='xClass_xPropertyDefinition']/related_id/Item[@type='xPropertyDefinition']";
		/// <summary>
		/// Selects the links from classification trees to the item type named {1}; their source_id
		/// is the tree id.
		/// </summary>
		private const string XClassificationTreeItemTypeXPath = "{0}[@type='xClassificationTree']/Relationships/Item[@type='xClassificationTree_ItemType' and related_id/Item[name='{1}']]";

		#endregion


		private Aras.IOM.Innovator innovator;
		/// <summary>
		/// File properties that are marked IsUI on the File indexed type, if the File type has
		/// them.
		/// </summary>
		private readonly List<string> fileUIProperties;

		public Configuration(Aras.IOM.Innovator innovator)
		{
			Utils.ThrowIfNull(innovator, "innovator");
			this.innovator = innovator;

			fileUIProperties = new List<string>() {
				"keyed_name",
				"created_by_id",
				"modified_on",
				"modified_by_id",
				"file_size"
			};

			RootTypes = new List<string>();
			IndexedTypes = new List<IndexedType>();
			Properties = new List<IndexedProperty>();
			// Must be set before loading, because every label lookup reads it.
			LanguageCode = this.innovator.getI18NSessionContext().GetLanguageCode();
			// Also needed before loading, because the ml_string expansion reads it.
			LanguageCodes = loadLanguageCodes();
			loadIndexedTypeConfigurations();
			// Example: facet "state" labelled "State" on one type and "Status" on another puts
			// "state" into the list once, because Distinct removes the repeat.
			PropertiesWithDifferentLabels = Properties.Where(property => property.IsFacet && (Properties.Find(secondProperty => string.Equals(secondProperty.Name, property.Name) && !string.Equals(secondProperty.Label, property.Label)) != null)).Select(property => property.Name).Distinct().ToList();
		}

		/// <summary>
		/// Adds the two system facets, then loads File with all of its properties, then loads the
		/// configured types with only their configured properties, letting File supply missing
		/// labels.
		/// </summary>
		private void loadIndexedTypeConfigurations()
		{
			// Create system property aes_root_types
			IndexedProperty property = new IndexedProperty();
			property.Name = "aes_root_types";
			property.Label = "Search within";
			property.DataType = "string";
			property.IsFacet = true;
			Properties.Add(property);

			// Fetches the ItemType item type in all languages only for its label; if the request
			// fails, no aes_doc_type facet is added.
			Item itTypes = innovator.newItem("ItemType", "get");
			itTypes.setAttribute("language", "*");
			itTypes.setAttribute("select", "label");
			itTypes.setProperty("name", "ItemType");
			itTypes = itTypes.apply();

			if (!itTypes.isError())
			{
				IndexedProperty docTypeProperty = new IndexedProperty();
				docTypeProperty.Name = "aes_doc_type";
				// The inner call is the fallback: session-language label, else the English label,
				// else empty.
				docTypeProperty.Label = itTypes.getProperty("label", itTypes.getProperty("label", string.Empty, "en"), LanguageCode);
				docTypeProperty.DataType = "string";
				docTypeProperty.IsFacet = true;
				Properties.Add(docTypeProperty);
			}

			// Get the File IndexedType configuration
			Item itmFileItemType = innovator.newItem("ItemType", "get");
			itmFileItemType.setAttribute("language", "*");
			itmFileItemType.setAttribute("select", "name,label,label_plural,large_icon");
			itmFileItemType.setProperty("name", "File");

			Item itmFileProperty = innovator.newItem("Property", "get");
			itmFileProperty.setAttribute("select", "name,label,data_type,data_source,pattern");
			itmFileProperty.setAttribute("language", "*");

			Item itmFileITPresentationConfiguration = innovator.newItem("ITPresentationConfiguration", "get");
			itmFileITPresentationConfiguration.setAttribute("select", "related_id(color)");

			Item itmFileXProperty = innovator.newItem("xPropertyDefinition", "get");
			itmFileXProperty.setAttribute("select", "name,label,data_type,data_source,pattern");
			itmFileXProperty.setAttribute("language", "*");
			Item itmFileItemType_xPropertyDefinition = innovator.newItem("ItemType_xPropertyDefinition", "get");
			itmFileItemType_xPropertyDefinition.setAttribute("select", "related_id(name,label,data_type,data_source,pattern)");
			itmFileItemType_xPropertyDefinition.setRelatedItem(itmFileXProperty);

			// One request brings back properties, presentation color and explicit xProperties;
			// this request object is reused below as a query by example.
			itmFileItemType.addRelationship(itmFileProperty);
			itmFileItemType.addRelationship(itmFileITPresentationConfiguration);
			itmFileItemType.addRelationship(itmFileItemType_xPropertyDefinition);

			Item itmFileItemTypeApplied = itmFileItemType.apply();
			Item implicitXPropertyItmFileItemTypeApplied = null;
			// File is added only when exactly one item type comes back.
			if (!itmFileItemTypeApplied.isError() && itmFileItemTypeApplied.getItemCount() == 1)
			{
				implicitXPropertyItmFileItemTypeApplied = getImplicitXProperties(new List<string>() { itmFileItemTypeApplied.getID() });

				// Create the File IndexedType configuration
				IndexedType fileIndexedType = getIndexedTypeConfiguration(itmFileItemTypeApplied, implicitXPropertyItmFileItemTypeApplied, false);
				foreach (string fileUIProperty in fileUIProperties)
				{
					IndexedProperty indexedProperty = fileIndexedType.IndexedProperties.Find(x => string.Equals(x.Name, fileUIProperty));
					if (indexedProperty != null)
					{
						indexedProperty.IsUI = true;
					}
				}

				IndexedTypes.Add(fileIndexedType);
			}

			// Get the ES_IndexedConfiguration
			Item itmIndexedConfiguration = innovator.newItem("ES_IndexedConfiguration", "get");
			itmIndexedConfiguration.setAttribute("select", "root_type");

			Item itmIndexedConfigurationTypes = innovator.newItem("ES_IndexedConfigurationType", "get");
			itmIndexedConfigurationTypes.setAttribute("select", "related_id");

			Item itmIndexedTypes = innovator.newItem("ES_IndexedType", "get");
			itmIndexedTypes.setAttribute("select", "title_template,additional_info_template,subtitle_template,indexed_type");

			Item itmIndexedProperties = innovator.newItem("ES_IndexedProperty", "get");
			itmIndexedProperties.setAttribute("select", "property_name,is_search,is_facet,is_ui");

			// Use Query By Example(QBE) in case that related_id has type "ItemType" (without this you will have an error - "related_id" must be of type SINGLE: ItemType)
			itmFileItemType.removeProperty("name");
			// With name removed, the File request now matches any item type, so each indexed_type
			// returns with the properties, xProperties and color that getIndexedTypeConfiguration
			// reads.
			itmIndexedTypes.setPropertyItem("indexed_type", itmFileItemType);
			itmIndexedTypes.addRelationship(itmIndexedProperties);
			itmIndexedConfigurationTypes.setRelatedItem(itmIndexedTypes);
			itmIndexedConfiguration.addRelationship(itmIndexedConfigurationTypes);
			itmIndexedConfiguration = itmIndexedConfiguration.apply();

			if (!itmIndexedConfiguration.isError())
			{
				// Collects the indexed item types of all configurations so that their
				// classification xProperties come from one query.
				Item indexedTypes = itmIndexedConfiguration.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, "{0}/Relationships/Item/related_id/Item/indexed_type/Item", Item.XPathResultItem));
				List<string> relationshipIds = new List<string>();
				// The File id is included, so the query covers File and every configured type; an
				// id repeats if a type appears in several configurations.
				relationshipIds.Add(itmFileItemTypeApplied.getID());
				for (int i = 0; i < indexedTypes.getItemCount(); i++)
				{
					relationshipIds.Add(indexedTypes.getItemByIndex(i).getID());
				}

				Item allImplicitXPropertiesItms = getImplicitXProperties(relationshipIds);
				for (int i = 0; i < itmIndexedConfiguration.getItemCount(); i++)
				{
					Item itmIndexedConfigurationType = itmIndexedConfiguration.getItemByIndex(i);

					Item indexedConfigurationTypeRelationItms = itmIndexedConfigurationType.getItemsByXPath("Relationships/Item/related_id/Item[@type='ES_IndexedType']");
					// Reads the name attribute of the root_type reference, not its id.
					string rootItemTypeName = itmIndexedConfigurationType.getPropertyAttribute("root_type", "name", string.Empty);
					if (!RootTypes.Exists(x => string.Equals(x, rootItemTypeName)))
					{
						RootTypes.Add(rootItemTypeName);
					}

					for (int j = 0; j < indexedConfigurationTypeRelationItms.getItemCount(); j++)
					{
						Item indexedConfigurationTypeRelationItm = indexedConfigurationTypeRelationItms.getItemByIndex(j);
						// true keeps only properties listed as ES_IndexedProperty; the File item
						// and its implicit xProperties let unlabelled properties borrow File
						// labels.
						IndexedType indexedType = getIndexedTypeConfiguration(indexedConfigurationTypeRelationItm, allImplicitXPropertiesItms, true, itmFileItemTypeApplied, implicitXPropertyItmFileItemTypeApplied);

						// The skipped duplicate's properties were already added to Properties
						// inside getIndexedTypeConfiguration.
						if (!IndexedTypes.Exists(x => string.Equals(x.Name, indexedType.Name)))
						{
							IndexedTypes.Add(indexedType);
						}
					}
				}
			}
		}

		/// <summary>
		/// Finds classification trees linked to any of the given item type ids and returns the
		/// xPropertyDefinitions of their classes, with labels in all languages.
		/// </summary>
		private Aras.IOM.Item getImplicitXProperties(List<string> itemTypesIds)
		{
			Item itmFileItemType_xPropertyDefinition = innovator.newItem("xPropertyDefinition", "get");
			itmFileItemType_xPropertyDefinition.setAttribute("select", "name,label,data_type,data_source,pattern");
			itmFileItemType_xPropertyDefinition.setAttribute("language", "*");
			Item itmFileItemType_xPropertyDefinitionRelationship = innovator.newItem("ItemType_xPropertyDefinition", "get");
			itmFileItemType_xPropertyDefinitionRelationship.setAttribute("select", "related_id(name,label,data_type,data_source,pattern)");
			itmFileItemType_xPropertyDefinitionRelationship.setRelatedItem(itmFileItemType_xPropertyDefinition);

			Item itmXClassificationTree_ItemType = innovator.newItem("xClassificationTree_ItemType", "get");
			itmXClassificationTree_ItemType.setAttribute("select", "id,related_id(id,name)");
			Item reltatedIdElmXClassificationTree_ItemType = itmXClassificationTree_ItemType.newOR();
			// Each id gets its own OR branch, so a tree matches when it is linked to any of the
			// given item types.
			foreach (string itemTypeId in itemTypesIds)
			{
				reltatedIdElmXClassificationTree_ItemType.newOR().setProperty("related_id", itemTypeId);
			}

			Item itmXClass_xPropertyDefinition = innovator.newItem("xClass_xPropertyDefinition", "get");
			itmXClass_xPropertyDefinition.setAttribute("select", "id,related_id(name,label,data_type,data_source,pattern)");
			// Only class-to-xProperty links with inactive = 0 are returned.
			itmXClass_xPropertyDefinition.setProperty("inactive", "0");
			itmXClass_xPropertyDefinition.setRelatedItem(itmFileItemType_xPropertyDefinition);

			Item itmXClass = innovator.newItem("xClass", "get");
			itmXClass.setAttribute("select", "id");
			itmXClass.addRelationship(itmXClass_xPropertyDefinition);

			Item itmXClassificationTree = innovator.newItem("xClassificationTree", "get");
			itmXClassificationTree.setAttribute("select", "id");
			itmXClassificationTree.addRelationship(itmXClassificationTree_ItemType);
			itmXClassificationTree.addRelationship(itmXClass);
			return itmXClassificationTree.apply().getItemsByXPath(string.Format(CultureInfo.InvariantCulture, "{0}/Relationships/Item[@type='xClass']/Relationships/Item[@type='xClass_xPropertyDefinition']/related_id/Item[@type='xPropertyDefinition']", Item.XPathResultItem));
		}

		/// <summary>
		/// itm is either an ItemType (the File path) or an ES_IndexedType; throws when itm or
		/// allImplicitXPropertiesItms is null.
		/// </summary>
		private IndexedType getIndexedTypeConfiguration(Item itm, Item allImplicitXPropertiesItms, bool loadOnlyIndexedProperties = true, Item fileItemTypeItm = null, Item fileItemTypeImplicitXPropertiesItms = null)
		{
			Utils.ThrowIfNull(itm, "itm");
			Utils.ThrowIfNull(allImplicitXPropertiesItms, "allImplicitXPropertiesItms");

			IndexedType indexedType = new IndexedType();
			Item itmIndexedItemType = null;

			// For an ES_IndexedType, the configured flags are seeded first so that
			// fillIndexedPropertiesInfo can match them by name and complete them.
			if (!string.Equals(itm.getType(), "ItemType"))
			{
				// Load indexed properties
				Item relationships = itm.getRelationships();
				for (int i = 0, count = relationships.getItemCount(); i < count; i++)
				{
					Item relationship = relationships.getItemByIndex(i);
					// Kept as the raw name; matching in fillIndexedPropertiesInfo uses it before
					// the name is escaped.
					string name = relationship.getProperty("property_name");
					bool isSearch = string.Equals(relationship.getProperty("is_search", "0"), "1");
					bool isFacet = string.Equals(relationship.getProperty("is_facet", "0"), "1"); ;
					bool isUI = string.Equals(relationship.getProperty("is_ui", "0"), "1");
					indexedType.IndexedProperties.Add(new IndexedProperty
					{
						Name = name,
						IsSearch = isSearch,
						IsFacet = isFacet,
						IsUI = isUI
					});
				}

				// Get the indexed type
				itmIndexedItemType = itm.getPropertyItem("indexed_type");
			}
			else
			{
				itmIndexedItemType = itm;
			}

			if (itmIndexedItemType != null)
			{
				indexedType.Name = itmIndexedItemType.getProperty("name", string.Empty);
				// Session label, then English label, then the type name; a type "Part" with no
				// labels gets Label "Part".
				indexedType.Label = itmIndexedItemType.getProperty("label", itmIndexedItemType.getProperty("label", indexedType.Name, "en"), LanguageCode);
				indexedType.LabelPlural = itmIndexedItemType.getProperty("label_plural", itmIndexedItemType.getProperty("label_plural", indexedType.Name, "en"), LanguageCode);
				indexedType.Icon = itmIndexedItemType.getProperty("large_icon", string.Empty);
				// Templates come from itm, the ES_IndexedType; on the File path the ItemType
				// request did not select them, so they stay empty.
				indexedType.TitleTemplate = itm.getProperty("title_template", string.Empty, LanguageCode);
				indexedType.AdditionalInfoTemplate = itm.getProperty("additional_info_template", string.Empty, LanguageCode);
				indexedType.SubtitleTemplate = itm.getProperty("subtitle_template", string.Empty, LanguageCode);

				// ITPresentationConfiguration
				Item itmSearchItemsITPresentationConfiguration = itmIndexedItemType.getItemsByXPath("Relationships/Item[@type='ITPresentationConfiguration']/related_id/Item");
				// Color is taken only when exactly one presentation configuration is related.
				if (itmSearchItemsITPresentationConfiguration.getItemCount() == 1)
				{
					indexedType.Color = itmSearchItemsITPresentationConfiguration.getProperty("color", string.Empty);
				}

				Item propertyItms = itmIndexedItemType.getItemsByXPath(PROPERTY_XPATH);
				// Regular properties first, then explicit xProperties, both with the File item as
				// the label fallback.
				fillIndexedPropertiesInfo(propertyItms, fileItemTypeItm, loadOnlyIndexedProperties, ref indexedType);
				Item xPropertyItms = itmIndexedItemType.getItemsByXPath(XPROPERTY_XPATH);
				fillIndexedPropertiesInfo(xPropertyItms, fileItemTypeItm, loadOnlyIndexedProperties, ref indexedType);
				// Picks this type's tree links by name from the shared result, so that only its
				// own trees' xProperties are used below.
				Item allXClassificationTreeItemTypeItms = allImplicitXPropertiesItms.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, XClassificationTreeItemTypeXPath, Item.XPathResultItem, indexedType.Name));
				int relationItmCount = allXClassificationTreeItemTypeItms.getItemCount();
				List<string> relationItmsSourceId = new List<string>();
				for (int i = 0; i < relationItmCount; i++)
				{
					Item relationItm = allXClassificationTreeItemTypeItms.getItemByIndex(i);
					relationItmsSourceId.Add(relationItm.getProperty("source_id", string.Empty));
				}

				Item allItemTypeImplicitXPropertiesItms = allImplicitXPropertiesItms.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, ImplicitXPropertyXPath, Item.XPathResultItem, string.Join("' or id='", relationItmsSourceId)));
				// Implicit xProperties fall back to File's implicit xProperties for labels, not to
				// the File item.
				fillIndexedPropertiesInfo(allItemTypeImplicitXPropertiesItms, fileItemTypeImplicitXPropertiesItms, loadOnlyIndexedProperties, ref indexedType);
			}

			return indexedType;
		}

		/// <summary>
		/// For each property item, resolves a label, then either completes the matching seeded
		/// IndexedProperty or, when not restricted, creates one, and adds keyed_name and
		/// per-language companions.
		/// </summary>
		private void fillIndexedPropertiesInfo(Item propertyItms, Item fileItemTypeItm, bool loadOnlyIndexedProperties, ref IndexedType indexedType)
		{
			for (int i = 0, count = propertyItms.getItemCount(); i < count; i++)
			{
				Item propertyItm = propertyItms.getItemByIndex(i);
				string name = propertyItm.getProperty("name", string.Empty);
				string label = propertyItm.getProperty("label", string.Empty, LanguageCode);
				string dataType = propertyItm.getProperty("data_type", string.Empty);
				string pattern = propertyItm.getProperty("pattern", string.Empty);

				// Try to find the property in the File item type label in order to set the label to the property
				if (string.IsNullOrEmpty(label))
				{
					bool isXProperty = string.Equals(propertyItm.getType(), "xPropertyDefinition");
					// Chooses the xProperty or Property path by item type; with no File item the
					// result is null and no File label is used.
					Item fileItemTypePropertyItms = fileItemTypeItm?.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, isXProperty ? XPROPERTY_NAME_XPATH : PROPERTY_NAME_XPATH, name));
					bool isItmCountNotZero = fileItemTypePropertyItms != null && fileItemTypePropertyItms.getItemCount() > 0;
					if (isItmCountNotZero)
					{
						label = fileItemTypePropertyItms.getProperty("label", string.Empty, LanguageCode);
					}

					if (string.IsNullOrEmpty(label) && LanguageCode != "en")
					{
						if (string.IsNullOrEmpty(label))
						{
							label = propertyItm.getProperty("label", string.Empty, "en");
						}

						if (string.IsNullOrEmpty(label) && isItmCountNotZero)
						{
							label = fileItemTypePropertyItms.getProperty("label", string.Empty, "en");
						}
					}
				}

				// Set property Name if label is empty
				if (string.IsNullOrEmpty(label))
				{
					label = name;
				}
				// Example: "created_on" with no label becomes "created on".
				label = label.Replace('_', ' ');

				// Check if there is a seached property with such name and other label.
				IndexedProperty searchedProperty = Properties.Find(x => string.Equals(x.Name, name) && string.Equals(x.Label.ToUpperInvariant().Trim(), label.ToUpperInvariant().Trim()));
				if (searchedProperty != null)
				{
					label = searchedProperty.Label;
				}

				// Looked up by the unescaped name; the escaped form replaces Name only after the
				// match.
				IndexedProperty indexedProperty = indexedType.IndexedProperties.Find(x => string.Equals(x.Name, name));
				name = SolrHelper.EscapeXPropertyNameDashSymbol(name);
				if (indexedProperty != null)
				{
					indexedProperty.Label = label;
					indexedProperty.DataType = dataType;
					indexedProperty.Pattern = pattern;
					indexedProperty.Name = name;
					// Seeded properties are already in the type's list, so only the shared list
					// needs them.
					Properties.Add(indexedProperty);
				}
				else if (!loadOnlyIndexedProperties)
				{
					indexedProperty = new IndexedProperty();
					indexedProperty.Name = name;
					indexedProperty.Label = label;
					indexedProperty.DataType = dataType;
					indexedProperty.Pattern = pattern;
					indexedType.IndexedProperties.Add(indexedProperty);
					Properties.Add(indexedProperty);
				}

				// for item properties we should add additional property with keyed_name value
				if (indexedProperty != null && string.Equals(indexedProperty.DataType, "item"))
				{
					string keyedNamePropertyName = indexedProperty.Name + "_keyed_name";
					// Not added again when the type already has one with the same label, ignoring
					// case.
					IndexedProperty searchedKeyedNameProperty = indexedType.IndexedProperties.Find(x => string.Equals(x.Name, keyedNamePropertyName) && string.Equals(x.Label.ToUpperInvariant().Trim(), label.ToUpperInvariant().Trim()));
					if (searchedKeyedNameProperty == null)
					{
						searchedKeyedNameProperty = new IndexedProperty();
						searchedKeyedNameProperty.Name = keyedNamePropertyName;
						searchedKeyedNameProperty.Label = indexedProperty.Label;
						searchedKeyedNameProperty.DataType = "string";
						searchedKeyedNameProperty.Pattern = string.Empty;
						searchedKeyedNameProperty.IsFacet = indexedProperty.IsFacet;
						searchedKeyedNameProperty.IsSearch = indexedProperty.IsSearch;
						indexedType.IndexedProperties.Add(searchedKeyedNameProperty);
						Properties.Add(searchedKeyedNameProperty);
					}
				}

				// for multilanguage string we need different property for every language (name_en, name_ru)
				if (string.Equals("ml_string", dataType))
				{
					// Example: for "name" with codes de and fr this adds name_de and name_fr; "en"
					// is never in LanguageCodes, and the base property stays as it is.
					foreach (string languageCode in LanguageCodes)
					{
						indexedProperty = new IndexedProperty();
						indexedProperty.Name = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", name, languageCode);
						indexedProperty.Label = label;
						indexedProperty.DataType = dataType;
						indexedProperty.Pattern = pattern;
						indexedType.IndexedProperties.Add(indexedProperty);
						Properties.Add(indexedProperty);
					}
				}
			}
		}

		/// <summary>
		/// Queries Language items whose code is not "en" and returns their codes in result order,
		/// or an empty list when there are none.
		/// </summary>
		private List<string> loadLanguageCodes()
		{
			List<string> languageCodes = new List<string>();
			Item itmLanguages = innovator.newItem("Language", "get");
			itmLanguages.setAttribute("select", "code");
			itmLanguages.setProperty("code", "en");
			itmLanguages.setPropertyCondition("code", "ne");
			itmLanguages = itmLanguages.apply();

			for (int i = 0; i < itmLanguages.getItemCount(); i++)
			{
				Item languageItm = itmLanguages.getItemByIndex(i);
				languageCodes.Add(languageItm.getProperty("code", string.Empty));
			}

			return languageCodes;
		}
	}
}
