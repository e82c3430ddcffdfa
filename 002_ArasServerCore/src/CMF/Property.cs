/*
 * Wraps an Item of the "Property" type as a typed context object. Each accessor reads or writes
 * one named property on the underlying Item, and text getters return an empty string when the
 * property is absent. Numeric and boolean values are stored as strings and converted on every
 * access, so nothing is cached here.
 */
using System.Globalization;
using Aras.IOM;

namespace Aras.Server.Core.CMF
{
	internal class Property: RelationshipItemContext<ItemType>
	{
		public Property() : base("Property") { }

		public string Name
		{
			get { return Item.getProperty("name", string.Empty); }
			set { Item.setProperty("name", value); }
		}

		public string Label
		{
			get { return Item.getProperty("label", string.Empty); }
			set { Item.setProperty("label", value); }
		}

		public string DataType
		{
			get { return Item.getProperty("data_type", string.Empty); }
			set { Item.setProperty("data_type", value); }
		}

        /// <summary>
        /// A blank or missing "stored_length" reads as null, and any other text must parse as an
        /// invariant-culture integer, so "255" gives 255 and "abc" throws FormatException. The
        /// setter writes the number's text, or null when there is no value.
        /// </summary>
        public int? StoredLength
        {
	        get
	        {
		        string value = Item.getProperty("stored_length", string.Empty);
				return string.IsNullOrEmpty(value) ? null : int.Parse(value, CultureInfo.InvariantCulture);
            }
	        set { Item.setProperty("stored_length", value.HasValue ? value.ToString() : null); }
        }

		public string DataSource
		{
			get { return Item.getProperty("data_source", string.Empty); }
			set { Item.setProperty("data_source", value); }
		}

		public bool IsRequired
		{
			get { return MethodUtils.String2Bool(Item.getProperty("is_required", string.Empty)); }
			set { Item.setProperty("is_required", MethodUtils.Bool2String(value)); }
		}

		/// <summary>
		/// The flag is stored in "is_keyed", not in a property named after it.
		/// </summary>
		public bool IsUnique
		{
			get { return MethodUtils.String2Bool(Item.getProperty("is_keyed", string.Empty)); }
			set { Item.setProperty("is_keyed", MethodUtils.Bool2String(value)); }
		}

		public string DefaultValue
		{
			get { return Item.getProperty("default_value", string.Empty); }
			set { Item.setProperty("default_value", value); }
		}

		public string ItemBehavior
		{
			get { return Item.getProperty("item_behavior", string.Empty); }
			set { Item.setProperty("item_behavior", value); }
		}

		/// <summary>
		/// The owning item type is the relationship's source, exposed through the base class's
		/// SourceID.
		/// </summary>
		public ItemType ItemType { get { return SourceID; } }
	}
}
