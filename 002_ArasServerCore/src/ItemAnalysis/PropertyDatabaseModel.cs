namespace Aras.Server.Core.ItemAnalysis
{
    /// <summary>
    /// One property column of an item type's table; DataType is null when it is not known.
    /// </summary>
    internal sealed class PropertyDatabaseModel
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
