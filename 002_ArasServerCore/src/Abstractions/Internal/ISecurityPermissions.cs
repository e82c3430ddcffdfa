/*
 * Holds the session's identity lists and answers membership questions, such as whether the user
 * has root or admin identity or whether a list contains given ids. GrantIdentity and
 * RevokeIdentity return IDisposable, whose disposal the caller controls, for example through a
 * using block. GetState returns the identities together with the grants keyed by string.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Security;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ISecurityPermissions
    {
        bool IsDefined { get; }
        string AliasIdentitiesList { get; }
        string IdentitiesList { get; }
        string IdentityListId { get; }
        IReadOnlyCollection<string> CurrentUserIdentitiesList { get; }

        IDisposable GrantIdentity(string identityId);
        IDisposable GrantIdentity(Identity identity);
        IDisposable RevokeIdentity(Identity identity);

        void ThrowErrorIfNotSuperUser(IErrorLookup errorLookup, string operation, bool adminOk);
        bool UserHasRootIdentity();
        bool UserHasAdminIdentity();
        bool UserHasRootOrAdminIdentity();
        bool IdentityListHasId(params string[] ids);
        /// <summary>
        /// Same test as above but against an identity list passed in, rather than the session's
        /// own.
        /// </summary>
        bool IdentityListHasId(IReadOnlyCollection<string> identityList, params string[] ids);
        /// <summary>
        /// Takes the identity list as a single string instead of a collection.
        /// </summary>
        bool IdentitySQLListHasId(string identityList, params string[] ids);
        (IReadOnlyCollection<string> identities, IReadOnlyDictionary<string, IdentityGrant> grants) GetState();
        void SetIdentitiesList(IEnumerable<string> identityIds);
        string[] GetIsAliasIdentitiesList();
    }
}
