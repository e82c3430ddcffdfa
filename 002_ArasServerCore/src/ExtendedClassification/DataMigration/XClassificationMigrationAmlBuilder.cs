/*
 * Builds AML strings for the extended classification data migration and collects them in
 * XClassificationMigrationResult objects, which keep add actions and delete actions in separate
 * lists. Permission updates do two things for each class: they delete its
 * xClass_Classification_Perm and xClass_xPropValue_Perm relationships, then re-add the permissions
 * of the new root class under computed ids. Flatten updates emit xClass_xProperty_Flatten add
 * items with rising sort orders, and delete items matched on related_id and source_id. Each
 * per-class result is merged into one result. Two other helpers return single AML fragments: an
 * xClass edit and a run of i18n label elements.
 */
using System.Collections.Generic;
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ExtendedClassification.DataMigration
{
    internal class XClassificationMigrationAmlBuilder
    {
        /// <summary>
        /// {0} is the relationship type and {1} the source class id, used both in the where clause
        /// and in source_id, so every relationship of that type from that class is removed.
        /// </summary>
        private const string TemplateForDeleteRelationships = "<Item type=\"{0}\" action=\"delete\" where = \"source_id='{1}'\" ><source_id>{1}</source_id></Item>";
        /// <summary>
        /// Placeholders are {0} relationship type, {1} source id, {2} related id, {3} itemtype_id,
        /// {4} the explicit item id and {5} sort_order.
        /// </summary>
        private const string TemplateForAddPermissions = "\r\n<Item type=\"{0}\" id=\"{4}\" action=\"add\" doGetItem=\"0\">\r\n\t<source_id>{1}</source_id>\r\n\t<related_id>{2}</related_id>\r\n\t<itemtype_id>{3}</itemtype_id>\r\n\t<sort_order>{5}</sort_order>\r\n</Item>";

        /// <summary>
        /// {2} is inserted as raw XML, so it must be a ready-made fragment or empty; {3} becomes
        /// source_id.
        /// </summary>
        private const string TemplateForUpdateXClass =
            "<Item type=\"xClass\" action=\"edit\" id=\"{0}\" doGetItem='0'><xproperties_sort_order>{1}</xproperties_sort_order>{2}<source_id>{3}</source_id></Item>";

        /// <summary>
        /// {2} is raw attribute text: empty for add items, a where attribute for delete items.
        /// </summary>
        private const string TemplateXClassXPropFlatten = "<Item type=\"{0}\" action=\"{1}\" doGetItem=\"0\" {2}><related_id keyed_name=\"xPropertyDefinition\">{3}</related_id><source_id>{4}</source_id><sort_order>{5}</sort_order></Item>";
        /// <summary>
        /// Sort orders start at this step and grow by it, so the first, second and third items get
        /// 128, 256 and 384.
        /// </summary>
        private const int SortOrderStep = 128;

        /// <summary>
        /// {1} carries either the is_null attribute or nothing; {2} is the already escaped label
        /// text.
        /// </summary>
        private const string TemplateXClassLabel =
            "<i18n:label xml:lang=\"{0}\" xmlns:i18n=\"http://www.aras.com/I18N\" {1} >{2}</i18n:label>";

        /// <summary>
        /// Each entry is wrapped in a temporary class model that holds only its class id and its
        /// one added or deleted property, and then goes through the updated-class path. Because
        /// each temporary class holds a single property, every add item made here gets sort_order
        /// 128, even when several entries share a class.
        /// </summary>
        internal static XClassificationMigrationResult GenerateAmlForUpdateXClassXPropFlatten(string xTreeId,
            List<XPropertyFlattenMigrationModel> listOfFlattenToAddOrDelete)
        {
            XClassificationMigrationResult migrationResult = new XClassificationMigrationResult();

            listOfFlattenToAddOrDelete.ForEach(flattenMigrationModel =>
            {
                XClassMigrationModel tempClass = new XClassMigrationModel(flattenMigrationModel.ClassId, string.Empty,
                    false, string.Empty)
                {
                    AddedXProperties = new List<XPropertyMigrationModel>(),
                    DeletedXProperties = new List<XPropertyMigrationModel>()
                };

                // The flag decides whether the property lands in the add list or the delete list
                // of the temporary class.
                if (flattenMigrationModel.isAddMigrationAction)
                {
                    tempClass.AddedXProperties.Add(new XPropertyMigrationModel
                    {
                        Id = flattenMigrationModel.PropertyMigrationModel.Id
                    });
                }
                else
                {
                    tempClass.DeletedXProperties.Add(new XPropertyMigrationModel
                    {
                        Id = flattenMigrationModel.PropertyMigrationModel.Id
                    });
                }

                // Merge folds this entry's add and delete AML into the single result returned to
                // the caller.
                migrationResult.Merge(GetAmlForFlattenPropsOfUpdatedXClass(tempClass));
            });

            return migrationResult;
        }

        /// <summary>
        /// Concatenates one i18n:label element per pair in list order, with the key as xml:lang and
        /// the value as text. An empty list returns an empty string.
        /// </summary>
        internal static string GenerateAmlForUpdateXClassLabel(
            List<KeyValuePair<string, string>> langCodeAndValueFromDbList,
            string newTreeId,
            XClassMigrationModel rootXClass)
        {
            string labelsCdata = string.Empty;

            foreach (KeyValuePair<string, string> pair in langCodeAndValueFromDbList)
            {
                // A null value is marked with is_null='1'; string.Format renders the null text as
                // empty, so the element has no content.
                string isNullAttr = pair.Value == null
                    ? "is_null='1'"
                    : string.Empty;
                // SecurityElement.Escape replaces XML special characters such as < and & so a
                // label value cannot break the element.
                labelsCdata += string.Format(
                    CultureInfo.InvariantCulture,
                    TemplateXClassLabel, pair.Key, isNullAttr, System.Security.SecurityElement.Escape(pair.Value)
                );
            }

            return labelsCdata;
        }

        /// <summary>
        /// Only a root class receives the nameAndLabel fragment; any other class gets an empty
        /// slot, so its name and labels are left out of the edit. xTreeId is written as source_id.
        /// </summary>
        internal static string GetAmLForUpdateXClass(XClassMigrationModel updatedClass, string xTreeId, string nameAndLabel)
        {
            string label = string.Empty;
            if (updatedClass.IsRoot)
            {
                label = nameAndLabel;
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                TemplateForUpdateXClass,
                updatedClass.Id,
                updatedClass.SortOrder,
                label,
                xTreeId
            );
        }

        /// <summary>
        /// Every class in the collection receives the same permission set, taken from newRootClass.
        /// For each class, a delete item for the existing relationships is emitted first, followed
        /// by one add item per permission.
        /// </summary>
        internal static XClassificationMigrationResult GenerateAmlForUpdatePermission(
            ICollection<XClassMigrationModel> xClassesToPermissionUpdate,
            XClassMigrationModel newRootClass,
            string xTreeId)
        {
            ICollection<XClassMigrationModel> updates = xClassesToPermissionUpdate;
            XClassificationMigrationResult migrationResult = new XClassificationMigrationResult();

            var permissions = newRootClass.XClassPermissionsMigrationModel;
            var aliasPermissions = permissions.XClassificationPermissions;
            var propValuePermissions = permissions.XClassificationPropValuePermissions;

            foreach (XClassMigrationModel updatedClass in updates)
            {
                string updatedClassId = updatedClass.Id;
                // This delete item is emitted for every class, even when the root has no
                // permissions of this kind, so any existing relationships are cleared in that case
                // too.
                migrationResult.AmlsWithDeleteAction.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    TemplateForDeleteRelationships,
                    "xClass_Classification_Perm",
                    updatedClassId
                ));

                // sortOrder resets for each class but not between the two permission kinds. With
                // two alias permissions and one property-value permission, the adds get 128, 256
                // and 384.
                int sortOrder = SortOrderStep;
                foreach (string key in aliasPermissions.Keys)
                {
                    var permission = aliasPermissions[key];
                    string permissionId = permission.PermissionId;
                    string permissionItemTypeId = permission.ItemTypeId;
                    // The relationship id is computed by GuidModule.CalculateDeterministicId from
                    // the permission item type id, the class id and the permission id, and is
                    // written into the id attribute of the add item.
                    string determinedId = GuidModule.CalculateDeterministicId(new[]
                        {
                            permissionItemTypeId, updatedClassId, permissionId
                        },
                        string.Empty);

                    migrationResult.AmlsWithAddAction.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        TemplateForAddPermissions,
                        "xClass_Classification_Perm",
                        updatedClassId,
                        permissionId,
                        permissionItemTypeId,
                        determinedId,
                        sortOrder
                    ));

                    sortOrder += SortOrderStep;
                }

                migrationResult.AmlsWithDeleteAction.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    TemplateForDeleteRelationships,
                    "xClass_xPropValue_Perm",
                    updatedClassId
                ));

                // Continues the numbering left by the alias permissions instead of restarting at
                // 128.
                foreach (string key in propValuePermissions.Keys)
                {
                    var permission = propValuePermissions[key];
                    string permissionId = permission.PermissionId;
                    string permissionItemTypeId = permission.ItemTypeId;
                    string determinedId = GuidModule.CalculateDeterministicId(new[]
                        {
                            permissionItemTypeId, updatedClassId, permissionId
                        },
                        string.Empty);

                    migrationResult.AmlsWithAddAction.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        TemplateForAddPermissions,
                        "xClass_xPropValue_Perm",
                        updatedClassId,
                        permissionId,
                        permissionItemTypeId,
                        determinedId,
                        sortOrder
                    ));

                    sortOrder += SortOrderStep;
                }
            }

            return migrationResult;
        }

        /// <summary>
        /// isNewClasses selects the path for every class in the collection. New classes emit adds
        /// for their whole XClassXPropertyFlatten list; updated classes emit only their added and
        /// deleted properties.
        /// </summary>
        internal static XClassificationMigrationResult GenerateAmlForUpdateFlattenOfAddedOrUpdatedXClasses(
            string xTreeId,
            ICollection<XClassMigrationModel> addedClasses,
            bool isNewClasses)
        {
            XClassificationMigrationResult migrationResult = new XClassificationMigrationResult();

            foreach (XClassMigrationModel xClass in addedClasses)
            {
                if (isNewClasses)
                {
                    XClassificationMigrationResult propResult = GetAmlForFlattenPropsOfAddedXClass(xClass);
                    migrationResult.Merge(propResult);
                }
                else
                {
                    XClassificationMigrationResult propResult = GetAmlForFlattenPropsOfUpdatedXClass(xClass);
                    migrationResult.Merge(propResult);
                }
            }

            return migrationResult;
        }

        /// <summary>
        /// Added properties get sort orders 128, 256 and so on in collection order. Deleted
        /// properties produce delete items with sort_order 0, found by the where attribute rather
        /// than by id.
        /// </summary>
        private static XClassificationMigrationResult GetAmlForFlattenPropsOfUpdatedXClass(
            XClassMigrationModel xClass)
        {
            XClassificationMigrationResult migrationResult = new XClassificationMigrationResult();

            ICollection<XPropertyMigrationModel> addedXProps = xClass.AddedXProperties;
            ICollection<XPropertyMigrationModel> deletedXProps = xClass.DeletedXProperties;

            int sortOrder = SortOrderStep;

            foreach (XPropertyMigrationModel addedXProp in addedXProps)
            {
                migrationResult.AmlsWithAddAction.Add(
                    string.Format(CultureInfo.InvariantCulture,
                        TemplateXClassXPropFlatten,
                        "xClass_xProperty_Flatten", "add", string.Empty, addedXProp.Id,
                        xClass.Id,
                        sortOrder
                    ));

                sortOrder += SortOrderStep;
            }

            foreach (XPropertyMigrationModel deletedXProp in deletedXProps)
            {
                // The where attribute is built separately because it fills the raw attribute slot
                // {2} of the flatten template.
                string where = string.Format(
                    CultureInfo.InvariantCulture,
                    "where =\"related_id='{0}' and source_id='{1}'\"",
                    deletedXProp.Id, 
                    xClass.Id);

                migrationResult.AmlsWithDeleteAction.Add(
                    string.Format(CultureInfo.InvariantCulture,
                        TemplateXClassXPropFlatten,
                        "xClass_xProperty_Flatten", "delete", where, deletedXProp.Id,
                        xClass.Id,
                        0));
            }

            return migrationResult;
        }

        /// <summary>
        /// Emits only add items, one per entry of XClassXPropertyFlatten, numbered from 128 in
        /// steps of 128; no delete items are produced.
        /// </summary>
        private static XClassificationMigrationResult GetAmlForFlattenPropsOfAddedXClass(
            XClassMigrationModel xClass)
        {
            XClassificationMigrationResult migrationResult =
                new XClassificationMigrationResult();

            int sortOrder = SortOrderStep;
            foreach (XPropertyMigrationModel flattenProp in xClass.XClassXPropertyFlatten)
            {
                migrationResult.AmlsWithAddAction.Add(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        TemplateXClassXPropFlatten,
                        "xClass_xProperty_Flatten", "add", string.Empty, 
                        flattenProp.Id,
                        xClass.Id,
                        sortOrder
                    ));

                sortOrder += SortOrderStep;
            }

            return migrationResult;
        }
    }
}
