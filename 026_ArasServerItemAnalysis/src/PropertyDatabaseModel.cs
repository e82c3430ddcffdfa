using Aras.Server.Core;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// One property column of an item type's table.
    /// </summary>
    internal class PropertyDatabaseModel
    {
        public PropertyDatabaseModel(string columnName, bool isTranslation, InnovatorDataType? dataType)
        {
            ColumnName = columnName;
            IsTranslation = isTranslation;
            DataType = dataType;
        }

        public string ColumnName { get; }

        public bool IsTranslation { get; }

        public InnovatorDataType? DataType { get; }
    }
}
