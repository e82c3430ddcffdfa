/*
 * Loads the access rows of one permission and answers whether the current user's identities grant
 * a given right. The constructor queries ACCESS by SOURCE_ID and groups AccessInfo records by
 * RelatedId, so Accesses maps an identity id to its rows. HasPermission then looks up each of the
 * caller's identities in that map. GetInstance just calls the constructor, and
 * GetGuidsItemDependsOn gathers the permission id and the ids of every access row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	[Serializable()]
	internal class PermissionInfo : Aras.IOME.ICacheable
	{
		internal String Id { get; }

		/// <summary>
		/// Keyed by RelatedId; PermissionsList also reads it directly.
		/// </summary>
		internal Dictionary<string, List<AccessInfo>> Accesses;

		internal PermissionInfo(String id, IInnovatorDatabase innovatorDatabase)
		{
			Id = id;
			var parameterCollection = new InnovatorDBCommandParameterCollection();
			parameterCollection.Add("@id", InnovatorDataType.undefined, id);

			string strSQLCommand =
				"SELECT ID,        RELATED_ID,        CAN_GET,        CAN_UPDATE,        CAN_DISCOVER,        CAN_CHANGE_ACCESS,        CAN_DELETE,        SHOW_PERMISSIONS_WARNING FROM [ACCESS] " +
				innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) +
				"WHERE  SOURCE_ID = @id "
				;

			var rs = innovatorDatabase.ExecuteSelectCommand(strSQLCommand, parameterCollection);
			Accesses = new Dictionary<string, List<AccessInfo>>();
			for (int i = 0; i < rs.RowsNumber; i++)
			{
				// AccessInfo reads the current row, so it must be built before MoveNext advances.
				var accessInfo = new AccessInfo(rs);
				if (!Accesses.TryGetValue(accessInfo.RelatedId, out List<AccessInfo> accesses))
				{
					accesses = new List<AccessInfo>();
					Accesses.Add(accessInfo.RelatedId, accesses);
				}
				accesses.Add(accessInfo);
				rs.MoveNext();
			}
		}

		internal bool HasPermission(PermissionType permType, ISecurityPermissions permissions)
		{
			// True as soon as any identity has any access row with the requested flag. An identity
			// absent from the map gives false, and so does an unlisted permission type.
			return permissions.CurrentUserIdentitiesList.Any(identity =>
				{
					if (Accesses.TryGetValue(identity, out List<AccessInfo> innerAccesses))
					{
						switch (permType)
						{
							case PermissionType.CanGet:
								return innerAccesses.Any(item => item.CanGet);
							case PermissionType.CanDiscover:
								return innerAccesses.Any(item => item.CanDiscover);
							case PermissionType.CanUpdate:
								return innerAccesses.Any(item => item.CanUpdate);
							case PermissionType.CanDelete:
								return innerAccesses.Any(item => item.CanDelete);
							case PermissionType.CanChangeAccess:
								return innerAccesses.Any(item => item.CanChangeAccess);
							default:
								return false;
						}
					}
					return false;
				});
		}

		internal static Aras.Server.Core.CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(new[] { "Access" });
		}

		internal static System.Collections.ArrayList/*<Object>*/ GetKey(String permissionId)
		{
			return new System.Collections.ArrayList { "PermissionInfo", permissionId };
		}

		internal static PermissionInfo GetInstance(String permissionId, IInnovatorDatabase databaseInnDatabase)
		{
			return new PermissionInfo(permissionId, databaseInnDatabase);
		}

		public string[] GetGuidsItemDependsOn()
		{
			// Related ids repeat when one identity has several rows; for example, two rows give 1
			// + 2×2 = 5 ids.
			var result = new List<string> { Id };
			foreach (List<AccessInfo> value in Accesses.Values)
			{
				foreach (var accessInfo in value)
				{
					result.AddRange(accessInfo.GetGuidsItemDependsOn());
				}
			}

			return result.ToArray();
		}
	}
}
