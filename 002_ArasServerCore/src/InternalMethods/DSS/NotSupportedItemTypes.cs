/*
 * Fixed set of item type names exposed as a read-only string collection. In that form it can be
 * handed to anything expecting IReadOnlyCollection<string>, such as the
 * NotSupportedItemTypesValidator constructor. The names are grouped by area: type metadata,
 * events, permissions, forms and grids, life cycles, workflows, classification, history, searches,
 * files, vaults, replication, conversion and packages. The data lives in one static array, so
 * every instance exposes the same entries and holds no state of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.DSS
{
	internal class NotSupportedItemTypes : IReadOnlyCollection<string>
   {
		/// <summary>
		/// Count is the raw array length, computed from the array on each read.
		/// </summary>
		public int Count => UnsupportedItemTypeNames.Length;

      /// <summary>
      /// The entries are literal item type names, including their spaces. The array is private, so
      /// callers can only enumerate it and cannot change it. NotSupportedItemTypesValidator
      /// compares names with OrdinalIgnoreCase, so in that use the letter case here does not have
      /// to match the incoming names.
      /// </summary>
      private static readonly string[] UnsupportedItemTypeNames =
      {
         "ItemType", "Item Action", "Item Report", "ItemPresentationConfiguration",
         "ItemType Life Cycle", "ItemType_xPropertyDefinition",
         
		  "SystemEvent", "SystemEventHandler", "SystemEventLog", "SystemEventLogDescriptor",

         "Client Event", "Column Event", "Field Event", "Form Event", "Inherited Server Events", "Server Event",

         "Property", "Method", "Variable",

         "Action",

         "Allowed Permission", "Permission", "Permission_ExplicitDefine", "Permission_ItemClassification", "Permission_PropertyValue", "Can Add", "RelationshipType", 

         "Relationship View",

         "Locale", "Language",

         "Form", "Form Event", "Grid", "Grid Column", "Grid Event", "Relationship Grid Event", "Configurable Grid Event", "Field", "Field Event",

         "Life Cycle Map", "Life Cycle State", "Life Cycle Transition",

         "Workflow", "Workflow Map", "Workflow Map Activity", "Workflow Map Path", "Workflow Map Path Post", "Workflow Map Path Pre", "Workflow Map Variable",
         "Workflow Process", "Workflow Process Activity", "Workflow Process Path", "Workflow Process Path Post", "Workflow Process Path Pre", "Workflow Process Variable", "Workflow Task",

         "View", "Relationship View",

         "TOC Access", "TOC View", "List",

         "ItemType_xPropertyDefinition", "xPropertyContainerItem", "xPropertyDefinition", "xClass", "xClass_Classification_Perm",
         "xClass_xProperty_Flatten", "xClass_xPropertyDefinition", "xClass_xPropValue_Perm", "xClassifiableItem_xClass", "xClassificationTree", "xClassificationTree_ItemType",

         "History", "History Action", "History Container", "History Template", "History Template Action", "History Template Where Used", "HistorySecureMessage",

         "Preference", "PreferenceTabTypes", "PreferenceTypes",

         "Revision",

         "Forum", "ForumItem", "ForumMessageGroup", "ForumMustViewBy", "ForumSearch", "ForumSharedWith", "ForumWantViewBy",

         "SavedSearch", "Search", "Search Center", "Search Criteria", "SearchMode", "Sequence", "UserMessage",

         "Base Notification Message", "SSVC Notification Message", "State Notification",

         "Alias", "SQL", "SQL Dependencies",

         "mp_MacCondition", "mp_MacPolicy", "mp_MacPolicyControlledType", "mp_MacPolicyExemptIdentity", "mp_PolicyAccessEnvAttribute", 

         "Business Calendar Exception", "Business Calendar Year",

         "Dashboard", "Dashboard Chart",

         "CommandBarButton",

         "rb_ColumnDefinition", "rb_ColumnMapping", "rb_LocalStyle", "rb_LocalStyleDefinition", "rb_ParameterViewModel", "rb_QueryDefinitionParameterMap", "rb_TreeGridViewDefinition", "rb_TreeRowDefinition", "rb_TreeRowReference", "rb_UI_ActivateTgvdWizard", "rb_UI_CellEditor", "rb_UserInputDataSource",

         "qry_QueryDefinition", "qry_QueryItem", "qry_QueryItemSelectProperty", "qry_QueryItemSortProperty", "qry_QueryParameter", "qry_QueryReference",

         "Vault", "Located",

         "File", "SystemFileContainer",

         "FileContainerLocator",

         "FileGroup", "FileGroup File", "FileType",

         "FileContainerItems", "ReplicationRule", "ReplicationRuleFileType", "ReplicationRuleTargetVault", "ReplicationTxn", "ReplicationTxnLog",

         "ConversionRule", "ConversionRuleEventHandler", "ConversionRuleEventTemplate", "ConversionRuleFileType", "ConversionServer", "ConversionServerConverterType",

         "ConversionServerPriority", "ConversionTask", "ConversionTaskDependency", "ConversionTaskEventHandler", "ConversionTaskHandlerError", "ConversionTaskResult",

         "FileExchangePackage", "FileExchangePackageFile", "PackageDefinition", "PackageDependsOn", "PackageElement", "PackageGroup", "PackageReferencedElement"
      };

      /// <summary>
      /// The array is cast to IEnumerable&lt;string&gt; because an array's own GetEnumerator
      /// returns the non-generic IEnumerator.
      /// </summary>
      public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>) UnsupportedItemTypeNames).GetEnumerator();
      /// <summary>
      /// The explicit non-generic version serves callers that enumerate through the plain
      /// IEnumerable interface.
      /// </summary>
      IEnumerator IEnumerable.GetEnumerator() => UnsupportedItemTypeNames.GetEnumerator();
   }
}
