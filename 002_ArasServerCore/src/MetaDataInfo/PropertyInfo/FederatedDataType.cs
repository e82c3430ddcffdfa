namespace Aras.Server.Core.MetaDataInfo.PropertyInfo
{
    internal static class FederatedDataType
    {
        /// <summary>
        /// Data types a federated property may use; a type outside this list is not supported for
        /// federation.
        /// </summary>
        internal static readonly InnovatorDataType[] SupportedDataTypes =
        {
            InnovatorDataType.None,
            InnovatorDataType.String,
            InnovatorDataType.Foreign,
            InnovatorDataType.Date,
            InnovatorDataType.Boolean,
            InnovatorDataType.Float,
            InnovatorDataType.Decimal,
            InnovatorDataType.Integer,
            InnovatorDataType.FormattedText,
            InnovatorDataType.McFormattedText,
            InnovatorDataType.Md5,
            InnovatorDataType.Color
        };
    }
}
