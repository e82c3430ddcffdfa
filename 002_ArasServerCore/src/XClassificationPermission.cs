/*
 * A classification permission read from one data set row, with a per-identity access list that
 * starts empty and is filled by callers. Equality adds the size of the access list to the base
 * check, and the object override and the hash follow the same rule.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class XClassificationPermission : XClassificationBasePermission, IEquatable<XClassificationPermission>
    {
        internal List<XClassificationAccess> AccessList { get; }

        internal XClassificationPermission(IInnovatorDataSet permDataSet)
        {
            RelationshipId = (string)permDataSet["xclass_classification_perm_id"];
            PermissionId = (string)permDataSet["classification_perm_id"];
            ItemTypeId = (string)permDataSet["itemtype_id"];
            AccessList = new List<XClassificationAccess>();
        }

        public bool Equals(XClassificationPermission other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Only the counts are compared, so two permissions with the same ids and two access
            // entries each are equal even when the entries differ.
            return base.Equals(other) && AccessList.Count == other.AccessList.Count;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((XClassificationPermission)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The list count is mixed in so the hash agrees with Equals. Because the list is
                // mutable, adding entries changes the hash, so the list should not change while
                // the object is a key in a hashed collection.
                return (base.GetHashCode() * 397) ^ (AccessList != null ? AccessList.Count : 0);
            }
        }
    }
}
