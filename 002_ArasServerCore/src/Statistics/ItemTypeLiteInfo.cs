/*
 * Pairs an ItemType name with its instance_data value, which collectors quote and use as the table
 * name.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Item type information.
	/// </summary>
	internal class ItemTypeLiteInfo
	{
		internal ItemTypeLiteInfo(string name, string instanceData)
		{
			Name = name;
			InstanceData = instanceData;
		}


		internal string Name { get; }
		internal string InstanceData { get; }
	}
}
