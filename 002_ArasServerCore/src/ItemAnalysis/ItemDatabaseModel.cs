using System.Collections.Generic;

namespace Aras.Server.Core.ItemAnalysis
{
    /// <summary>
    /// The table (instance data) of an item type and its property columns, x-properties included.
    /// Empty stands for an item whose item type is not known.
    /// </summary>
    internal sealed class ItemDatabaseModel
    {
        public static ItemDatabaseModel Empty { get; } = new ItemDatabaseModel(string.Empty, new List<PropertyDatabaseModel>());

        public ItemDatabaseModel(string instanceData, IReadOnlyList<PropertyDatabaseModel> properties)
        {
            InstanceData = instanceData;
            Properties = properties;
        }

        public string InstanceData { get; }

        public IReadOnlyList<PropertyDatabaseModel> Properties { get; }
    }
}
