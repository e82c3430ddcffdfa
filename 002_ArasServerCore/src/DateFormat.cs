namespace Aras.Server.Core
{
    /// <summary>
    /// Display format of a date property.
    /// </summary>
    internal enum DateFormat
    {
        ShortDate,
        ShortDateTime,
        LongDate,
        LongDateTime
    }
}
