/*
 * Carries one property's Id and the flags compared between the old and new trees. The comparers
 * match properties by Id, ignoring case.
 */
namespace Aras.Server.Core.ExtendedClassification.DataMigration;

internal class XPropertyMigrationModel
{
    internal string Id { get; set; }

    internal bool IsInactive { get; set; }

    internal string DefaultValue { get; set; }

    internal bool IsRequired { get; set; }

    internal bool OverrideIsRequired { get; set; }
}
