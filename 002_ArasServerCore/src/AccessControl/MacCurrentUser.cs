using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl
{
	/// <summary>
	/// 	Container holding class, properties, etc. classifications for CurrentUser
	/// </summary>
	class MacCurrentUser
	{
		/// <summary>
		/// 	X_CLASSIFICATION IDs assigned to the identity.
		/// </summary>
		internal IReadOnlyDictionary<string, bool> XClassClassifications;

		/// <summary>
		/// 	Property Definitions with the IsPropertyDefinitionMeaningful checked
		/// </summary>
		internal IReadOnlyDictionary<string, bool> XPropertyDefinitions;

		/// <summary>
		/// 	X_PROPERTY IDs with the level values
		/// </summary>
		internal IReadOnlyDictionary<string, object> XProperties;
		/// <summary>
		/// Starts empty rather than null, so reads are possible before any user data is assigned;
		/// the other three dictionaries have no initializer and stay null until set.
		/// </summary>
		internal IReadOnlyDictionary<string, object> UserData = new Dictionary<string, object>();
	}
}
