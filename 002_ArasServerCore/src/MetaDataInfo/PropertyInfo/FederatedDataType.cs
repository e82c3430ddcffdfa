/*
 * Holds a static array of the InnovatorDataType values supported for federated properties,
 * including undefined.
 */
namespace Aras.Server.Core.MetaDataInfo.PropertyInfo
{
    internal static class FederatedDataType
    {
        /// <summary>
        /// Being static readonly, the array is built once and the same reference is shared by every
        /// caller.
        /// </summary>
        internal static readonly InnovatorDataType[] SupportedDataTypes =
        {
            InnovatorDataType.undefined,
            InnovatorDataType.string_,
            InnovatorDataType.foreign_,
            InnovatorDataType.date_,
            InnovatorDataType.boolean_,
            InnovatorDataType.float_,
            InnovatorDataType.decimal_,
            InnovatorDataType.integer_,
            InnovatorDataType.formatted_text_,
            InnovatorDataType.formatted_text_,
            InnovatorDataType.md5_,
            InnovatorDataType.color_
        };
    }
}
