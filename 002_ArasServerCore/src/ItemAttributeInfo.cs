using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Aras.Server.Core
{
    /// <summary>
    /// Reflects "Item Attribute" item type.
    /// </summary>
    [Serializable]
    internal sealed class ItemAttributeInfo : IEquatable<ItemAttributeInfo>
    {
        /// <summary>
        /// Get "ItemAttribute" item record id.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Get name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Get DataType.
        /// </summary>
        public InnovatorDataType Type { get; }

        /// <summary>
        /// Get collection of related "ItemAttributeDefinition" item records.
        /// </summary>
        public IReadOnlyCollection<ItemAttributeDefinitionInfo> AttributeDefinitions { get; }

        /// <summary>
        /// Create new instance of <see cref="ItemAttributeInfo"/>.
        /// </summary>
        /// <param name="id">"ItemAttribute" item record id.</param>
        /// <param name="name">"ItemAttribute" item name property value.</param>
        /// <param name="type">"ItemAttribute" item dtat_type property value.</param>
        /// <param name="attributeDefinitions">Collection of related "ItemAttributeDefinition" item records.</param>
        public ItemAttributeInfo(string id, string name, InnovatorDataType type, IReadOnlyCollection<ItemAttributeDefinitionInfo> attributeDefinitions)
        {
            // The definitions collection is stored as given. A null collection makes
            // FindItemAttributeDefinition throw.
            Id = id;
            Name = name;
            Type = type;
            AttributeDefinitions = attributeDefinitions;
        }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current <see cref="ItemAttributeInfo"/>.
        /// </summary>
        /// <param name="other"> The <see cref="ItemAttributeInfo"/> to be compared to the current <see cref="ItemAttributeInfo"/>.</param>
        /// <returns> <see langword="true"/> if the specified <see cref="ItemAttributeInfo"/> is equal to the current one, <see langword="false"/> otherwise.</returns>
        public bool Equals(ItemAttributeInfo other)
        {
			if (other == null)
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			// Equality depends only on Id, ignoring case; Name, Type and definitions are ignored.
			// So "AB12" equals "ab12".
			return string.Equals(this.Id, other.Id, StringComparison.OrdinalIgnoreCase);
		}

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current <see cref="ItemAttributeInfo"/>.
        /// </summary>
        /// <param name="obj"> The System.Object to be compared to the current <see cref="ItemAttributeInfo"/>.</param>
        /// <returns> <see langword="true"/> if the specified System.Object is equal to the current one, <see langword="false"/> otherwise.</returns>
        public override bool Equals(object obj)
        {
            // A null or non-ItemAttributeInfo obj gives false.
            return ReferenceEquals(this, obj) || obj is ItemAttributeInfo itemAttribute && Equals(itemAttribute);
        }

        /// <summary>
        /// Serves as the default hash function for the current <see cref="ItemAttributeInfo"/>.
        /// </summary>
        /// <returns> A hash code that corresponds with the value of the current <see cref="ItemAttributeInfo"/>.</returns>
        public override int GetHashCode()
        {
			// This uses the same case-insensitive comparer as Equals so equal ids hash alike. A
			// null Id throws here.
			return StringComparer.OrdinalIgnoreCase.GetHashCode(Id);
        }

        /// <summary>
        /// Perform get specific definition for copy current item attribute for specified item type.
        /// </summary>
        /// <param name="itemType">Item type.</param>
        /// <returns>Item type definition.</returns>
        public ItemAttributeDefinitionInfo FindItemAttributeDefinition(ItemTypeInfo itemType)
        {
			// The first matching definition wins, and later ones for the same item type are
			// ignored.
			var definitionInfo = AttributeDefinitions.FirstOrDefault(d => GuidModuleInternal.EqualityComparer.Equals(d.DefinedOnItemTypeId, itemType.Id));

			// A missing definition is an error and is never returned as null.
			if (definitionInfo == null)
			{
				throw new InvalidOperationException(FormattableString.Invariant($"Item Attribute with name \"{Name}\" doesn't contain definition for {itemType.Name}"));
			}

			return definitionInfo;
		}
    }
}
