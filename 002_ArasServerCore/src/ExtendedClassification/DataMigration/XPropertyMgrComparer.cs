using System;

namespace Aras.Server.Core.ExtendedClassification.DataMigration;

using System.Collections.Generic;

/// <summary>
/// Matches properties by Id, ignoring case.
/// </summary>
internal class XPropertyMgrComparer : IEqualityComparer<XPropertyMigrationModel>
{
    public bool Equals(XPropertyMigrationModel x, XPropertyMigrationModel y)
    {
        if (y != null && x != null && string.Equals(x.Id, y.Id, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public int GetHashCode(XPropertyMigrationModel xPropertyMigrationModel)
    {
        if (xPropertyMigrationModel == null)
        {
            throw new ArgumentNullException(nameof(xPropertyMigrationModel));
        }

        // Hashes the Id ignoring case, so Ids that differ only in case land in the same bucket.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(xPropertyMigrationModel.Id);
    }
}
