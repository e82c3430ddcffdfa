/*
 * Describes a collection value type in the policy query language by the Innovator data type of its
 * elements. Instances compare equal by element data type rather than by reference, so a newly
 * constructed CollectionType matches the shared static one. The hash code is the enum value, so
 * equal instances always hash alike.
 */
using System;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class CollectionType : QueryValueType
    {
        public static CollectionType String { get; } = new(InnovatorDataType.string_);
        public static CollectionType Integer { get; } = new(InnovatorDataType.integer_);
        public static CollectionType Boolean { get; } = new(InnovatorDataType.boolean_);
        public static CollectionType Item { get; } = new(InnovatorDataType.item_);
        public static CollectionType List { get; } = new(InnovatorDataType.list_);

        public InnovatorDataType OfDataType { get; }

        public CollectionType(InnovatorDataType type) => OfDataType = type;

        public override bool Equals(QueryValueType other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Only another CollectionType with the same element data type is equal; other
            // QueryValueType kinds never are.
            return other is CollectionType collectionType &&
                   OfDataType == collectionType.OfDataType;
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
            
            // Anything that is not a QueryValueType compares unequal; the rest goes through the
            // typed overload.
            return obj is QueryValueType queryValueType
                   && Equals(queryValueType);
        }

        public override int GetHashCode()
        {
            return (int)OfDataType;
        }

        public override string ToString()
        {
            // Produces Collection<name>, with the element type name supplied by
            // DataTypesConverter.
            return FormattableString.Invariant($"Collection<{DataTypesConverter.InnDataTypesToString(OfDataType)}>");
        }
    }
}
