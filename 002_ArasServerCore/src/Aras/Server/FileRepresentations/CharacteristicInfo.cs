namespace Aras.Server.FileRepresentations
{
    /// <summary>
    /// Represents a file representation characteristic.
    /// </summary>
    class CharacteristicInfo
    {
        /// <summary>
        /// Gets the representation characteristic identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        internal string Id { get; }

        /// <summary>
        /// Gets the representation type identifier.
        /// </summary>
        /// <value>
        /// The representation type identifier.
        /// </value>
        internal string RepresentationTypeId { get; }

        /// <summary>
        /// Gets the representation characteristic extended property identifier.
        /// </summary>
        /// <value>
        /// The extended property identifier.
        /// </value>
        internal string XPropertyId { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CharacteristicInfo"/> class.
        /// </summary>
        /// <param name="id">The representation characteristic identifier.</param>
        /// <param name="representationTypeId">The representation type identifier relating to the characteristic.</param>
        /// <param name="xPropertyId">The representation characteristic extended property identifier.</param>
        internal CharacteristicInfo(string id, string representationTypeId, string xPropertyId)
        {
            // Values are stored as passed, with no checks. Null identifiers are accepted.
            Id = id;
            RepresentationTypeId = representationTypeId;
            XPropertyId = xPropertyId;
        }
    }
}
