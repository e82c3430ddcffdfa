/*
 * Common base for classification permission records. It holds relationship, item type and
 * permission ids and defines equality on the item type and permission id only, compared ordinally,
 * with a matching hash. Both objects must also have the same runtime type.
 */
using System;

namespace Aras.Server.Core
{
    internal abstract class XClassificationBasePermission
    {
        protected internal string RelationshipId { get; protected set; }

        protected internal string ItemTypeId { get; protected set; }

        protected internal string PermissionId { get; protected set; }

        public bool Equals(XClassificationBasePermission other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other.GetType() != GetType())
            {
                return false;
            }

            // RelationshipId takes no part, so two links to the same permission for the same item
            // type compare equal.
            return string.Equals(ItemTypeId, other.ItemTypeId, StringComparison.Ordinal) &&
                   string.Equals(PermissionId, other.PermissionId, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = ItemTypeId?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ (PermissionId?.GetHashCode() ?? 0);
                return hashCode;
            }
        }
    }
}
