/*
 * Helpers for permission SQL: fixed parameter names for the creator, manager and owner identities,
 * a format template for a call to a function in the secured schema, a permission-type parser that
 * throws NotSupportedException on unknown text, and a step that adds the three identity parameters
 * only when they are missing.
 */
using System;
using Aras.Server.Core.PermissionsImplementation;

namespace Aras.Server.Core
{
	internal static class PermissionsInternalExtension
	{
		internal const string CreatorDbParamNm = "@$Crtr";
		internal const string ManagerDbParamNm = "@$Mngr";
		internal const string OwnerDbParamNm = "@$Ownr";

	    internal static string GetSecuredFunctionTemplate(string instanceData)
	    {
		    // For instanceData "Fn" this returns "[secured].Fn({0}, {1}, {2}, {3}, {4}, {5})",
		    // ready for string.Format with six arguments.
		    return "[secured]." + instanceData + "({0}, {1}, {2}, {3}, {4}, {5})";
	    }

		internal static PermissionType StringToPermissionType(this string permissionTypeString)
		{
			if (PermissionTypeConvert.TryParse(permissionTypeString, out PermissionType permission))
			{
				return permission;
			}

			throw new NotSupportedException(permissionTypeString);
		}
		
		internal static void AddCreatorManagerOwnerIdsIfNeed(InnovatorDBCommandParameterCollection dbParams)
		{
			// A null lookup means the name is absent, so existing parameters keep their values and
			// a second call adds nothing.
			if (dbParams[CreatorDbParamNm] == null)
			{
				dbParams.Add(CreatorDbParamNm, InnovatorDataType.string_, SysIdentities.Creator);
			}

			if (dbParams[ManagerDbParamNm] == null)
			{
				dbParams.Add(ManagerDbParamNm, InnovatorDataType.string_, SysIdentities.Manager);
			}

			if (dbParams[OwnerDbParamNm] == null)
			{
				dbParams.Add(OwnerDbParamNm, InnovatorDataType.string_, SysIdentities.Owner);
			}
		}
	}
}
