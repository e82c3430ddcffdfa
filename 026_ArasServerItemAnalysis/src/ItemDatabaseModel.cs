using System.Collections.Generic;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// The database shape of an item type: its instance table and property columns.
    /// <see cref="Empty"/> stands for an item type that could not be resolved.
    /// </summary>
    internal class ItemDatabaseModel
    {
        public static readonly ItemDatabaseModel Empty = new ItemDatabaseModel(null, new List<PropertyDatabaseModel>());

        public ItemDatabaseModel(string instanceData, IReadOnlyList<PropertyDatabaseModel> properties)
        {
            InstanceData = instanceData;
            Properties = properties;
        }

        /// <summary>
        /// Gets the name of the table that holds the item type's instances.
        /// </summary>
        public string InstanceData { get; }

        public IReadOnlyList<PropertyDatabaseModel> Properties { get; }

        public bool IsEmpty => Properties.Count == 0;
    }
}
