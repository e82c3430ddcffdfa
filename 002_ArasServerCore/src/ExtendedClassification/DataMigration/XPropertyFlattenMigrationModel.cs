/*
 * Pairs a class Id with one of its flattened properties. ValidateFlatten sets isAddMigrationAction
 * to true for entries to add and false for entries to delete.
 */
namespace Aras.Server.Core.ExtendedClassification.DataMigration;

internal class XPropertyFlattenMigrationModel
{
    public XPropertyFlattenMigrationModel(string classId, XPropertyMigrationModel propertyMigrationModel)
    {
        this.ClassId = classId;
        this.PropertyMigrationModel = propertyMigrationModel;
    }

    internal XPropertyMigrationModel PropertyMigrationModel { get; }

    internal string ClassId { get; }

    internal bool isAddMigrationAction { get; set; }
}
