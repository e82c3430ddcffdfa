namespace Aras.Server.Core.AccessControl
{
	/// <summary>
	/// 	Container for parameters passed to a call of a secured function.
	/// </summary>
	/// <remarks>
	/// 	This class is intended to provide typed parameters wrapping.
	/// </remarks>
	internal class SecuredFunctionParameters
	{
		/// <summary>
		/// 	View or Update.
		/// </summary>
		internal string PermissionType { get; }

		/// <summary>
		/// 	Identity IDs list.
		/// </summary>
		internal string IdentityList { get; }

		/// <summary>
		/// 	Identity IDs enclosed into a list to compare with permissions.
		/// </summary>
		internal string IdentityListId { get; }

		/// <summary>
		/// 	ID of the CurrentUser.
		/// </summary>
		internal string UserId { get; }

		/// <summary>
		/// 	An XML document containing at least one allowed permission.
		/// 	Should be available only in the Secured.GetActionList method.
		/// </summary>
		internal string AllowedPermissions { get; }

		/// <summary>
		/// 	An XML document with the CurrentUser attributes.
		/// Used to test conditional permissions.
		/// </summary>
		internal string EnvironmentAttributes { get; }

		/// <summary>
		/// Arguments are stored as given without validation. Their order follows the secured
		/// function's parameters: type, identity list, list id, user id, allowed permissions,
		/// environment attributes.
		/// </summary>
		internal SecuredFunctionParameters(
			string permissionType,
			string identityList,
			string identityListId,
			string userId,
			string allowedPermissions,
			string environmentAttributes)
		{
			// All values are plain strings; XML and ID formats are not checked here, so malformed
			// input only fails when the function runs in the database.
			PermissionType = permissionType;
			IdentityList = identityList;
			IdentityListId = identityListId;
			UserId = userId;
			AllowedPermissions = allowedPermissions;
			EnvironmentAttributes = environmentAttributes;
		}
	}
}
