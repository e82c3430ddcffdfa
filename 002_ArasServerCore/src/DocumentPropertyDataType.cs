namespace Aras.Server.Core
{
    /// <summary>
    /// Data type of a content modeling property type, read by exact name from its data_type. Each
    /// name is the item type data type of the generated "value" property, except image, which is
    /// stored as an item of a fixed data source; only string takes a length.
    /// </summary>
    internal enum DocumentPropertyDataType
    {
        @string,
        text,
        integer,
        @float,
        date,
        boolean,
        image
    }
}
