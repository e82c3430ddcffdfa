/*
 * Holds one classification class during migration: its Id and reference Id, the property sort
 * order, its own and flattened property lists, and the per-property change lists that the
 * migration comparison fills in. Set operations on these objects match them by Id, ignoring case.
 */
namespace Aras.Server.Core.ExtendedClassification.DataMigration;

using System.Collections.Generic;

internal class XClassMigrationModel
{
    internal string Id { get; }

    internal string RefId { get; }

    internal string Path { get; }

    internal string SortOrder { get; set; }

    internal bool IsRoot { get; }

    // own internal + inheritance from root internal
    internal ICollection<XPropertyMigrationModel> XClassXPropertyFlatten { get; }

    internal ICollection<XPropertyMigrationModel> XPropertyOwn { get; }

    // processing unchanged classes (some props added or deleted)
    internal ICollection<XPropertyMigrationModel> AddedXProperties { get; set; }

    internal ICollection<XPropertyMigrationModel> DeletedXProperties { get; set; }

    internal ICollection<XPropertyMigrationModel> UnchangedXProperties { get; set; }

    internal ICollection<XPropertyMigrationModel> PropertiesWithUpdatedIsRequired { get; set; }

    internal ICollection<XPropertyMigrationModel> PropertiesWithUpdatedIsInactiveFlag { get; set; }

    internal XClassPermissionsMigrationModel XClassPermissionsMigrationModel { get; set; }

    public XClassMigrationModel(string id, string refId, bool isRoot, string sortOrder)
    {
        this.Id = id;
        this.RefId = refId;
        this.IsRoot = isRoot;
        this.SortOrder = sortOrder;

        this.XClassXPropertyFlatten = new List<XPropertyMigrationModel>();
        this.XPropertyOwn = new List<XPropertyMigrationModel>();

        // Only these two change lists and the two property lists start empty. AddedXProperties,
        // DeletedXProperties, UnchangedXProperties and the permissions model stay null until they
        // are assigned. ProcessingUnchangedClasses sets the first two before UpdateSortOrder reads
        // them.
        this.PropertiesWithUpdatedIsInactiveFlag = new List<XPropertyMigrationModel>();
        this.PropertiesWithUpdatedIsRequired = new List<XPropertyMigrationModel>();
    }
}
