namespace Aras.Server.Core
{
    /// <summary>
    /// Pairs a permission type name with its check result; the result is settable so a caller can
    /// change it after construction.
    /// </summary>
    internal class DependentPermissionCheck
    {
        internal string PermissionType { get; set; }
        internal PermissionCheckResult PermissionCheckResult { get; set; }

        public DependentPermissionCheck(string permissionType, PermissionCheckResult permissionCheckResult)
        {
            PermissionType = permissionType;
            PermissionCheckResult = permissionCheckResult;
        }
    }
}
