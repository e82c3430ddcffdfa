/*
 * Exposes the static Permissions grant, revoke and super-user checks through ISecurityPermissions,
 * and adds a helper that runs an action while an identity is granted.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Security
{
    internal class SecurityPermissions : ISecurityPermissions
    {
        public bool GrantIdentity(Identity identity)
        {
            return Permissions.GrantIdentity(identity);
        }

        public bool RevokeIdentity(Identity identity)
        {
            return Permissions.RevokeIdentity(identity);
        }

        public void ThrowErrorIfNotSuperUser(IErrorLookup errorLookup, string operation, bool adminOk)
        {
            Permissions.ThrowErrorIfNotSuperUser(errorLookup, operation, adminOk);
        }

        public void ExecuteActionWithGrantIdentity(string identityId, Action action)
        {
            // Stays false unless GrantIdentity returns true, so a grant that throws or returns
            // false is never revoked here.
            var needRevoke = false;
            var identity = Identity.GetById(identityId);
            
            try
            {
                needRevoke = Permissions.GrantIdentity(identity);

                action();
            }
            finally
            {
                // Runs in finally so the grant is undone even when the action throws.
                if (needRevoke)
                {
                    Permissions.RevokeIdentity(identity);
                }
            }
        }
    }
}
