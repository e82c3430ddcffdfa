/*
 * Fills in a default stored_length for property items: when the given length is null or empty,
 * string, item and list types get "256" and boolean gets "32". Other data types keep the length
 * they were given.
 */
namespace Aras.Server.Core
{
    using System.Xml;

    internal static class ItemTypePropertyInfoModelExtensions
    {
        internal static void SetPropertyStoredLengthIfNeed(this XmlElement propertyItem, InnovatorDataType dataType, string storedLength)
        {
            var correctLength = GetDefaultStoredLengthIfEmpty(storedLength, dataType);
            // Nothing is written when the result is still empty, e.g. an empty length on an
            // integer property.
            if (!string.IsNullOrEmpty(correctLength))
            {
                XmlItem.SetItemProperty(propertyItem, "stored_length", correctLength);
            }
        }

        internal static string GetDefaultStoredLengthIfEmpty(string storedLength, InnovatorDataType dataType)
        {
            var correctLength = storedLength;
            // A non-empty storedLength is returned unchanged for every type, even if it is not a
            // number.
            if (string.IsNullOrEmpty(storedLength) && (dataType == InnovatorDataType.string_ || dataType == InnovatorDataType.item_ || dataType == InnovatorDataType.boolean_ || dataType == InnovatorDataType.list_))
            {
                correctLength = "256";
                if (dataType == InnovatorDataType.boolean_)
                {
                    correctLength = "32";
                }
            }

            return correctLength;
        }
    }
}
