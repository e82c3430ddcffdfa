/*
 * A property-value permission built from a data set row, read from prop-value columns rather than
 * the classification ones, with an access list that starts empty for callers to fill. Equality
 * combines the base item type and permission id check with the number of access entries, and the
 * hash uses the same inputs.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class XClassificationPropValuePermission : XClassificationBasePermission, IEquatable<XClassificationPropValuePermission>
    {
        internal List<XClassificationPropValueAccess> AccessList { get; }

        internal XClassificationPropValuePermission(IInnovatorDataSet permDataSet)
        {
            RelationshipId = (string)permDataSet["xclass_prop_value_perm_id"];
            PermissionId = (string)permDataSet["prop_value_perm_id"];
            ItemTypeId = (string)permDataSet["itemtype_id"];
            AccessList = new List<XClassificationPropValueAccess>();
        }

        public bool Equals(XClassificationPropValuePermission other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Entry contents are not compared; for example, equal ids and three entries on each
            // side are enough for equality.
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

            return Equals((XClassificationPropValuePermission)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Since the count feeds the hash, changing the list while the object is a key in a
                // hashed collection leaves it under a stale hash.
                return (base.GetHashCode() * 397) ^ (AccessList != null ? AccessList.Count : 0);
            }
        }
    }
}
