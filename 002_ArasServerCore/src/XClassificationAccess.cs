/*
 * Holds one identity's access entry for a classification permission: the entry id, the identity
 * id, and a table saying whether each of three classification permission types is granted.
 */
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal class XClassificationAccess
    {
        internal string Id { get; }

        internal string IdentityId { get; }

        internal Dictionary<XClassificationPermissionType, bool> PermissionTypes { get; }

        internal XClassificationAccess(string id, string identityId, bool canClassify, bool canGetIsClassified, bool canUnclassify)
        {
            Id = id;
            IdentityId = identityId;
            // All three types get a key here, so a lookup by any of them finds a value unless the
            // key is removed later.
            PermissionTypes = new Dictionary<XClassificationPermissionType, bool>
                {
                    { XClassificationPermissionType.Can_Classify, canClassify },
                    { XClassificationPermissionType.Can_Get_IsClassified, canGetIsClassified },
                    { XClassificationPermissionType.Can_Unclassify, canUnclassify }
                };
        }
    }
}
