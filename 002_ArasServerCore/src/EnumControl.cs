/*
 * Maps stored strings to enum values. GetItemDeleteBehavior, GetNewRowMode,
 * GetSynchronizationDirection and GetTrackingMode use Enum.Parse, which is case-sensitive and
 * throws on null or on text naming no member. GetDocumentPropertyDataType and GetDateFormat do not
 * throw; they fall back to String and ShortDate.
 */
namespace Aras.Server.Core
{
    using System;


    internal static class EnumControl
    {
        internal static DocumentPropertyDataTypes GetDocumentPropertyDataType(string enumString)
        {
            // TryParse matches member names case-sensitively. "Multi-Lingual String" contains a
            // space and a hyphen that no member name can hold, so it needs its own check. For
            // example, "Multi-Lingual String" gives MultiLingualString, and "Foo" or null gives
            // String.
            if (Enum.TryParse(enumString, out DocumentPropertyDataTypes parsedValue))
            {
                return parsedValue;
            }

            if (string.Equals(enumString, "Multi-Lingual String", StringComparison.OrdinalIgnoreCase))
            {
                return DocumentPropertyDataTypes.MultiLingualString;
            }

            return DocumentPropertyDataTypes.String;
        }

        internal static ItemDeleteBehavior GetItemDeleteBehavior(string enumString)
        {
            return (ItemDeleteBehavior)Enum.Parse(typeof(ItemDeleteBehavior), enumString);
        }

        internal static NewRowMode GetNewRowMode(string enumString)
        {
            return (NewRowMode)Enum.Parse(typeof(NewRowMode), enumString);
        }

        internal static SynchronizationDirection GetSynchronizationDirection(string enumString)
        {
            return (SynchronizationDirection)Enum.Parse(typeof(SynchronizationDirection), enumString);
        }

        internal static TrackingMode GetTrackingMode(string enumString)
        {
            return (TrackingMode)Enum.Parse(typeof(TrackingMode), enumString);
        }

        internal static DateFormat GetDateFormat(string enumString)
        {
            // The match is exact. For example, "long_date" gives LongDate, while null, an empty
            // string or any unlisted text such as "Long_Date" gives ShortDate.
            switch (enumString)
            {
                case "short_date_time":
                    return DateFormat.ShortDateTime;
                case "long_date":
                    return DateFormat.LongDate;
                case "long_date_time":
                    return DateFormat.LongDateTime;
                default:
                    return DateFormat.ShortDate;
            }
        }
    }
}
