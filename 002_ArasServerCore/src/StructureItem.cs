/*
 * Structure tree node serialized with the XML root element "Item" and filled from the current row
 * of a query result. Id, config_id and keyed_name become empty strings when null. A null or
 * exhausted result set leaves every field at its default.
 */
using System.Xml.Serialization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	[System.Serializable]
	[XmlRoot("Item")]
	public class StructureItem : StructureItemBase
	{
		public StructureItem()
		{
		}

		public StructureItem(InnovatorDataSet rs)
		{
			if (rs == null || rs.Eof)
			{
				return;
			}
			var dataReader = rs as IInnovatorDataSet;

			this.Id = dataReader.GetValue<string>("id") ?? string.Empty;
			this.MajorRev = dataReader["major_rev", string.Empty]?.ToString();
			this.ConfigId = dataReader.GetValue<string>("config_id") ?? string.Empty;
			this.Generation = dataReader["generation", string.Empty]?.ToString();
			this.KeyedName = dataReader.GetValue<string>("keyed_name") ?? string.Empty;
		}

		/// <summary>
		/// Base-class factory override that returns an empty node of this type.
		/// </summary>
		public override StructureItemBase Create()
		{
			return new StructureItem();
		}
	}
}
