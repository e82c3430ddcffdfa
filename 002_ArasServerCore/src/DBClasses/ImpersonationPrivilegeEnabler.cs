/*
 * Wraps a System.Security.AccessControl.Privilege object for SeTcbPrivilege, created through
 * reflection, so callers can switch the privilege on before impersonating a user and revert it
 * afterwards.
 */
using System;

namespace Aras.Server.Core.DBClasses;

internal class ImpersonationPrivilegeEnabler
{
    private readonly Type _impersonationPrivilegeType;
    private readonly object _impersonationPrivilege;

    public ImpersonationPrivilegeEnabler()
    {
        // Type.GetType returns null when the type cannot be resolved, and Activator.CreateInstance
        // then throws, so construction fails at once.
        _impersonationPrivilegeType = Type.GetType("System.Security.AccessControl.Privilege,System.Security.AccessControl");
        _impersonationPrivilege = Activator.CreateInstance(_impersonationPrivilegeType, "SeTcbPrivilege");
    }

    internal void EnablePrivilegeForImpersonation()
    {
        _impersonationPrivilegeType.GetMethod("Enable").Invoke(_impersonationPrivilege, null);
    }

    internal void DisablePrivilegeForImpersonation()
    {
        _impersonationPrivilegeType.GetMethod("Revert").Invoke(_impersonationPrivilege, null);
    }
}
