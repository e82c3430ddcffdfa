/*
 * Compares an old and a new classification tree and sorts the classes into added, deleted, updated
 * and unchanged sets. For classes present in both trees, it records per-property changes and
 * rewrites each class's sort order. ProcessingChanges must run before
 * GetXClassesToUpdatePermissions, because that method reads AddedClasses. ProcessingChanges also
 * removes detached classes from TreeNew.XClasses, so every later reader sees the pruned list.
 * ValidateFlatten turns mismatches between stored flattened rows and the new tree into add and
 * delete actions.
 */
using System.Collections.Concurrent;
using Aras.Server.Core.Abstractions.Internal;
using Newtonsoft.Json.Linq;

namespace Aras.Server.Core.ExtendedClassification.DataMigration;

using System;
using System.Collections.Generic;
using System.Linq;

internal class XClassificationMigrationModel
{
    private readonly IErrorLookup _errorLookup;

    internal XTreeMigrationModel TreeOld { get; }

    internal XTreeMigrationModel TreeNew { get; }

    internal ICollection<XClassMigrationModel> AddedClasses { get; set; }

    internal ICollection<XClassMigrationModel> DeletedClasses { get; set; }

    internal ICollection<XClassMigrationModel> UpdatedClasses { get; set; }

    internal ICollection<XClassMigrationModel> UnchangedClasses { get; set; }

    public XClassificationMigrationModel(
        XTreeMigrationModel oldTreeMgrModel,
        XTreeMigrationModel newTreeMgrModel,
        IErrorLookup errorLookup)
    {
        this.TreeOld = oldTreeMgrModel;
        this.TreeNew = newTreeMgrModel;
        this._errorLookup = errorLookup;
        // UpdatedClasses starts empty because ProcessingUnchangedClasses only adds to it.
        this.UpdatedClasses = new List<XClassMigrationModel>();
    }

    internal void ProcessingChanges(ICacheXProperties cacheXProperties)
    {
        if (this.TreeOld != null)
        {
            var xClassMgrComparer = new XClassMgrComparer();
            var xPropertyMgrComparer = new XPropertyMgrComparer();

            // A different root Id between the trees is rejected, so the root class can never be
            // deleted.
            if (this.TreeNew.RootXClass.Id != this.TreeOld.RootXClass.Id)
            {
                throw new ArgumentException(this._errorLookup.Lookup("xClassification_CanNotDeleteRootClass"));
            }

            // added classes
            this.AddedClasses = this.TreeNew.XClasses.Except(this.TreeOld.XClasses, xClassMgrComparer).ToList();

            // processing deleted items
            IEnumerable<string> fromRefIds = this.TreeNew.Hierarchy.Where(x => x?["toRefId"] != null).Select(x => x["toRefId"].ToString());

            IEnumerable<string> toRefIds = this.TreeNew.Hierarchy.Where(x => x?["fromRefId"] != null).Select(x => x["fromRefId"].ToString());

            // These are the reference Ids found at either end of any hierarchy link. Links without
            // the key, and null links, are skipped.
            var allRefIds = fromRefIds.Union(toRefIds).ToList();
            var deletedClassesWithRefId = this.TreeNew.XClasses.Where(x => allRefIds.Contains(x.RefId));

            // New classes whose RefId appears in no hierarchy link are detached, so they are
            // dropped from TreeNew, and those present in TreeOld are treated as deleted.
            var toRemove = this.TreeNew.XClasses.Except(deletedClassesWithRefId).ToList();

            // Deleted classes are computed before the detached ones are removed from TreeNew.
            // Detached classes that also exist in TreeOld are appended below.
            this.DeletedClasses = this.TreeOld.XClasses.Except(this.TreeNew.XClasses, xClassMgrComparer).ToList();

            if (toRemove.Count > 0)
            {
                foreach (var item in toRemove)
                {
                    // This mutates the shared TreeNew.XClasses collection, not a copy.
                    this.TreeNew.XClasses.Remove(item);
                }
            }

            this.AddedClasses = this.AddedClasses.Except(toRemove, xClassMgrComparer).ToList();
            // Example: class C exists in both trees but has no hierarchy link. C is dropped from
            // TreeNew, stays out of AddedClasses, and is appended here to DeletedClasses.
            this.DeletedClasses = this.DeletedClasses.Concat(toRemove.Intersect(this.TreeOld.XClasses, xClassMgrComparer)).ToList();

            var temp = new List<XClassMigrationModel>();
            temp.AddRange(this.TreeOld.XClasses.Except(this.TreeNew.XClasses, xClassMgrComparer).ToList());
            // temp is the symmetric difference of the two trees by Id, so UnchangedClasses ends up
            // as the new-tree classes whose Id exists in both trees.
            temp.AddRange(this.TreeNew.XClasses.Except(this.TreeOld.XClasses, xClassMgrComparer).ToList());

            // processing unchanged classes
            this.UnchangedClasses = this.TreeNew.XClasses.Except(temp, xClassMgrComparer).ToList();
            this.ProcessingUnchangedClasses(xPropertyMgrComparer, cacheXProperties);
        }
        else
        {
            // On a first import, AddedClasses is TreeNew.XClasses itself. UnchangedClasses stays
            // null.
            this.AddedClasses = this.TreeNew.XClasses;
            this.DeletedClasses = new List<XClassMigrationModel>();
            this.UpdatedClasses = new List<XClassMigrationModel>();
        }
    }

    /// <summary>
    /// When there is no old tree, or the root's permissions changed, every non-root class is
    /// returned. Otherwise a non-root class is returned if it was added, if its old version had no
    /// permissions, or if its permissions differ from the root's or carry relationship Ids not
    /// derived from its own Id.
    /// </summary>
    internal List<XClassMigrationModel> GetXClassesToUpdatePermissions()
    {
        // Single throws unless exactly one class is marked as root.
        var oldRootClass = this.TreeOld?.XClasses?.Single(x => x.IsRoot);
        var newRootClass = this.TreeNew.XClasses.Single(x => x.IsRoot);

        var callSharingMigration = false;
        if (oldRootClass == null || oldRootClass.XClassPermissionsMigrationModel.Equals(newRootClass.XClassPermissionsMigrationModel) == false)
        {
            callSharingMigration = true;
        }

        if (callSharingMigration)
        {
            var result = this.TreeNew.XClasses.ToList();
            result.Remove(newRootClass);

            return result;
        }

        var xClassesToUpdateSharing = new List<XClassMigrationModel>();
        foreach (var newXClass in this.TreeNew.XClasses)
        {
            if (newXClass.Id == newRootClass.Id)
            {
                continue;
            }

            // AddedClasses holds the same instances that come from TreeNew.XClasses, so reference
            // equality finds them.
            if (this.AddedClasses.Contains(newXClass))
            {
                xClassesToUpdateSharing.Add(newXClass);
                continue;
            }

            var oldXClass = this.TreeOld.XClasses?.First(x => x.Id == newXClass.Id);
            if (oldXClass == null || (oldXClass.XClassPermissionsMigrationModel.XClassificationPermissions.Count <= 0 && oldXClass.XClassPermissionsMigrationModel.XClassificationPropValuePermissions.Count <= 0))
            {
                xClassesToUpdateSharing.Add(newXClass);
                continue;
            }

            if (ValidateOldAndNewXClassPermissions(newRootClass, newXClass) == false)
            {
                xClassesToUpdateSharing.Add(newXClass);
            }
        }

        return xClassesToUpdateSharing.ToList();
    }

    private static bool ValidateOldAndNewXClassPermissions(XClassMigrationModel newRootClass, XClassMigrationModel newXClass)
    {
        if (newXClass.XClassPermissionsMigrationModel.Equals(newRootClass.XClassPermissionsMigrationModel)
            && newXClass.XClassPermissionsMigrationModel.ValidateGeneratedIds(newXClass.Id))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each class present in both trees is diffed against its old version by property Id. Any added
    /// or deleted property marks the class as updated. Shared properties are then checked for
    /// changed inactive or required flags, and finally the sort order is rewritten and validated.
    /// </summary>
    private void ProcessingUnchangedClasses(XPropertyMgrComparer propsComparer, ICacheXProperties cacheXProperties)
    {
        foreach (var newXClass in this.UnchangedClasses)
        {
            var oldXClass = this.TreeOld.XClasses.First(oldxclass => oldxclass.Id == newXClass.Id);

            newXClass.AddedXProperties = newXClass.XClassXPropertyFlatten.Except(oldXClass.XClassXPropertyFlatten, propsComparer).ToList();
            newXClass.DeletedXProperties = oldXClass.XClassXPropertyFlatten.Except(newXClass.XClassXPropertyFlatten, propsComparer).ToList();

            if (newXClass.AddedXProperties.Any() || newXClass.DeletedXProperties.Any())
            {
                this.UpdatedClasses.Add(newXClass);
            }

            // Intersect yields elements from the first sequence, so the new-tree property objects
            // are the ones recorded.
            var commonXProps = newXClass.XClassXPropertyFlatten.Intersect(oldXClass.XClassXPropertyFlatten, new XPropertyMgrComparer());
            var propInfoMap = cacheXProperties.GetXClassInfo(newXClass.Id).GetClassPropertiesFlatten(cacheXProperties);

            foreach (var prop in commonXProps)
            {
                // Properties that have no entry in the cached flattened map get neither validation
                // nor change tracking.
                if (propInfoMap.TryGetValue(prop.Id, out var propInfo))
                {
                    XProperties.ValidateXPropertyInactiveFlag(prop.DefaultValue, prop.IsRequired, propInfo, prop.IsInactive, this._errorLookup);

                    // Single throws if the old class lists this property Id more than once.
                    var oldProp = oldXClass.XClassXPropertyFlatten.Single(p => p.Id == prop.Id);
                    if (prop.IsInactive != oldProp.IsInactive)
                    {
                        newXClass.PropertiesWithUpdatedIsInactiveFlag.Add(prop);
                    }

                    if (prop.IsRequired != oldProp.IsRequired || prop.OverrideIsRequired != oldProp.OverrideIsRequired)
                    {
                        newXClass.PropertiesWithUpdatedIsRequired.Add(prop);
                    }
                }
            }

            this.UpdateSortOrder(newXClass);
        }
    }

    /// <summary>
    /// Added property Ids are appended to the end of the order, and deleted ones are removed.
    /// Example: "a,b" with c added and a deleted becomes "b,c". The result is then validated, and
    /// an inconsistent order throws with the class Id. An empty sort order is left untouched and
    /// passes validation.
    /// </summary>
    private void UpdateSortOrder(XClassMigrationModel newXClass)
    {
        if (!string.IsNullOrEmpty(newXClass.SortOrder))
        {
            var ordered = newXClass.SortOrder.Split(',').ToList();

            foreach (var addedProp in newXClass.AddedXProperties)
            {
                if (!ordered.Contains(addedProp.Id))
                {
                    ordered.Add(addedProp.Id);
                }
            }

            foreach (var deletedProp in newXClass.DeletedXProperties)
            {
                if (ordered.Contains(deletedProp.Id))
                {
                    ordered.Remove(deletedProp.Id);
                }
            }

            newXClass.SortOrder = string.Join(",", ordered);
        }

        var validator = new XClassValidator(newXClass);
        if (validator.IncosistentSortOrder())
        {
            throw new ArgumentException(this._errorLookup.Lookup("xClassValidation_BadSortOrder", newXClass.Id));
        }
    }

    #region flatten

    /// <summary>
    /// For each class key, the stored flattened rows are compared by property Id with the class's
    /// flattened properties in TreeNew. Rows found only among the stored ones are reused with
    /// isAddMigrationAction set to false. Properties found only in the tree become new entries with
    /// it set to true. Example: stored {a,b} against tree {b,c} yields delete a and add c. Single
    /// throws if a key matches no class in TreeNew.
    /// </summary>
    internal List<XPropertyFlattenMigrationModel> ValidateFlatten(Dictionary<string, List<XPropertyFlattenMigrationModel>> xPropertyFlattenMigrationModel)
    {
        var xPropertyMgrComparer = new XPropertyMgrComparer();

        var propsToDelete = new List<XPropertyFlattenMigrationModel>();
        var propsToAdd = new List<XPropertyFlattenMigrationModel>();
        foreach (var classId in xPropertyFlattenMigrationModel.Keys)
        {
            var existXclassModels = this.TreeNew.XClasses.Single(xClass => xClass.Id == classId).XClassXPropertyFlatten;
            var currentXClassModels = xPropertyFlattenMigrationModel[classId].Select(x => x.PropertyMigrationModel).ToList();

            var currentOnlyModels = currentXClassModels.Except(existXclassModels, xPropertyMgrComparer).ToList();
            var existOnlyModels = existXclassModels.Except(currentXClassModels, xPropertyMgrComparer).ToList();

            propsToDelete.AddRange(currentOnlyModels.Select(redundantXPropFlattenModel =>
            {
                var fm = xPropertyFlattenMigrationModel[classId].First(x => x.PropertyMigrationModel.Id == redundantXPropFlattenModel.Id);
                fm.isAddMigrationAction = false;
                return fm;
            }));

            propsToAdd.AddRange(existOnlyModels.Select(missedXPropFlattenModel => new XPropertyFlattenMigrationModel(classId, missedXPropFlattenModel)
            {
                isAddMigrationAction = true,
            }));
        }

        // The returned list holds all deletions first, followed by all additions.
        propsToDelete.AddRange(propsToAdd);

        return propsToDelete;
    }

    #endregion
}
