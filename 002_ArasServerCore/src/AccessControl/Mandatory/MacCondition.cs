/*
 * Holds one mandatory access condition record (ids, name, description and condition text) as an
 * immutable value. Its identity is the Id and RefId pair, compared ordinally and ignoring case;
 * Name, Description and Condition play no part in equality or hashing.
 */
using System;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class MacCondition : IEquatable<MacCondition>
    {
        public string Id { get; }

        public string RefId { get; }

        public string Name { get; }

        public string Description { get; }

        public string Condition { get; }

        /// <summary>
        /// A condition counts as empty when either key is null or empty, so Empty itself and any
        /// record missing one key both report true.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(RefId);

        public static MacCondition Empty { get; } = new MacCondition(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

        public MacCondition(string id, string refId, string name, string description, string condition)
        {
            Id = id;
            RefId = refId;
            Name = name;
            Description = description;
            Condition = condition;
        }

        public bool Equals(MacCondition other)
        {
            if(ReferenceEquals(other, null))
            {
                return false;
            }
            if(ReferenceEquals(this, other))
            {
                return true;
            }
            // Only the key pair decides equality, ignoring case, so Id "ab12" equals "AB12" even
            // when the two conditions' texts differ.
            return string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase) && string.Equals(RefId, other.RefId, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if(ReferenceEquals(obj, null))
            {
                return false;
            }
            if(ReferenceEquals(this, obj))
            {
                return true;
            }
            // The runtime types must match exactly, so an instance of a derived type never equals
            // a base instance.
            if(obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((MacCondition)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same ignore-case comparer as Equals, so equal pairs hash alike.
                // StringComparer.GetHashCode throws ArgumentNullException on null, so Id and RefId
                // must be non-null before an instance is hashed.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Id) * 397 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(RefId);
            }
        }
    }
}
