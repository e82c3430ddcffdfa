/*
 * Builds, for one item type, the PermissionInfo of every permission listed in ALLOWED_PERMISSION,
 * and filters them by a requested right. The constructor first fetches the distinct non-null
 * permission ids, then loads each PermissionInfo, which runs its own ACCESS query. One list
 * therefore costs one query plus one per permission. GetAllowingPermissions and
 * GetGuidsItemDependsOn both walk that same array.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	[Serializable()]
	internal class PermissionsList : Aras.IOME.ICacheable
	{
		readonly PermissionInfo[] _permissions;

		internal PermissionsList(String itemTypeId, IInnovatorDatabase innovatorDatabase)
		{
			string[] permIds = GetListOfPermissionIds(itemTypeId, innovatorDatabase);
			_permissions = new PermissionInfo[permIds.Length];
			for (int i = 0; i < permIds.Length; i++)
			{
				_permissions[i] = new PermissionInfo(permIds[i], innovatorDatabase);
			}
		}

		internal IList<string> GetAllowingPermissions(PermissionType permType, ISecurityPermissions permissions)
		{
			// Ids come back in the order the query returned the permissions. For example, with
			// three permissions where only the second allows the right, the result is that single
			// id.
			var resultList = new List<string>(_permissions.Length);
			for (int i = 0; i < _permissions.Length; i++)
			{
				PermissionInfo permission = _permissions[i];
				if (permission.HasPermission(permType, permissions))
				{
					resultList.Add(permission.Id);
				}
			}
			return resultList;
		}

		private static string[] GetListOfPermissionIds(String itemTypeId, IInnovatorDatabase innovatorDatabase)
		{
			var parameterCollection = new InnovatorDBCommandParameterCollection();
			parameterCollection.Add("@id", InnovatorDataType.undefined, itemTypeId);
			string sqlCommand =
				"SELECT DISTINCT [RELATED_ID] FROM [ALLOWED_PERMISSION] " +
				innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) +
				"WHERE  [SOURCE_ID] = @id        AND RELATED_ID IS NOT NULL ";
			var rowSet = innovatorDatabase.ExecuteSelectCommand(sqlCommand, parameterCollection);
			// DISTINCT and IS NOT NULL keep duplicate and null ids out of the array.
			var result = new string[rowSet.RowsNumber];
			for (int i = 0; i < rowSet.RowsNumber; i++)
			{
				result[i] = rowSet.GetValue<string>("related_id");
				rowSet.MoveNext();
			}
			return result;
		}

		internal static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(new[] { "Allowed Permission", "Access" });
		}

		internal static System.Collections.ArrayList/*<Object>*/ GetKey(String itemId)
		{
			return new System.Collections.ArrayList{"AllowedPermissionsList", itemId};
		}

		internal static PermissionsList GetInstance(String itemId, IInnovatorDatabase iInnovatorDatabase)
		{
			return new PermissionsList(itemId, iInnovatorDatabase);
		}

		public string[] GetGuidsItemDependsOn()
		{
			// Three per permission is only an initial capacity; the list grows when a permission
			// has more access rows. The ids match those of each
			// PermissionInfo.GetGuidsItemDependsOn, concatenated.
			var result = new List<string>(_permissions.Length * 3);
			for (int i = 0; i < _permissions.Length; i++)
			{
				PermissionInfo permission = _permissions[i];
				result.Add(permission.Id);
				foreach (List<AccessInfo> value in permission.Accesses.Values)
				{
					foreach (var accessInfo in value)
					{
						result.AddRange(accessInfo.GetGuidsItemDependsOn());
					}
				}
			}

			return result.ToArray();
		}
	}
}
