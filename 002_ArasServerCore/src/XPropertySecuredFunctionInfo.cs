/*
 * Read-only record of one secured function's id, name and permission settings, all set once in the
 * constructor.
 */
namespace Aras.Server.Core
{
  internal class XPropertySecuredFunctionInfo
  {
    internal string Id { get; }
    internal string Name { get; }
    internal PrivatePermissionBehavior PrivatePermissionBehavior { get; }
    internal IsDefinedState IsDefinedPossibleState { get; }
    /// <summary>
    /// Define and value permission checks have separate flags, taken in this order by the
    /// constructor.
    /// </summary>
    internal bool CheckExplicitDefinePerms { get; }
    internal bool CheckExplicitValuePerms { get; }

    internal XPropertySecuredFunctionInfo(
      string id,
      string name,
      PrivatePermissionBehavior privatePermissionBehavior,
      IsDefinedState isDefinedPossibleState,
      bool checkExplicitDefinePerms,
      bool checkExplicitValuePerms)
    {
      Id = id;
      Name = name;
      PrivatePermissionBehavior = privatePermissionBehavior;
      IsDefinedPossibleState = isDefinedPossibleState;
      CheckExplicitDefinePerms = checkExplicitDefinePerms;
      CheckExplicitValuePerms = checkExplicitValuePerms;
    }
  }
}
