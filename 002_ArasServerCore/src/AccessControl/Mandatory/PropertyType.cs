/*
 * Represents a query value type bound to one Innovator data type, with shared static instances per
 * supported type and equality based on the data type alone.
 */
using System;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal sealed class PropertyType : QueryValueType
	{
		public static PropertyType String { get; } = new PropertyType(InnovatorDataType.string_);

		public static PropertyType Integer { get; } = new PropertyType(InnovatorDataType.integer_);

		public static PropertyType Float { get; } = new PropertyType(InnovatorDataType.float_);

		public static PropertyType Decimal { get; } = new PropertyType(InnovatorDataType.decimal_);

		public static PropertyType Boolean { get; } = new PropertyType(InnovatorDataType.boolean_);

		public static PropertyType Date { get; } = new PropertyType(InnovatorDataType.date_);

		public static PropertyType Item { get; } = new PropertyType(InnovatorDataType.item_);

		public static PropertyType List { get; } = new PropertyType(InnovatorDataType.list_);

		public InnovatorDataType OfDataType { get; }

		public PropertyType(InnovatorDataType type)
		{
			OfDataType = type;
		}

		public override bool Equals(QueryValueType other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			// Any two PropertyType objects with the same data type are equal, so a new
			// PropertyType(InnovatorDataType.string_) equals PropertyType.String.
			return other is PropertyType prop && OfDataType == prop.OfDataType;
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Accepts any QueryValueType and defers to the typed overload, which rejects other
			// subclasses.
			return obj is QueryValueType qvt && Equals(qvt);
		}

		/// <summary>
		/// The hash is the enum's integer value, consistent with equality since both depend only on
		/// OfDataType.
		/// </summary>
		public override int GetHashCode() => (int)OfDataType;

		public override string ToString()
			=> FormattableString.Invariant($"Property<{DataTypesConverter.InnDataTypesToString(OfDataType)}>");
	}
}
