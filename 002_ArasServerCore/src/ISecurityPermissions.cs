/*
 * Declares identity grant and revoke calls that return bools, a superuser check with an adminOk
 * flag, and running an Action under a given identity id.
 */
using System;
using Aras.Server.Security;

namespace Aras.Server.Core
{
    internal interface ISecurityPermissions
    {
        bool GrantIdentity(Identity identity);
        bool RevokeIdentity(Identity identity);
        void ThrowErrorIfNotSuperUser(IErrorLookup errorLookup, string operation, bool adminOk);
        void ExecuteActionWithGrantIdentity(string identityId, Action action);
    }
}
