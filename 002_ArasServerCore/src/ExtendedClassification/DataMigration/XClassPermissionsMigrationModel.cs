/*
 * Holds a class's classification permissions and property-value permissions, each keyed by string.
 * It compares two such sets by content, so the migration can tell whether a class's sharing
 * differs from the root's. It also checks that every stored relationship Id matches the Id that is
 * derived deterministically for a given class.
 */
namespace Aras.Server.Core.ExtendedClassification.DataMigration;

using System;
using System.Collections.Generic;
using System.Linq;

internal class XClassPermissionsMigrationModel : IEquatable<XClassPermissionsMigrationModel>
{
    internal Dictionary<string, XClassificationPermission> XClassificationPermissions { get; }

    internal Dictionary<string, XClassificationPropValuePermission> XClassificationPropValuePermissions { get; }

    public XClassPermissionsMigrationModel(
        Dictionary<string, XClassificationPermission> xClassificationPermissions,
        Dictionary<string, XClassificationPropValuePermission> xClassificationPropValuePermissions)
    {
        this.XClassificationPermissions = xClassificationPermissions;
        this.XClassificationPropValuePermissions = xClassificationPropValuePermissions;
    }

    public bool Equals(XClassPermissionsMigrationModel other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Unequal counts exit early. Once the counts match, the key-by-key check below only has to
        // test one direction.
        if (this.XClassificationPermissions.Count != other.XClassificationPermissions.Count
            || this.XClassificationPropValuePermissions.Count != other.XClassificationPropValuePermissions.Count)
        {
            return false;
        }

        var xClassificationPermissions = this.XClassificationPermissions;
        var otherXClassificationPermissions = other.XClassificationPermissions;
        var xClassificationPropValuePermissions = this.XClassificationPropValuePermissions;
        var otherXClassificationPropValuePermissions = other.XClassificationPropValuePermissions;

        // Each key of this model must exist in the other with an equal value. Because the counts
        // are equal, this makes the key sets equal. For example, {p1:A} against {p1:A} is equal,
        // while {p1:A} against {p2:A} fails on ContainsKey.
        return xClassificationPermissions.Keys.All(key => otherXClassificationPermissions.ContainsKey(key) && xClassificationPermissions[key].Equals(otherXClassificationPermissions[key]))
            && xClassificationPropValuePermissions.Keys.All(key => otherXClassificationPropValuePermissions.ContainsKey(key) && xClassificationPropValuePermissions[key].Equals(otherXClassificationPropValuePermissions[key]));
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        return this.Equals((XClassPermissionsMigrationModel)obj);
    }

    public override int GetHashCode()
    {
        // XOR does not depend on order, so dictionaries holding the same pairs hash alike whatever
        // their enumeration order. Empty dictionaries give 0.
        int xClassificationPermissionsHashCode = this.XClassificationPermissions
            .Aggregate(0, (current, pair) => current ^ pair.Key.GetHashCode() ^ pair.Value.GetHashCode());

        int xClassificationPropValuePermissionsHashCode = this.XClassificationPropValuePermissions
            .Aggregate(0, (current, pair) => current ^ pair.Key.GetHashCode() ^ pair.Value.GetHashCode());

        return xClassificationPermissionsHashCode ^ xClassificationPropValuePermissionsHashCode;
    }

    /// <summary>
    /// Both permission kinds are merged into one list. Each RelationshipId must equal
    /// GuidModule.CalculateDeterministicId over the item type Id, the given class Id and the
    /// permission Id, compared ordinally. The first mismatch returns false, and a model with no
    /// permissions returns true.
    /// </summary>
    internal bool ValidateGeneratedIds(string sourceClassId)
    {
        var permissions = new List<XClassificationBasePermission>();
        permissions.AddRange(this.XClassificationPermissions.Values);
        permissions.AddRange(this.XClassificationPropValuePermissions.Values);

        foreach (var permission in permissions)
        {
            var generatedId = GuidModule.CalculateDeterministicId(
                new[]
                {
                    permission.ItemTypeId,
                    sourceClassId,
                    permission.PermissionId,
                },
                string.Empty);

            if (!string.Equals(permission.RelationshipId, generatedId, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }
}
