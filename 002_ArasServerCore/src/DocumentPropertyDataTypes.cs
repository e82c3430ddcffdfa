namespace Aras.Server.Core
{
    /// <summary>
    /// Data type of a content element property, read by name from its DATA_TYPE column; the
    /// display form "Multi-Lingual String" and unknown names are mapped by EnumControl.
    /// </summary>
    internal enum DocumentPropertyDataTypes
    {
        String,
        MultiLingualString
    }
}
