namespace Aras.Server.Core
{
    /// <summary>
    /// The rights on an explicitly defined xProperty; the names are also the permission type
    /// texts compared and reported in errors.
    /// </summary>
    internal enum ExplicitDefinePermissionType
    {
        Can_Define_Explicitly,
        Can_Get_IsDefined_Explicitly,
        Can_Undefine_Explicitly,
    }
}
