namespace Aras.Server.Core {
    using System;

    /// <summary>
    /// <inheritdoc cref="PropertyValueToDbParameterValueConverter{T}" />
    /// <para>
    ///   Unsigned BigInt implementation of <see cref="IPropertyValueToDbParameterValueConverter{T}" />.
    /// </para>
    /// </summary>
    internal class UnsignedBigIntPropertyValueToDbParameterValueConverter
        : PropertyValueToDbParameterValueConverter<byte[]> {
        private readonly string _propertyName;

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="UnsignedBigIntPropertyValueToDbParameterValueConverter" /> class.
        /// </summary>
        /// <param name="propertyName">
        /// Property name to convert the value for it.
        /// </param>
        public UnsignedBigIntPropertyValueToDbParameterValueConverter(string propertyName) {
            // An empty name is rejected as well as null, because the name appears in every error
            // message.
            if (String.IsNullOrEmpty(propertyName)) {
                throw new ArgumentNullException("propertyName");
            }

            _propertyName = propertyName;
        }

        /// <inheritdoc />
        public override byte[] Convert(string value) {
            // Every failure from the byte conversion, whatever its type, is rewrapped as a server
            // fault. The message carries the raw value, the property name and the original
            // message.
            try {
                return UBigIntConverter.ToBytes(value);
            } catch (Exception exception) {
                throw new InnovatorServerException(
                    FaultCodes.Aras_GeneralServerFault,
                    "Value " + value + " for " + _propertyName + " is invalid (" + exception.Message + ")");
            }
        }
    }
}
