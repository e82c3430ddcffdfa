/*
 * Values are distinct powers of two, so they combine bitwise.
 */
namespace Aras.Server.Core
{
	public enum PermissionType
	{
		None = 0,
		CanGet = 1,
		CanAdd = 2,
		CanDiscover = 4,
		CanUpdate = 8,
		CanDelete = 16,
		CanChangeAccess = 32,
	}
}
