/*
 * Permission kinds as distinct powers of two, with None as zero.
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
