namespace Aras.Server.FileRepresentations
{
	/// <summary>
	/// Represents the information of a file representation.
	/// </summary>
	class FileRepresentationInfo
	{
		/// <summary>
		/// Gets the master file identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		internal string MasterFileId { get; }

		/// <summary>
		/// Gets the representation type identifier.
		/// </summary>
		/// <value>
		/// The representation type identifier.
		/// </value>
		internal string RepresentationTypeId { get; }

		/// <summary>
		/// Gets the representation file identifiers.
		/// </summary>
		/// <value>
		/// The representation file identifiers.
		/// </value>
		internal string[] RepresentationFileIds { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="FileRepresentationInfo"/> class.
		/// </summary>
		/// <param name="masterFileId">The master file identifier for the representations.</param>
		/// <param name="representationTypeId">The representations type identifier.</param>
		/// <param name="representationFileIds">The representation file identifiers for the representations.</param>
		internal FileRepresentationInfo(string masterFileId, string representationTypeId, string[] representationFileIds)
		{
			// Values are kept as passed. The array is stored by reference, so later changes by the
			// caller are seen during validation.
			MasterFileId = masterFileId;
			RepresentationTypeId = representationTypeId;
			RepresentationFileIds = representationFileIds;
		}
	}
}
