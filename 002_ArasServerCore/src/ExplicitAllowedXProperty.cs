/*
 * Models an allowed x-property guarded by explicit per-identity permissions. There are three
 * kinds: define, read the defined state, and undefine. ExplicitXPropertyPermission reads
 * permission rows into a list of ExplicitXPropertyAccess entries. Each entry holds one identity
 * and a flag for each kind. HasExplicitDefinePermission checks the current user against that list
 * and answers HasPermissions, CheckInDb or NoPermissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class ExplicitAllowedXProperty : AllowedXProperty
    { 
        /// <summary>
        /// Null when no permission rows were available at construction.
        /// </summary>
        internal ExplicitXPropertyPermission ExplicitPermission { get; }

        /// <summary>
        /// NoCheck makes every permission query succeed without consulting the access list.
        /// </summary>
        internal PermissionBehavior DefinePermissionBehavior { get; }

        internal ExplicitAllowedXProperty(IInnovatorDataSet propDataSet, 
            PermissionBehavior definePermissionBehavior)
            : base(propDataSet)
        {
            DefinePermissionBehavior = definePermissionBehavior;
        }

        internal ExplicitAllowedXProperty(PropertyInfo propInfo, PermissionBehavior definePermissionBehavior)
            : base(propInfo)
        {
            DefinePermissionBehavior = definePermissionBehavior;
        }

        /// <summary>
        /// Builds the permission only when the dataset has a current row. Without one,
        /// ExplicitPermission stays null and every check not bypassed answers NoPermissions.
        /// </summary>
        internal ExplicitAllowedXProperty(IInnovatorDataSet propDataSet, PermissionBehavior definePermissionBehavior,
            IInnovatorDataSet permDataSet) : this(propDataSet, definePermissionBehavior)
        {
            if (!permDataSet.Eof)
            {
                ExplicitPermission = new ExplicitXPropertyPermission(permDataSet);
            }
        }

        internal DependentPermissionCheck HasExplicitDefinePermission(ExplicitDefinePermissionType permType,
            ISecurityPermissions permisisons)
        {
            // Root users and the NoCheck behaviour are granted at once. The result names the
            // requested type and skips the follow-up check below.
            if (DefinePermissionBehavior == PermissionBehavior.NoCheck || permisisons.UserHasRootIdentity())
            {
                return new DependentPermissionCheck(permType.ToString(), PermissionCheckResult.HasPermissions);
            }

            // Ids of identities whose entry grants permType; null when there is no permission or
            // access list.
            var explicitPerms = ExplicitPermission?.AccessList?
                .Where(explicitAccess => explicitAccess.PermissionTypes[permType])
                .Select(explicitAccess => explicitAccess.IdentityId).ToArray();

            var dependentPermissionCheck = new DependentPermissionCheck(permType.ToString(), PermissionCheckResult.NoPermissions);

            // A direct identity match grants the permission. A match only among dynamic identities
            // defers the answer to the database as CheckInDb.
            if (explicitPerms != null && permisisons.IdentityListHasId(explicitPerms))
            {
                dependentPermissionCheck.PermissionCheckResult = PermissionCheckResult.HasPermissions;
            } 
            else if (explicitPerms != null && permisisons.IdentityListHasId(SysIdentities.DynamicIdentitiesList, explicitPerms))
            {
                dependentPermissionCheck.PermissionCheckResult = PermissionCheckResult.CheckInDb;
            }

            // Any type other than Can_Get_IsDefined_Explicitly also needs that type, and the
            // second check's result is returned. Example: define granted but get not granted
            // yields NoPermissions named Can_Get_IsDefined_Explicitly. The recursion is at most
            // one level deep.
            return dependentPermissionCheck.PermissionCheckResult == PermissionCheckResult.HasPermissions 
                && permType != ExplicitDefinePermissionType.Can_Get_IsDefined_Explicitly
                    ? HasExplicitDefinePermission(ExplicitDefinePermissionType.Can_Get_IsDefined_Explicitly, permisisons)
                    : dependentPermissionCheck;
        }
    }

    internal class ExplicitXPropertyAccess
    {
        internal string Id { get; }
        internal string IdentityId { get; }
        internal Dictionary<ExplicitDefinePermissionType, bool> PermissionTypes { get; } 

        /// <summary>
        /// All three keys are always present, so indexing PermissionTypes by any of these types
        /// cannot throw.
        /// </summary>
        internal ExplicitXPropertyAccess(string id, string identityId, bool canDefineExplicitly, 
            bool canGetIsDefinedExplicitly, bool canUndefineExplicitly)
        {
            Id = id;
            IdentityId = identityId;
            PermissionTypes = new Dictionary<ExplicitDefinePermissionType, bool>
            {
                { ExplicitDefinePermissionType.Can_Define_Explicitly, canDefineExplicitly },
                { ExplicitDefinePermissionType.Can_Get_IsDefined_Explicitly, canGetIsDefinedExplicitly },
                { ExplicitDefinePermissionType.Can_Undefine_Explicitly, canUndefineExplicitly }
            };
        }
    }

    internal class ExplicitXPropertyPermission
    {
        internal string Id { get; }
        internal List<ExplicitXPropertyAccess> AccessList { get; }

        /// <summary>
        /// Takes Id from the first row, then reads every row until Eof, leaving the dataset at its
        /// end. Rows with an empty access id are skipped. Each flag is true only when its column
        /// equals "1"; missing columns default to "0".
        /// </summary>
        internal ExplicitXPropertyPermission(IInnovatorDataSet permDataSet)
        {
            Id = (string) permDataSet["explicit_perm_id"];
            AccessList = new List<ExplicitXPropertyAccess>(permDataSet.RowsNumber);

            while (!permDataSet.Eof)
            {
                var accessId = (string) permDataSet["explicit_acs_id", null];
                if (!String.IsNullOrEmpty(accessId))
                {
                    var identityId = (string) permDataSet["identity_id"];
                    var canDefineExplicitly = permDataSet["can_define_explicitly", "0"].Equals("1");
                    var canGetIsDefinedExplicitly = permDataSet["can_get_isdefined_explicitly", "0"].Equals("1");
                    var canUndefineExplicitly = permDataSet["can_undefine_explicitly", "0"].Equals("1");

                    AccessList.Add(new ExplicitXPropertyAccess(accessId, identityId,
                        canDefineExplicitly, canGetIsDefinedExplicitly, canUndefineExplicitly));
                }

                permDataSet.MoveNext();
            }
        }
    }
}
