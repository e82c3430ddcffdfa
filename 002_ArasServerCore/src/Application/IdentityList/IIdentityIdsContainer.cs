/*
 * Holds identity ids in two read-only views, alias and all, and gives each as a SQL list string
 * too. Grant and revoke report their result as a bool. GetState returns the initial ids together
 * with the grants keyed by id.
 */
using System.Collections.Generic;
using Aras.Server.Security;

namespace Aras.Server.Core.Application.IdentityList
{
    internal interface IIdentityIdsContainer
    {
        IReadOnlyCollection<string> AliasIdentitiesList { get; }
        IReadOnlyCollection<string> AllIdentitiesList { get; }

        string AliasIdentitiesSQLList { get; }
        string AllIdentitiesSQLList { get; }

        bool GrantIdentityImplementation(Identity identity);
        bool RevokeIdentityImplementation(Identity identity);
        void GetState(out IReadOnlyCollection<string> idsInitial,
            out IReadOnlyDictionary<string, IdentityGrant> identityGrantById);

        bool IdentityListHasId(params string[] ids);
        void SetIdentitiesList(string[] identityIds);
    }
}
