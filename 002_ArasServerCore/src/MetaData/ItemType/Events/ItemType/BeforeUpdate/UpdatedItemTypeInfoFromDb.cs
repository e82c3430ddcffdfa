/*
 * Reads an ItemType's stored name, instance table name, relationship and versioning flags,
 * versioning discipline and implementation type from a data set, on top of what the base class
 * reads.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.BeforeUpdate
{
    internal class UpdatedItemTypeInfoFromDb : UpdatedItemInfoFromDb
    {
        internal string name;
        internal string instance_data;
        internal bool is_relationship;
        internal bool is_versionable;
        internal string implementation_type;
        internal VersioningDisciplineType versioning_discipline;

        internal UpdatedItemTypeInfoFromDb(IInnovatorDataSet dataSet) : base(dataSet)
        {
            name = dataSet.GetValue<string>("name");
            instance_data = dataSet.GetValue<string>("instance_data");
            // Each flag is true only when the column's text is exactly "1"; a null value gives
            // false.
            is_relationship = string.Equals(dataSet["is_relationship"]?.ToString(),
                "1",
                StringComparison.Ordinal
            );
            is_versionable = string.Equals(dataSet["is_versionable"]?.ToString(),
                "1",
                StringComparison.Ordinal
            );
            versioning_discipline = VersioningDisciplineTypeHelper.ToEnum(
                dataSet.GetValue<string>("versioning_discipline")
            );
            // Convert.ToString returns an empty string rather than null for a null value.
            implementation_type = Convert.ToString(dataSet["implementation_type"], System.Globalization.CultureInfo.InvariantCulture)!;
        }
    }
}
