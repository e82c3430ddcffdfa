namespace Aras.Server.Core.ExtendedClassification.DataMigration;

using System;
using System.Collections.Generic;

/// <summary>
/// Matches classes by Id, ignoring case.
/// </summary>
internal class XClassMgrComparer : IEqualityComparer<XClassMigrationModel>
{
    public bool Equals(XClassMigrationModel x, XClassMigrationModel y)
    {
        if (y != null && x != null && string.Equals(x.Id, y.Id, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public int GetHashCode(XClassMigrationModel xClassMigrationModel)
    {
        if (xClassMigrationModel == null)
        {
            throw new ArgumentNullException(nameof(xClassMigrationModel));
        }

        // Hashes the Id ignoring case, so Ids that differ only in case land in the same
        // bucket and match inside set operations.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(xClassMigrationModel.Id);
    }
}
